namespace net.syreRa.WebApi.Repository
{
    /// <summary>仓储</summary>
    public interface IRepository
    {
    }

    /// <summary>启动时自动注册为 Singleton 的服务</summary>
    public interface IAutoRegisterSingleton
    {
    }

    /// <summary>启动时自动注册为 Scoped 的仓储</summary>
    public interface IAutoRegisterRepository
    {
    }
}
