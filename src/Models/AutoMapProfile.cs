/*
 * Base AutoMapper profile that sets Mapping.UpperUnderscoreNamingConvention for source members and
 * PascalCase for destination members.
 */
using AutoMapper;

namespace net.syreRa.Models
{
    [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
    public abstract class AutoMapProfile : Profile
    {
        protected AutoMapProfile()
        {
            SourceMemberNamingConvention = new Mapping.UpperUnderscoreNamingConvention();
            DestinationMemberNamingConvention = new PascalCaseNamingConvention();
        }
    }
}
