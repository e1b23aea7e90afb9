using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using net.syreRa.Models.json;

namespace Example.Controllers
{
    /// <summary>示例接口</summary>
    [ApiController]
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/[controller]/[action]")]
    public class HelloController : ControllerBase
    {
        /// <summary>问候</summary>
        /// <param name="name">名字</param>
        [HttpGet]
        public ResponseData<string> Say(string name) => ResponseData.Ok($"你好，{name}");
    }
}
