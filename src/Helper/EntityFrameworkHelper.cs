using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using net.syreRa.Models.Database;
using net.syreRa.Models.json;

namespace net.syreRa.Helper
{
    /// <summary>
    /// EF Core辅助扩展
    /// </summary>
    public static class EntityFrameworkHelper
    {
        /// <summary>
        /// EF Where方法检索，筛选出符合条件的数据
        /// </summary>
        /// <typeparam name="TSource">数据源类型</typeparam>
        /// <typeparam name="TResult">选择器数据类型</typeparam>
        /// <param name="source">数据源</param>
        /// <param name="predicate">筛选条件</param>
        /// <param name="selector">选择器</param>
        /// <returns>经过筛选选择之后的数据</returns>
        public static IQueryable<TResult> Get<TSource, TResult>(this IQueryable<TSource> source, System.Linq.Expressions.Expression<Func<TSource, bool>> predicate, System.Linq.Expressions.Expression<Func<TSource, TResult>> selector)
            => source.Where(predicate).Select(selector);

        /// <summary>
        /// EF框架自动更新表数据，将符合<paramref name="predicate"/>筛选条件的数据通过<paramref name="callBack"/>执行操作后，批量保存到数据库中
        /// </summary>
        /// <typeparam name="T">表数据类型</typeparam>
        /// <param name="entities">表数据源</param>
        /// <param name="predicate">表数据筛选条件</param>
        /// <param name="callBack">表数据修改，这里修改之后的数据将会保存到数据库</param>
        public static void Update<T>(this DbSet<T> entities, Expression<Func<T, bool>> predicate, Func<T, T> callBack) where T : class
        {
            entities.UpdateRange(entities.Where(predicate).Select(callBack));
        }

        /// <summary>
        /// EF框架自动更新表数据，将符合<paramref name="predicate"/>筛选条件的数据通过<paramref name="callBack"/>执行操作后，批量保存到数据库中
        /// <para>同Update，区别在于会立即执行查询并完成修改，而Update会延迟到更新时才执行查询</para>
        /// </summary>
        /// <typeparam name="T">表数据类型</typeparam>
        /// <param name="entities">表数据源</param>
        /// <param name="predicate">表数据筛选条件</param>
        /// <param name="callBack">表数据修改，这里修改之后的数据将会保存到数据库</param>
        public static void UpdateRealTime<T>(this DbSet<T> entities, Expression<Func<T, bool>> predicate, Func<T, T> callBack) where T : class
        {
            entities.UpdateRange(entities.Where(predicate).ToArray().Select(callBack).ToArray());
        }

        /// <summary>
        /// EF框架自动删除表数据，将符合<paramref name="predicate"/>筛选条件的数据批量从数据库中移除
        /// </summary>
        /// <typeparam name="T">表数据类型</typeparam>
        /// <param name="entities">表数据源</param>
        /// <param name="predicate">表数据筛选条件</param>
        public static void Remove<T>(this DbSet<T> entities, Expression<Func<T, bool>> predicate) where T : class
        {
            entities.RemoveRange(entities.Where(predicate));
        }

        /// <summary>
        /// 移除指定表数据
        /// </summary>
        /// <typeparam name="T">表数据类型</typeparam>
        /// <param name="entities">表数据</param>
        /// <param name="db">数据库</param>
        public static void Remove<T>(this IQueryable<T> entities, DbSet<T> db) where T : class
        {
            db.RemoveRange(entities);
        }

        /// <summary>
        /// 组装成Sql并查询
        /// </summary>
        /// <param name="query">查询对象</param>
        /// <param name="tables">对应数据库表</param>
        /// <returns>查询的结果</returns>
        public static IQueryable<TTable> FromQuery<TTable>(this TableQuery query, DbSet<TTable> tables) where TTable : class
            => tables.FromSqlRaw(query.ToSql(), query.Parameters);

        /// <summary>
        /// 组装成Sql并查询, 提供查询字段列表
        /// </summary>
        /// <param name="query">查询对象</param>
        /// <param name="fields">查询字段列表，没有传递有效字段，将查询所有列</param>
        /// <param name="tables">对应数据库表</param>
        /// <returns>查询的结果</returns>
        public static IQueryable<TTable> FromQuery<TTable>(this TableQuery query, string fields, DbSet<TTable> tables) where TTable : class
            => tables.FromSqlRaw(query.ToSql(fields), query.Parameters);

        /// <summary>
        /// 组装成Sql并查询, 组装成Sql并查询, 提供查询字段列表
        /// </summary>
        /// <param name="query">查询对象</param>
        /// <param name="fields">查询字段列表，没有传递有效字段，将查询所有列</param>
        /// <param name="tables">对应数据库表</param>
        /// <returns>查询的结果</returns>
        public static IQueryable<TTable> FromQuery<TTable>(this TableQuery query, IEnumerable<string> fields, DbSet<TTable> tables) where TTable : class
            => tables.FromSqlRaw(query.ToSql(fields), query.Parameters);

        /// <summary>
        /// 异步检查数据是否存在
        /// </summary>
        /// <typeparam name="TSource">数据源类型</typeparam>
        /// <param name="source">数据源</param>
        /// <param name="errHandler">发生错误回调</param>
        /// <returns></returns>
        public static async Task<ResponseData<bool>> IsExistsAsync<TSource>([NotNull] this IQueryable<TSource> source, [NotNull] Func<string> errHandler)
           => await source.AnyAsync() ? ResponseData<bool>.Ok(true) : ResponseData<bool>.Error(errHandler(), -1);

        /// <summary>
        /// 检查符合筛选条件的数据是否存在
        /// </summary>
        /// <typeparam name="TSource">数据源类型</typeparam>
        /// <param name="source">数据源</param>
        /// <param name="predicate">检查的筛选条件</param>
        /// <param name="errHandler">发生错误回调</param>
        /// <returns></returns>
        public static async Task<ResponseData<bool>> IsExistsAsync<TSource>([NotNull] this IQueryable<TSource> source, [NotNull] Expression<Func<TSource, bool>> predicate, [NotNull] Func<string> errHandler)
            => await source.AnyAsync(predicate) ? ResponseData<bool>.Ok(true) : ResponseData<bool>.Error(errHandler(), -1);
    }
}
