using AutoMapper;

namespace net.syreRa.Models.Mapping
{
    /// <summary>
    /// 大写下划线命名约定，例如 USER_NAME 映射为 UserName
    /// </summary>
    public class UpperUnderscoreNamingConvention : INamingConvention
    {
        public string SeparatorCharacter => "_";

        public string[] Split(string input) => input.Split('_', StringSplitOptions.RemoveEmptyEntries);
    }
}
