namespace net.syreRa.Models.json
{
    /// <summary>
    /// 参数错误项，与 ValidationFilter 输出的 field、value、message 相同
    /// </summary>
    public record ParameterError<TField, TValue, TMessage>(TField field, TValue value, TMessage message);
}
