/*
 * Exercises the service-side infrastructure against real files and a real service container. It
 * covers the memory-plus-file cache, the IP region lookup, and configuration binding. It also
 * covers registering types by assembly scan and AutoMapper setup. Cache tests use a fresh temp
 * directory each, so separate instances pointing at it can show what survives only on disk. The IP
 * test relies on `SetupIpTools` filling static lookup data that `IpAddressHelper` reads
 * afterwards.
 */
using AutoMapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using net.syreRa.Configurations;
using net.syreRa.Helper;
using net.syreRa.Models;
using net.syreRa.Repository;
using net.syreRa.WebApi;
using net.syreRa.WebApi.Configurations;
using net.syreRa.WebApi.Helper;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Covers expiry, file persistence, dependency groups and clearing in
    /// `MemoryFileCacheRepository`.
    /// </summary>
    public class MemoryFileCacheTests
    {
        [Fact]
        public async Task SetsExpiresAndReloadsFromFiles()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var cache = new MemoryFileCacheRepository(dir);
            await cache.SetAsync("a", new Person { Name = "A" }, 60);
            // A lifetime of 0 seconds makes the entry unreadable straight away.
            await cache.SetAsync("old", new Person { Name = "O" }, 0);
            Assert.Equal("A", (await cache.GetAsync<Person>("a")).Name);
            Assert.Null(await cache.GetAsync<Person>("old"));
            Assert.False(await cache.ExistsAsync("old"));
            Assert.Null(await cache.GetAsync<Person>("none"));

            // 文件名在每个进程中都相同，新进程才能读回
            Assert.True(File.Exists(Path.Combine(dir, $"{"a".MD5Encrypt()}.cache")));
            // A second instance on the same directory reads entries back from their files on
            // demand.
            var reloaded = new MemoryFileCacheRepository(dir);
            Assert.True(await reloaded.ExistsAsync("a"));
            Assert.Equal("A", (await reloaded.GetAsync<Person>("a")).Name);
            // The key list comes from memory only, so a reloaded instance lists nothing until keys
            // are set through it.
            Assert.Empty(await reloaded.GetAllKeysAsync());

            await cache.RemoveAsync("a");
            // Removal also deletes the file, so a fresh instance no longer finds the key.
            Assert.False(await new MemoryFileCacheRepository(dir).ExistsAsync("a"));
        }

        [Fact]
        public async Task DependentsAndClear()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The second argument is the key prefix, exposed as `KeyPrefix`.
            var cache = new MemoryFileCacheRepository(dir, "m:");
            var group = new ICacheRepository.CacheDependent("g");
            await cache.SetAsync("a", new Person(), 60, group);
            // A fire-and-forget write still joins the group and shows up in the key list.
            await cache.SetAsync("b", new Person(), 60, group, fireAndForget: true);
            await cache.SetAsync("c", new Person(), 60);
            Assert.Equal(["a", "b", "c"], (await cache.GetAllKeysAsync()).Order());
            await Task.Delay(200);
            // Removing the group deletes every key registered under it and leaves "c" untouched.
            await cache.RemoveAsync(group);
            Assert.False(await cache.ExistsAsync("a"));
            Assert.False(await cache.ExistsAsync("b"));
            Assert.True(await cache.ExistsAsync("c"));
            await cache.ClearAsync();
            // `ClearAsync` empties both the directory and the in-memory key list.
            Assert.Empty(Directory.GetFiles(dir));
            Assert.Empty(await cache.GetAllKeysAsync());
            Assert.Equal("m:", cache.KeyPrefix);

            // 并发写入同一依赖，删除依赖时全部删除
            var many = Enumerable.Range(0, 2000).Select(i => $"k{i}").ToArray();
            // 2000 writes join the same group concurrently. All must be recorded, or the group
            // removal below would leave keys behind.
            await Task.WhenAll(many.Select(k => Task.Run(() => cache.SetAsync(k, new Person(), 60, group, fireAndForget: true))));
            await cache.RemoveAsync(group);
            Assert.Empty(await cache.GetAllKeysAsync());
        }
    }

    /// <summary>
    /// Covers region lookup for IPv4, mapped IPv6 and unknown or invalid input.
    /// </summary>
    public class IpAddressTests
    {
        [Fact]
        public void RegionsComeFromTheDataFiles()
        {
            var data = Path.Combine(AppContext.BaseDirectory, "ip.txt");
            // Loads the region data and sets up the static lookup used by `IpAddressHelper`.
            new ServiceCollection().SetupIpTools(data);
            Assert.Equal("中国-北京-北京-联通", IpAddressHelper.GetRegionByIpAddress("1.2.3.4"));
            // An IPv4-mapped IPv6 address is looked up by its embedded IPv4 address.
            Assert.Equal("中国-福建-福州-电信", System.Net.IPAddress.Parse("::ffff:1.0.2.1").GetRegionByIpAddress());
            Assert.Equal("美国-加利福尼亚-山景城-Google", IpAddressHelper.GetRegionByIpAddress("8.8.8.8"));
            // 原生 IPv6 地址的末四字节不是 IPv4 地址
            Assert.Equal("", IpAddressHelper.GetRegionByIpAddress("2001:db8::102:305"));
            // An address outside every range, text that is not an IP address, and null all give an
            // empty string.
            Assert.Equal("", IpAddressHelper.GetRegionByIpAddress("9.9.9.9"));
            Assert.Equal("", IpAddressHelper.GetRegionByIpAddress("not an ip"));
            Assert.Equal("", ((System.Net.IPAddress)null).GetRegionByIpAddress());

            var international = Path.GetTempFileName();
            // Each line is start|end|country|province|city|ISP, and the fields are joined with
            // hyphens in the result.
            File.WriteAllText(international, "8.8.8.0|8.8.8.255|United States|California|Mountain View|Google\n");
            new ServiceCollection().SetupIpTools(data, international);
            Assert.Equal("United States-California-Mountain View-Google", IpAddressHelper.GetRegionByIpAddress("8.8.8.8"));
            Assert.Equal("中国-北京-北京-联通", IpAddressHelper.GetRegionByIpAddress("1.2.3.4"));
        }
    }

    /// <summary>
    /// The attribute names the configuration section, so `Size` binds from "Custom:Size".
    /// </summary>
    [AutoLoadConfigurations("Custom")]
    public class CustomSettings : IAutoLoadConfigurations
    {
        public int Size { get; set; }
    }

    /// <summary>
    /// Without the attribute, the section is taken from the class name, "PlainSettings".
    /// </summary>
    public class PlainSettings : IAutoLoadConfigurations
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A marker interface with two concrete and one abstract implementation, used to check which
    /// types an assembly scan registers.
    /// </summary>
    public interface IMarker { }
    public class MarkedA : IMarker { }
    public class MarkedB : IMarker { }
    public abstract class MarkedAbstract : IMarker { }

    /// <summary>
    /// Upper-case underscore column names, used as the mapping source.
    /// </summary>
    public class DbRow
    {
        public string USER_NAME { get; set; }
        public int USER_ID { get; set; }
    }

    public class UserDto
    {
        public string UserName { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// Declares only the type pair. Matching USER_NAME to UserName is left to the naming rules of
    /// `AutoMapProfile`.
    /// </summary>
    public class RowProfile : AutoMapProfile
    {
        public RowProfile() => CreateMap<DbRow, UserDto>();
    }

    public class ServiceSetupTests
    {
        /// <summary>
        /// Builds in-memory configuration with one section per settings type and a three-level key
        /// for path lookup.
        /// </summary>
        static IConfiguration Configuration() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["JwtSettings:TokenSecret"] = "s",
            ["JwtSettings:Expires"] = "60",
            ["Custom:Size"] = "3",
            ["PlainSettings:Name"] = "p",
            ["A:B:C"] = "deep",
        }).Build();

        [Fact]
        public void SettingsBindFromTheirSections()
        {
            var configuration = Configuration();
            var services = new ServiceCollection();
            // `SetupConfigurations` returns a builder whose `Configure` calls bind each settings
            // type to its section.
            services.SetupConfigurations(configuration).Configure<JwtSettings>().Configure<CustomSettings>().Configure<PlainSettings>();
            using var provider = services.BuildServiceProvider();
            Assert.Equal(60, provider.GetRequiredService<IOptions<JwtSettings>>().Value.Expires);
            Assert.Equal(3, provider.GetRequiredService<IOptions<CustomSettings>>().Value.Size);
            Assert.Equal("p", provider.GetRequiredService<IOptions<PlainSettings>>().Value.Name);
            Assert.Equal("s", configuration.GetSettings<JwtSettings>("JwtSettings").TokenSecret);
            // The dotted path "A.B.C" is resolved as the configuration key "A:B:C", and values are
            // converted to the requested type.
            Assert.Equal("deep", configuration.GetValueByPath<string>("A.B.C"));
            Assert.Equal(3, configuration.GetValueByPath<int>("Custom.Size"));
        }

        [Fact]
        public void TypesRegisterByMarker()
        {
            var assembly = typeof(IMarker).Assembly;
            var scoped = new ServiceCollection().RegisterAssemblyTypesAsScoped<IMarker>(assembly);
            // Only concrete classes are registered, each as its own service type, so the abstract
            // class is skipped.
            Assert.Equal([typeof(MarkedA), typeof(MarkedB)], scoped.Select(d => d.ServiceType).OrderBy(t => t.Name));
            Assert.All(scoped, d => Assert.Equal(ServiceLifetime.Scoped, d.Lifetime));
            Assert.All(new ServiceCollection().RegisterAssemblyTypes<IMarker>(() => ServiceLifetime.Transient, assembly), d => Assert.Equal(ServiceLifetime.Transient, d.Lifetime));

            var services = new ServiceCollection();
            // Both implementations resolve as `IMarker`, while `MarkedA` is also registered
            // transient under its own type.
            services.BeginRegisterServices(assembly).RegisterInterfaceAsSingleton<IMarker>().RegisterAsTransient<MarkedA>();
            using var provider = services.BuildServiceProvider();
            Assert.Equal([typeof(MarkedA), typeof(MarkedB)], provider.GetServices<IMarker>().Select(m => m.GetType()).OrderBy(t => t.Name));
            // Being transient, each resolve of `MarkedA` creates a new instance.
            Assert.NotSame(provider.GetService<MarkedA>(), provider.GetService<MarkedA>());
            Assert.Empty(IocHelper.GetTypes([]));
        }

        [Fact]
        public void UpperUnderscoreNamesMapToPascalCase()
        {
            var services = new ServiceCollection().AddLogging();
            services.SetupAutoMapper<RowProfile>();
            using var provider = services.BuildServiceProvider();
            var mapper = provider.GetRequiredService<IMapper>();
            // Upper-case underscore names map to PascalCase: USER_NAME → UserName and USER_ID →
            // UserId.
            var dto = new DbRow { USER_NAME = "li", USER_ID = 3 }.AutoMapping<DbRow, UserDto>(mapper);
            Assert.Equal(("li", 3), (dto.UserName, dto.UserId));
            // The list form applies the same mapping to each element.
            Assert.Equal(["li"], new[] { new DbRow { USER_NAME = "li" } }.AutoMappingList<DbRow, UserDto>(mapper).Select(d => d.UserName));
        }
    }
}
