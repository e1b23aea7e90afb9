/*
 * Holds JWT options tagged for auto-loading under the section name CONFIGURATION_NAME.
 * Auto-refresh is off and Expires is 1800 unless configuration says otherwise.
 */
using net.syreRa.WebApi.Configurations;
using syreRa.Redis.Extension;

namespace net.syreRa.Configurations
{
    [AutoLoadConfigurations(CONFIGURATION_NAME)]
    public class JwtSettings : IAutoLoadConfigurations
    {
        public const string CONFIGURATION_NAME = "JwtSettings";
        public bool AutoRefresh { get; set; } = false;
        public string TokenSecret { get; set; }
        public RedisSettings Redis { get; set; }
        public string TokenService { get; set; }
        public int Expires { get; set; } = 1800;
    }
}
