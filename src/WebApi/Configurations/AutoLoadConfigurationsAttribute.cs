namespace net.syreRa.WebApi.Configurations
{
    /// <summary>
    /// 指定设置加载的配置节
    /// </summary>
    /// <param name="sectionName">配置节名称</param>
    [AttributeUsage(AttributeTargets.Class)]
    public class AutoLoadConfigurationsAttribute(string sectionName) : Attribute
    {
        /// <summary>
        /// 配置节名称
        /// </summary>
        public string SectionName { get; } = sectionName;
    }
}
