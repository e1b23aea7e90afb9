namespace net.syreRa.WebApi.Configurations
{
    /// <summary>
    /// 服务调用设置
    /// </summary>
    [AutoLoadConfigurations(CONFIGURATION_NAME)]
    public class ApiCallerSettings : IAutoLoadConfigurations
    {
        public const string CONFIGURATION_NAME = "ApiCallerSettings";

        /// <summary>
        /// 服务列表
        /// </summary>
        public List<MicroService> Services { get; set; } = [];

        /// <summary>
        /// 服务
        /// </summary>
        public class MicroService
        {
            /// <summary>
            /// 服务名称
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 服务地址，主机名为 CURRENT 时指向当前运行的主机
            /// </summary>
            public Uri Endpoint { get; set; }
            /// <summary>
            /// 接口版本，例如 v1
            /// </summary>
            public string Version { get; set; }
            /// <summary>
            /// 签发系统token的密钥
            /// </summary>
            public string TokenSecret { get; set; }
        }
    }
}
