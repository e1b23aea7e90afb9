/*
 * Paged search result envelopes that echo the request's key, page, page size and request id
 * alongside the total count and the current page's items. The two generic forms copy these values
 * from a SearchRequest, taking the page size through GetLimit, while the plain form takes each
 * value directly. All three derive PageCount from Total and PageSize.
 */
using System;
using System.Collections.Generic;

namespace net.syreRa.Models.Response
{
    public class SearchResponse<TRequest, TResult> where TRequest : Request.SearchRequest
    {
        public SearchResponse() { }

        /// <summary>
        /// This leaves Items null, whereas Empty passes an empty array instead.
        /// </summary>
        public SearchResponse(TRequest request) : this(request, 0, null)
        {

        }
        public SearchResponse(TRequest request, int total, IEnumerable<TResult> items)
        {
            Total = total;
            // Page is copied without the lower bound that Skip applies, so a request page of 0
            // stays 0 here, while PageSize is at least 1.
            Page = request.Page.GetValueOrDefault(1);
            PageSize = request.GetLimit();
            Items = items;
            Key = request.Key;
            // A request without an id gets a fresh GUID, so every response built here carries an
            // id.
            RequestId = request.RequestId ?? Guid.NewGuid().ToString();
        }
        public int Total { get; set; }

        public int Page { get; set; }

        public int PageSize { get; set; }

        /// <summary>
        /// The page count rounds up: Total 25 with PageSize 10 gives 3 pages, and Total 0 gives 0.
        /// </summary>
        public int PageCount => (int)Math.Ceiling((decimal)Total / PageSize);

        public virtual IEnumerable<TResult> Items { get; set; }


        public string Key { get; set; }

        public string RequestId { get; set; }

        public static SearchResponse<TRequest, TResult> Empty(TRequest request)
        {
            return new SearchResponse<TRequest, TResult>(request, 0, Array.Empty<TResult>());
           
        }
    }
    public class SearchResponse<TRequest> where TRequest : Request.SearchRequest
    {
        public int Total { get; set; }

        public int Page { get; set; }

        public int PageSize { get; set; }

        public int PageCount => (int)Math.Ceiling((decimal)Total / PageSize);

        public IEnumerable<object> Items { get; set; }


        public string Key { get; set; }

        public string RequestID { get; set; }

        public SearchResponse(TRequest request, int total, IEnumerable<object> items)
        {
            Total = total;
            Page = request.Page.GetValueOrDefault(1);
            PageSize = request.GetLimit();
            Items = items;
            Key = request.Key;
            RequestID = request.RequestId??Guid.NewGuid().ToString();
        }
        public static SearchResponse<TRequest> Empty(TRequest request)
        {
            return new SearchResponse<TRequest>(request, 0, Array.Empty<object>());

        }
    }

    public class SearchResponse
    {
        public int Total { get; set; }

        public int Page { get; set; }

        public int PageSize { get; set; }

        public int PageCount => (int)Math.Ceiling((decimal)Total / PageSize);

        public IEnumerable<object> Items { get; set; }

        public string Key { get; set; }

        public string RequestID { get; set; }

        /// <summary>
        /// Values are stored as given, with no lower bound on page or pageSize.
        /// </summary>
        public SearchResponse(string key, int page, int pageSize, int total, IEnumerable<object> items, string requestId)
        {
            Total = total;
            Page = page;
            PageSize = pageSize;
            Items = items;
            Key = key;
            RequestID = requestId ?? Guid.NewGuid().ToString();
        }
    }
}
