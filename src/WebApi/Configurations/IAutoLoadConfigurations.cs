namespace net.syreRa.WebApi.Configurations
{
    /// <summary>
    /// 可以自动从配置加载的设置
    /// </summary>
    public interface IAutoLoadConfigurations
    {
    }
}
