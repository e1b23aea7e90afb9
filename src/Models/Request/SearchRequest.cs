using Microsoft.AspNetCore.Mvc;
using net.syreRa.Helper;
using net.syreRa.Models;
using net.syreRa.Models.json;
using System;
using System.Buffers;

namespace net.syreRa.Models.Request
{
    /// <summary>
    /// 搜索模型
    /// </summary>
    public class SearchRequest
    {
        /// <summary>
        /// 搜索关键词
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 页码
        /// </summary>
        public int? Page { get; set; } = 1;

        /// <summary>
        /// 分页大小
        /// </summary>
        public int? PageSize { get; set; } = 10;

        /// <summary>
        /// 请求id
        /// </summary>
        public string RequestId { get; set; }


        /// <summary>
        /// 跳过记录数
        /// </summary>
        /// <returns></returns>
        public int Skip()
        {
            var p = Math.Max(1, Page.GetValueOrDefault(1));
            //限定pageSize不小于1
            var ps = Math.Max(1, (PageSize.GetValueOrDefault(10)));
            return (p - 1) * ps;
        }

        /// <summary>
        /// 获取记录数大小
        /// </summary>
        /// <returns></returns>
        public int GetLimit()
        {
            return Math.Max(1, PageSize.GetValueOrDefault(10));
        }
        /// <summary>
        /// 修正参数
        /// </summary>
        public void FixParameter()
        {
            if (Key != null) Key = Key.Trim();
            if (RequestId != null) RequestId = RequestId.Trim();

        }
    }
}
