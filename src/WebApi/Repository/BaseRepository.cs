using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using System;
using Microsoft.Extensions.Logging;

namespace net.syreRa.WebApi.Repository
{
    /// <summary>
    /// 基础仓储
    /// 如果你的MVC方法直接使用单一的数据集合来处理请求，你可以选择从<see cref="BaseRepository"/> 派生，并添加必要的方法来处理请求。
    /// </summary>
    /// <seealso cref="net.syreRa.WebApi.Repository.IRepository" />
    public abstract class BaseRepository : IRepository
    {
        /// <summary>
        /// The mapper
        /// </summary>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        protected readonly AutoMapper.IMapper mapper;
        /// <summary>
        /// The logger
        /// </summary>
        protected readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseRepository"/> class.
        /// </summary>
        /// <param name="mapper">The mapper.</param>
        /// <param name="logger">The logger.</param>
        [Obsolete("请使用带 ILogger 参数的构造函数，已经不再内置 AutoMapper")]
        public BaseRepository(AutoMapper.IMapper mapper, ILogger logger)
        {
            this.mapper = mapper;
            this.logger = logger;
        }

        public BaseRepository(ILogger logger)
        {
            this.logger = logger;
        }
    }
}
