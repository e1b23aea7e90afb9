namespace net.syreRa.Models.Request
{
    public class SearchByDateRangeRequest : SearchRequest
    {
        /// <summary>
        /// 开始日期时间戳
        /// </summary>
        public long? Begin { get; set; }
        /// <summary>
        /// 结束日期时间戳
        /// </summary>
        public long? End { get; set; }
    }
}
