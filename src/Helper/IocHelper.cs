/*
 * Registers concrete classes found in assemblies into an IServiceCollection, either directly or
 * through a fluent builder. The direct path scans the given assemblies with GetTypes and adds each
 * matching class as its own service. BeginRegisterServices instead wraps the collection and the
 * assemblies' public concrete classes in an IocRegisterAssemblyType; the RegisterAs and
 * RegisterInterfaceAs methods filter that list by a base type, add descriptors to the wrapped
 * collection and return the same builder so calls chain. Registration only appends descriptors, so
 * repeating a call registers the same types again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace net.syreRa.Helper
{
    /// <summary>
    /// 注入的辅助扩展
    /// </summary>
    public static class IocHelper
    {
        /// <summary>
        /// 根据程序集搜索出类型，并通过基类类型，自动注册成Scoped
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="services"></param>
        /// <param name="assemblies">程序集</param>
        /// <returns></returns>
        public static IServiceCollection RegisterAssemblyTypesAsScoped<TType>(this IServiceCollection services, params Assembly[] assemblies)
            => RegisterAssemblyTypes<TType>(services, ServiceLifetime.Scoped, assemblies);

        /// <summary>
        /// 根据程序集搜索出类型，并通过基类类型，自动注册成Singleton
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="services"></param>
        /// <param name="assemblies">程序集</param>
        /// <returns></returns>
        public static IServiceCollection RegisterAssemblyTypesAsSingleton<TType>(this IServiceCollection services, params Assembly[] assemblies)
            => RegisterAssemblyTypes<TType>(services, ServiceLifetime.Singleton, assemblies);

        /// <summary>
        /// 根据程序集搜索出类型，并通过基类类型，自动注册成Transient
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="services"></param>
        /// <param name="assemblies">程序集</param>
        /// <returns></returns>
        public static IServiceCollection RegisterAssemblyTypesAsTransient<TType>(this IServiceCollection services, params Assembly[] assemblies)
            => RegisterAssemblyTypes<TType>(services, ServiceLifetime.Transient, assemblies);

        /// <summary>
        /// 根据程序集搜索出类型，并通过基类类型，自动注册到Ioc容器
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="services"></param>
        /// <param name="config">初始化容器配置</param>
        /// <param name="assemblies">程序集</param>
        /// <returns></returns>
        public static IServiceCollection RegisterAssemblyTypes<TType>(this IServiceCollection services, Func<ServiceLifetime> config, params Assembly[] assemblies)
            => RegisterAssemblyTypes<TType>(services, config.Invoke(), assemblies);

        /// <summary>
        /// 根据程序集搜索出类型，并通过基类类型，自动注册到Ioc容器
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="services"></param>
        /// <param name="serviceLifetime">初始化容器配置</param>
        /// <param name="assemblies">程序集</param>
        /// <returns></returns>
        public static IServiceCollection RegisterAssemblyTypes<TType>(this IServiceCollection services, ServiceLifetime serviceLifetime, params Assembly[] assemblies)
        {
            // Keeps non-abstract classes assignable to TType: TType itself when concrete, its
            // subclasses, or its implementers when TType is an interface.
            Func<Type, bool> typesFilter = t => !t.IsAbstract && t.IsClass && typeof(TType).IsAssignableFrom(t);
            return RegisterAssemblyTypes(services, typesFilter, serviceLifetime, assemblies);
        }

        /// <summary>
        /// 根据程序集搜索出类型，并自动注册到Ioc容器
        /// </summary>
        /// <param name="typesFilter">类型搜索过滤</param>
        /// <param name="services"></param>
        /// <param name="serviceLifetime">初始化容器配置</param>
        /// <param name="assemblies">程序集</param>
        /// <returns></returns>
        public static IServiceCollection RegisterAssemblyTypes(this IServiceCollection services, Func<Type, bool> typesFilter, ServiceLifetime serviceLifetime, params Assembly[] assemblies)
        {
            GetTypes(assemblies, typesFilter).ForEach(type =>
            {
                // Service and implementation type are the same, so each class is resolved by its
                // own type, not through TType.
                services.Add(new ServiceDescriptor(type, type, serviceLifetime));
            });
            return services;
        }

        /// <summary>
        /// 定义搜索出的类型，并注册为Scoped
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="ioc"></param>
        /// <returns></returns>
        public static IocRegisterAssemblyType RegisterAsScoped<TType>(this IocRegisterAssemblyType ioc)
            => ioc.RegisterAssemblyTypes<TType>(ServiceLifetime.Scoped);

        /// <summary>
        /// 定义搜索出的类型，并注册为Singleton
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="ioc"></param>
        /// <returns></returns>
        public static IocRegisterAssemblyType RegisterAsSingleton<TType>(this IocRegisterAssemblyType ioc)
            => ioc.RegisterAssemblyTypes<TType>(ServiceLifetime.Singleton);

        /// <summary>
        /// 定义搜索出的类型，并注册为Transient
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="ioc"></param>
        /// <returns></returns>
        public static IocRegisterAssemblyType RegisterAsTransient<TType>(this IocRegisterAssemblyType ioc)
            => ioc.RegisterAssemblyTypes<TType>(ServiceLifetime.Transient);

        /// <summary>
        /// 定义搜索出的类型，并按指定生命周期注册
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="ioc"></param>
        /// <param name="serviceLifetime">类型注册容器类型</param>
        /// <returns></returns>
        private static IocRegisterAssemblyType RegisterAssemblyTypes<TType>(this IocRegisterAssemblyType ioc, ServiceLifetime serviceLifetime)
        {
            // Same filter as the IServiceCollection overload, applied to the builder's Types.
            Func<Type, bool> typesFilter = t => !t.IsAbstract && t.IsClass && typeof(TType).IsAssignableFrom(t);
            return RegisterAssemblyTypes(ioc, typesFilter, serviceLifetime);
        }

        private static IocRegisterAssemblyType RegisterAssemblyTypes(IocRegisterAssemblyType ioc, Func<Type, bool> typesFilter, ServiceLifetime serviceLifetime)
        {
            // A null or empty type list leaves the collection untouched yet still returns the
            // builder so a chain continues; Types is a deferred query, so Any and the later
            // ToArray each run the assembly scan.
            if (ioc.Types == null || !ioc.Types.Any())
                return ioc;
            (typesFilter != null ? ioc.Types.Where(typesFilter) : ioc.Types)
            .ToArray().ForEach(type => {
                // Repeated types are not removed here, unlike the interface variant.
                ioc.Services.Add(new ServiceDescriptor(type, type, serviceLifetime));
            });
            return ioc;
        }

        /// <summary>
        /// 定义搜索出的接口类型，并注册为Scoped
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="ioc"></param>
        /// <returns></returns>
        public static IocRegisterAssemblyType RegisterInterfaceAsScoped<TType>(this IocRegisterAssemblyType ioc)
            => ioc.RegisterInterfaceTypes<TType>(ServiceLifetime.Scoped);

        /// <summary>
        /// 定义搜索出的接口类型，并注册为Singleton
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="ioc"></param>
        /// <returns></returns>
        public static IocRegisterAssemblyType RegisterInterfaceAsSingleton<TType>(this IocRegisterAssemblyType ioc)
            => ioc.RegisterInterfaceTypes<TType>(ServiceLifetime.Singleton);

        /// <summary>
        /// 定义搜索出的类型，并注册接口
        /// </summary>
        /// <typeparam name="TType">类型基类</typeparam>
        /// <param name="ioc"></param>
        /// <param name="serviceLifetime">类型注册容器类型</param>
        /// <returns></returns>
        private static IocRegisterAssemblyType RegisterInterfaceTypes<TType>(this IocRegisterAssemblyType ioc, ServiceLifetime serviceLifetime)
        {
            // Concrete classes assignable to TType are selected, and typeof(TType) is passed as
            // the type they are registered under.
            Func<Type, bool> typesFilter = t => !t.IsAbstract && t.IsClass && typeof(TType).IsAssignableFrom(t);
            return RegisterAssemblyTypes(ioc, typesFilter, typeof(TType), serviceLifetime);
        }

        private static IocRegisterAssemblyType RegisterAssemblyTypes(IocRegisterAssemblyType ioc, Func<Type, bool> typesFilter, Type implementationType, ServiceLifetime serviceLifetime)
        {
            if (ioc.Types == null || !ioc.Types.Any())
                return ioc;
            // Distinct drops repeated Type entries, such as those produced when one assembly is
            // passed twice.
            var typesResult = (typesFilter != null ? ioc.Types.Where(typesFilter) : ioc.Types).Distinct();
            typesResult.ToArray().ForEach(type => {
                // The argument named implementationType is used as the service type and each found
                // class as the implementation, so every match registers under TType; the built-in
                // container then resolves TType to the last registration and IEnumerable<TType> to
                // all of them.
                ioc.Services.Add(new ServiceDescriptor(implementationType, type, serviceLifetime));
            });
            return ioc;
        }

        /// <summary>
        /// 启动类型注册
        /// </summary>
        /// <param name="services"></param>
        /// <param name="assemblies">搜索的类型程序集</param>
        /// <returns></returns>
        public static IocRegisterAssemblyType BeginRegisterServices(this IServiceCollection services, params Assembly[] assemblies)
        {
            // The builder keeps this collection, so later chained calls add to it.
            return new IocRegisterAssemblyType(services, assemblies);
        }

        /// <summary>
        /// 类型注册
        /// </summary>
        public class IocRegisterAssemblyType
        {
            /// <summary>
            /// 类型注册
            /// </summary>
            /// <param name="services"></param>
            /// <param name="assemblies">搜索的类型程序集</param>
            internal IocRegisterAssemblyType(IServiceCollection services, Assembly[] assemblies)
            {
                this.Services = services;
                // Keeps only public non-abstract classes; the RegisterAs methods narrow this
                // further by base type.
                this.Types = GetTypes(assemblies, t => !t.IsAbstract && t.IsClass);
            }

            /// <summary>
            /// 注入容器
            /// </summary>
            public IServiceCollection Services { get; }

            /// <summary>
            /// 类型搜索结果
            /// </summary>
            public IEnumerable<Type>? Types { get; }
        }

        /// <summary>
        /// 获取程序集中符合条件的所有类型
        /// </summary>
        /// <param name="assemblies"></param>
        /// <param name="typesFilter">类型过滤，为null时，不过滤，将返回所有的类型，不建议这样做，会导致大量没必要的计算</param>
        /// <returns></returns>
        public static IEnumerable<Type> GetTypes(Assembly[] assemblies, Func<Type, bool>? typesFilter = null)
        {
            if (assemblies == null || !assemblies.Any())
                return Array.Empty<Type>();
            // GetExportedTypes yields only public types; a null entry in the array contributes
            // nothing instead of failing.
            var types = assemblies.Select(assembly => assembly?.GetExportedTypes()).SelectMany(t => t ?? Array.Empty<Type>());
            // Enumerating here runs GetExportedTypes, so an assembly that cannot load its types
            // throws inside this call; the array is not kept, and the returned sequence stays
            // deferred and repeats the scan whenever enumerated.
            types.ToArray();
            if (typesFilter != null)
                types = types.Where(typesFilter);
            return types;
        }

        /// <summary>
        /// 获取属性的值
        /// </summary>
        /// <typeparam name="TData"></typeparam>
        /// <param name="property">属性</param>
        /// <param name="obj">实际对象</param>
        /// <returns></returns>
        public static TData GetValue<TData>(this PropertyInfo property, object obj)
            => (TData)property.GetValue(obj)!;
    }
}
