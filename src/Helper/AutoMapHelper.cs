/*
 * Extension methods map single objects, awaited tasks and collections to a destination type
 * through a caller-supplied AutoMapper IMapper, optionally running a callback on each mapped
 * result. Every method is marked Obsolete, holds no state and only forwards to IMapper.Map, so
 * mapping rules, null handling and errors all come from the mapper's configuration. Task-based
 * overloads await the source before mapping, and list overloads force evaluation into arrays.
 * Overloads with asynchronous callbacks start all callbacks through Task.WhenAll, so those
 * callbacks can overlap while the result array still follows source order.
 */
using AutoMapper;

namespace net.syreRa.Helper
{

    /// <summary>
    /// AutoMapper助手类，提供对AutoMapper的扩展方法，简化对象映射操作
    /// </summary>
    public static class AutoMapHelper
    {
        #region 同步AutoMapping

        /// <summary>
        /// 将任意对象映射为目标类型
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的任意对象</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static TDestination AutoMapping<TDestination>(this object? source, IMapper mapper) => mapper.Map<TDestination>(source);


        /// <summary>
        /// 将异步的任意对象映射为目标类型
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的任意对象</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static async Task<TDestination> AutoMappingAsync<TDestination>(this Task<object?> source, IMapper mapper) => mapper.Map<TDestination>(await source);


        /// <summary>
        /// 将任意对象映射为目标类型，并在映射完成后执行回调方法
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的任意对象</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static TDestination AutoMapping<TDestination>(this object? source, IMapper mapper, Action<TDestination>? afterMap = null)
        {
            // Mapping happens first so the callback sees the finished destination object; when
            // TDestination is a value type the callback receives a copy, so its changes do not
            // reach the returned value.
            var des = mapper.Map<TDestination>(source);
            afterMap?.Invoke(des);
            return des;
        }


        /// <summary>
        /// 将指定类型的对象映射为目标类型，并在映射完成后执行回调方法
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static async Task<TDestination> AutoMappingAsync<TSource, TDestination>(this Task<TSource> source, IMapper mapper) => mapper.Map<TSource, TDestination>(await source);


        /// <summary>
        /// 将指定类型的对象映射为目标类型
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static TDestination AutoMapping<TSource, TDestination>(this TSource source, IMapper mapper) => mapper.Map<TSource, TDestination>(source);

        /// <summary>
        /// 将指定类型的对象映射为目标类型，并在映射完成后执行回调方法
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static TDestination AutoMapping<TSource, TDestination>(this TSource source, IMapper mapper, Action<TDestination>? afterMap = null)
        {
            // Unlike the two-argument typed overload, this passes only TDestination, so AutoMapper
            // picks the source map from the runtime type of source rather than from TSource.
            var des = mapper.Map<TDestination>(source);
            // The callback runs on the mapped object before it is returned; changes it makes to a
            // reference-type result are visible to the caller.
            afterMap?.Invoke(des);
            return des;
        }

        /// <summary>
        /// 将指定类型的对象集合映射为目标类型数组，支持每项映射后执行回调方法
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象集合</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static TDestination[] AutoMappingList<TSource, TDestination>(this IEnumerable<TSource> source, IMapper mapper, Action<TSource, TDestination>? afterMap = null)
            => afterMap is null
                ? source.Select(i => mapper.Map<TDestination>(i)).ToArray()
                : source.Select(i =>
                {
                    // Select is lazy, so this body only runs when ToArray enumerates the source;
                    // each item is mapped and handed to its callback in source order, one at a
                    // time.
                    var des = mapper.Map<TDestination>(i);
                    // The callback receives both the original item and its mapped result, so it
                    // can read the source while adjusting the result.
                    afterMap(i, des);
                    return des;
                }).ToArray();


        /// <summary>
        /// 将异步的指定类型的对象集合映射为目标类型数组
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象集合</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static async Task<TDestination[]> AutoMappingListAsync<TSource, TDestination>(this Task<TSource[]> source, IMapper mapper)
            => (await source).Select(i => mapper.Map<TDestination>(i)).ToArray();


        /// <summary>
        /// 将指定类型的异步对象集合映射为目标类型数组，支持异步回调方法
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象集合</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static async Task<TDestination[]> AutoMappingListAsync<TSource, TDestination>(this TSource[] source, IMapper mapper, Func<TSource, TDestination, Task> afterMapAsync)
        => await Task.WhenAll(source.Select(async i =>
        {
            // Each lambda call runs synchronously up to its first incomplete await, so all items
            // are mapped while Task.WhenAll enumerates the Select; an empty array yields an empty
            // result.
            var des = mapper.Map<TDestination>(i);
            // Callbacks for different items may be in flight at once, so afterMapAsync must
            // tolerate concurrent calls; WhenAll still returns results in source order, and if any
            // callback fails the returned task faults.
            await afterMapAsync(i, des);
            return des;
        }));

        /// <summary>
        /// 将异步的指定类型的对象集合映射为目标类型数组，支持同步回调方法
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象集合</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static async Task<TDestination[]> AutoMappingListAsync<TSource, TDestination>(this Task<TSource[]> source, IMapper mapper, Action<TSource, TDestination> afterMap)
            => (await source).Select(i =>
            {
                // The source task is fully awaited before this runs; items are then mapped and
                // passed to the callback one after another in array order.
                var des = mapper.Map<TDestination>(i);
                afterMap(i, des);
                return des;
            }).ToArray();


        /// <summary>
        /// 将异步的指定类型的对象集合映射为目标类型数组，支持异步回调方法
        /// </summary>
        /// <typeparam name="TDestination">输出对象类型</typeparam>
        /// <param name="source">输入的类型化对象集合</param>
        /// <param name="mapper">AutoMapper实例</param>
        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static async Task<TDestination[]> AutoMappingListAsync<TSource, TDestination>(this Task<TSource[]> source, IMapper mapper, Func<TSource, TDestination, Task> afterMapAsync)
            => await Task.WhenAll((await source).Select(async i =>
            {
                // The source array is awaited first, then every item is mapped and its callback
                // started before WhenAll waits for them together; results keep the array's order.
                var des = mapper.Map<TDestination>(i);
                await afterMapAsync(i, des);
                return des;
            }));

        #endregion
    }
}
