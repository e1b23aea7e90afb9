/*
 * Wraps a value with an expiry in local time. Once DateTime.Now reaches the expiry, Value returns
 * default and IsExpired is true, though the wrapped value is still held.
 */
namespace net.syreRa.Models
{
    public class AutoDisposableData<TData>(
        TData data,
        DateTime expires
        )
    {
        /// <summary>
        /// 临时存储的数据，会根据过期时间判断是否取出
        /// </summary>
        public TData? Value
        {
            get
            {
                if (expires <= DateTime.Now)
                {
                    return default;
                }
                return data;
            }
        }

        /// <summary>
        /// 是否已过期
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return expires <= DateTime.Now;
            }
        }
    }
}
