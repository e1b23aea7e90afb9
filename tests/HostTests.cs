/*
 * Integration tests that start the real host in-process on a free loopback port and drive it over
 * HTTP and through its service provider. HostFixture starts the app once on a background thread
 * and hands back the running WebApplication when its ApplicationStarted token fires. The "host"
 * collection shares that one fixture with every HostTests case, so state such as the static
 * EchoEntered counter and the Redis keys carries from test to test. The controllers declared here
 * are routed only because StartAsync adds this assembly. A few tests start a second host with
 * another environment and stop it themselves.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using net.syreRa.Models;
using net.syreRa.Models.json;
using net.syreRa.Network;
using net.syreRa.Repository;
using net.syreRa.WebApi;
using net.syreRa.WebApi.Filters;
using net.syreRa.WebApi.FrameworkExtensions;
using net.syreRa.WebApi.Helper;
using net.syreRa.WebApi.Models.Response;
using net.syreRa.WebApi.Repository;
using syreRa.Redis.Extension;
using Xunit;
using static net.syreRa.Models.CommonConsts;
using HostApp = Microsoft.AspNetCore.Builder.WebApplication;

namespace Backend.Tests
{
    /// <summary>
    /// The validation attributes drive the model tests: an empty Name fails Required, and an Age
    /// outside 1..150 (for example 500) fails Range, so Echo answers 400 without running.
    /// </summary>
    public class Person
    {
        [Required]
        public string Name { get; set; }
        [Range(1, 150)]
        public int Age { get; set; }
    }

    /// <summary>
    /// Body posted to user/CheckUserPermission, which reads only UserID and Controller.
    /// </summary>
    public class PermissionRequest
    {
        public int UserID { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
    }

    /// <summary>
    /// With ApiVersion 1.0 this template gives paths such as /api/v1/Test/Echo, the form every test
    /// uses.
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/[controller]/[action]")]
    public class TestController : ControllerBase
    {
        /// <summary>
        /// The throw must escape as an unhandled error: the Elmah test expects a 500 and then this
        /// message in /el/mah/api/errors.
        /// </summary>
        [HttpGet]
        public IActionResult Boom() => throw new InvalidOperationException("boom for elmah");

        /// <summary>进入 Echo 的次数</summary>
        public static int EchoEntered;

        /// <summary>
        /// The counter is bumped atomically because requests run on server threads. Tests compare
        /// it before and after a call to prove that rejected bodies never reach this action.
        /// </summary>
        [HttpPost]
        public ResponseData<Person> Echo(Person person)
        {
            Interlocked.Increment(ref EchoEntered);
            return ResponseData.Ok(person);
        }

        [HttpGet]
        public ResponseData<string> Origin() => ResponseData.Ok($"{HttpContext.Connection.RemoteIpAddress} {Request.Scheme}");

        /// <summary>
        /// Identity.Name comes from the Name claim that UserToken fills with the user id, so a
        /// token for user 7 returns "7".
        /// </summary>
        [HttpGet, Authorize]
        public ResponseData<string> Secure() => ResponseData.Ok(User.Identity!.Name);

        /// <summary>
        /// The tests expect BACKEND and ADMIN user tokens to pass here and a USER token to get 403.
        /// </summary>
        [HttpGet, Authorize(Policy = Policy.Backend)]
        public ResponseData Backend() => ResponseData.Ok();

        /// <summary>
        /// Only the system token from GenerateSysToken is expected to pass. A BACKEND user token
        /// gets 403.
        /// </summary>
        [HttpGet, Authorize(Policy = Policy.System)]
        public ResponseData System() => ResponseData.Ok();

        /// <summary>
        /// The test expects the body to arrive as text/plain with the file name report.txt, and the
        /// file at path to be deleted after it is sent.
        /// </summary>
        [HttpGet]
        public IActionResult File(string path) => new FileResponse(path, "text/plain", "report.txt");

        /// <summary>
        /// The query value carries its unit, so size=12.5mm yields 12.5 and size=1in yields about
        /// 25.4 millimetres.
        /// </summary>
        [HttpGet]
        public ResponseData<float> Length(LengthUnit size) => ResponseData.Ok(size.GetMillimeter());

        /// <summary>
        /// Does nothing itself. Each call is timed by ApiTimerFilter and recorded in Redis, where
        /// ApiTimerRecordsInRedis reads the entries back.
        /// </summary>
        [HttpGet]
        public ResponseData Timed() => ResponseData.Ok();
    }

    /// <summary>token服务：用户7有权限，其他用户没有</summary>
    [ApiController]
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/user/[action]")]
    public class UserController : ControllerBase
    {
        /// <summary>
        /// Grants only when UserID is 7 and Controller is "Test". Action is ignored, so user 7
        /// passes Secure and user 8 gets 403.
        /// </summary>
        [HttpPost, Authorize(Policy = Policy.System)]
        public ResponseData CheckUserPermission(PermissionRequest request)
            => request.UserID == 7 && request.Controller == "Test" ? ResponseData.Ok() : ResponseData.Error("没有权限");
    }

    /// <summary>还没有发布地址的服务器</summary>
    public sealed class UnstartedServer : IServer
    {
        /// <summary>
        /// Starting and stopping do nothing and the feature collection is empty, so there are no
        /// server addresses. The last ApiCaller test expects GetCurrentService to throw
        /// InvalidOperationException for this state.
        /// </summary>
        public IFeatureCollection Features { get; } = new FeatureCollection();
        public Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken) where TContext : notnull => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public void Dispose() { }
    }

    /// <summary>
    /// Empty marker class. The test resolves it twice from the root provider and expects the same
    /// instance, which shows the marker interface is picked up from this assembly.
    /// </summary>
    public class AutoSingleton : IAutoRegisterSingleton { }

    /// <summary>
    /// Resolved inside a scope by the auto-registration test, so a registration for it must exist.
    /// </summary>
    public class AutoRepository : IAutoRegisterRepository { }

    /// <summary>通过 WebApplication.Start 启动的测试主机</summary>
    public sealed class HostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Null until xUnit calls InitializeAsync. It is only read after that call.
        /// </summary>
        public HostApp App { get; private set; }
        public HttpClient Client { get; private set; }
        /// <summary>
        /// Read from the running app's own configuration, so tokens signed by the tests use the key
        /// the host validates with.
        /// </summary>
        public string Secret => App.Configuration["JwtSettings:TokenSecret"];

        /// <summary>
        /// Urls.First() is the single address StartAsync passed through --urls.
        /// </summary>
        public async Task InitializeAsync()
        {
            App = await StartAsync("Development");
            Client = new HttpClient { BaseAddress = new Uri(App.Urls.First()) };
        }

        public async Task DisposeAsync() => await App.StopAsync();

        /// <summary>像宿主程序一样启动，环境名决定加载的 appsettings.{环境}.json</summary>
        public static async Task<HostApp> StartAsync(string environment)
        {
            // Binding port 0 makes the OS pick a free port. The listener is stopped right away so
            // the host can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://{IPAddress.Loopback}:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            // RunContinuationsAsynchronously keeps the awaiting test from continuing on the host's
            // ApplicationStarted callback thread.
            var started = new TaskCompletionSource<HostApp>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Start runs on a dedicated thread, and its outcome reaches the caller only through
            // the TaskCompletionSource, so the test never waits on Start returning. IsBackground
            // stops this thread from keeping the test process alive.
            var thread = new Thread(() =>
            {
                try
                {
                    // The arguments mimic a command line. --urls picks the reserved port,
                    // --environment selects the settings file, and the application name shows up
                    // in the Redis log key "API-LOGS:Backend.Tests:…". contentRoot points at the
                    // test output directory.
                    WebApplication.Start(
                        ["--urls", url, "--environment", environment, "--applicationName", "Backend.Tests", "--contentRoot", AppContext.BaseDirectory],
                        options => options.AddAssembly<HostFixture>(),
                        (services, configuration, env) =>
                        {
                            // The Redis check is what makes both health endpoints report Unhealthy
                            // under the RedisDown environment.
                            services.SetupHealthCheck(builder => builder.AddRedisCheck());
                            services.SetupSwagger("Tests", "v1", Path.Combine(AppContext.BaseDirectory, "Backend.Tests.xml"));
                            services.ConfigElmah(env);
                            // The timer service and the global ApiTimerFilter together produce the
                            // Redis entries that ApiTimerRecordsInRedis checks.
                            services.SetupEvents(() => services.AddHostedService<ApiTimerService>());
                            services.Configure<MvcOptions>(options => options.Filters.Add<ApiTimerFilter>());
                        },
                        app => app.Lifetime.ApplicationStarted.Register(() => started.SetResult(app)));
                }
                catch (Exception e)
                {
                    // TrySetException is used because the source may already hold the started app
                    // when a later failure escapes Start. SetException would throw in that case.
                    started.TrySetException(e);
                }
            }) { IsBackground = true };
            thread.Start();
            // WaitAsync throws TimeoutException if the host neither starts nor fails within 60
            // seconds.
            return await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Every class in the "host" collection gets the same HostFixture instance, and xUnit runs
    /// these tests one after another. That is why the EchoEntered before/after comparison holds.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    [Collection("host")]
    public class HostTests(HostFixture host)
    {
        HttpClient Client => host.Client;

        /// <summary>
        /// A null token sends the request anonymously, with no Authorization header.
        /// </summary>
        async Task<HttpResponseMessage> GetAsync(string path, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await Client.SendAsync(request);
        }

        /// <summary>
        /// The user id goes into the Name claim and the enum's integer value into the user-type
        /// claim. Signing with host.Secret lets the host accept the token.
        /// </summary>
        string UserToken(int userId, UserType type) => ApiCallerFactory.GenerateToken(
            [new Claim(ClaimTypes.Name, userId.ToString()), new Claim(AuthorizationHandler.ClaimUserType, ((int)type).ToString())], host.Secret);

        /// <summary>
        /// Polls up to 100 times at 100 ms each, about 10 seconds, then runs the check once more
        /// inside Assert.True. A check that is true on the first call therefore runs twice with no
        /// delay.
        /// </summary>
        static async Task Eventually(Func<Task<bool>> check)
        {
            for (var i = 0; i < 100 && !await check(); i++) await Task.Delay(100);
            Assert.True(await check());
        }

        [Fact]
        public async Task RobotsSwaggerAndHealth()
        {
            Assert.Equal("User-agent: *\nDisallow: /", await Client.GetStringAsync("/robots.txt"));
            Assert.Contains("/api/v1/Test/Echo", await Client.GetStringAsync("/swagger/v1/swagger.json"));
            Assert.Equal("Healthy", await Client.GetStringAsync("/healthz/ready"));
            Assert.Equal("Healthy", await Client.GetStringAsync("/healthz/alive"));
        }

        [Fact]
        public async Task HealthIsUnhealthyWithoutRedis()
        {
            // A second host on its own port, started with the RedisDown environment. The finally
            // block stops it even when an assertion fails.
            var down = await HostFixture.StartAsync("RedisDown");
            try
            {
                using var client = new HttpClient { BaseAddress = new Uri(down.Urls.First()) };
                var ready = await client.GetAsync("/healthz/ready");
                // With Redis unreachable, ready answers 503 and alive also reports Unhealthy,
                // because both run the Redis check.
                Assert.Equal(HttpStatusCode.ServiceUnavailable, ready.StatusCode);
                Assert.Equal("Unhealthy", await ready.Content.ReadAsStringAsync());
                Assert.Equal("Unhealthy", await (await client.GetAsync("/healthz/alive")).Content.ReadAsStringAsync());
            }
            finally
            {
                await down.StopAsync();
            }
        }

        [Fact]
        public async Task ElmahLogsAThrowingAction()
        {
            // The 500 has to come first so the error is logged before the log endpoint is read.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Client.GetAsync("/api/v1/Test/Boom")).StatusCode);
            Assert.Contains("boom for elmah", await Client.GetStringAsync("/el/mah/api/errors"));
        }

        [Fact]
        public async Task ForwardedHeadersAndCompressionReachARoutedAction()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Test/Origin");
            request.Headers.Add("X-Forwarded-For", "198.51.100.23");
            request.Headers.Add("X-Forwarded-Proto", "https");
            Assert.Equal("198.51.100.23 https", (await (await Client.SendAsync(request)).Content.ReadFromJsonAsync<ResponseData<string>>()).Data);

            request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Test/Origin");
            // HttpClient does not decompress by default, so the Content-Encoding header stays
            // visible. When both gzip and br are offered, br is expected.
            request.Headers.AcceptEncoding.ParseAdd("gzip, br");
            Assert.Equal(["br"], (await Client.SendAsync(request)).Content.Headers.ContentEncoding);
        }

        [Fact]
        public async Task CorsPreflightReachesAnAuthorizedAction()
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/api/v1/Test/Secure");
            request.Headers.Add("Origin", "http://other.example");
            request.Headers.Add("Access-Control-Request-Method", "GET");
            request.Headers.Add("Access-Control-Request-Headers", "authorization");
            var response = await Client.SendAsync(request);
            // The preflight is answered with 204 and the wildcard origin before authorization
            // runs.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(["*"], response.Headers.GetValues("Access-Control-Allow-Origin"));
            // 认证失败的跨域请求也带上 CORS 头，浏览器才能读到 401
            request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Test/Secure");
            request.Headers.Add("Origin", "http://other.example");
            response = await Client.SendAsync(request);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal(["*"], response.Headers.GetValues("Access-Control-Allow-Origin"));
        }

        [Fact]
        public async Task InvalidModelAnswersValidationFilterResult()
        {
            // Snapshot of the counter, used later to show that the two bad requests never enter
            // Echo.
            var entered = TestController.EchoEntered;
            var response = await Client.PostAsJsonAsync("/api/v1/Test/Echo", new { name = "", age = 500 });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var result = await response.Content.ReadFromJsonAsync<ResponseData<JsonElement[]>>();
            Assert.Equal((false, 400, "输入参数错误"), (result.Success, result.Code, result.Message));
            // Both failing fields are reported, sorted because their order is not fixed, and each
            // message is an array.
            Assert.Equal(["Age", "Name"], result.Data.Select(e => e.GetProperty("field").GetString()).Order());
            Assert.All(result.Data, e => Assert.Equal(JsonValueKind.Array, e.GetProperty("message").ValueKind));
            // "many" cannot bind to int, so this body fails binding rather than the attributes,
            // and it still gets a 400.
            var wrongType = await Client.PostAsJsonAsync("/api/v1/Test/Echo", new { name = "Li", age = "many" });
            Assert.Equal(HttpStatusCode.BadRequest, wrongType.StatusCode);
            Assert.False((await wrongType.Content.ReadFromJsonAsync<ResponseData<JsonElement[]>>()).Success);
            Assert.Equal(entered, TestController.EchoEntered);

            var ok = await Client.PostAsJsonAsync("/api/v1/Test/Echo", new { name = "Li", age = 30 });
            Assert.Equal("Li", (await ok.Content.ReadFromJsonAsync<ResponseData<Person>>()).Data.Name);
            Assert.Equal(entered + 1, TestController.EchoEntered);
        }

        [Fact]
        public async Task TokensAndPolicies()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("/api/v1/Test/Secure")).StatusCode);
            // A system token signed with a different 32-character secret fails authentication,
            // giving 401, not 403.
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("/api/v1/Test/Secure", ApiCallerFactory.GenerateSysToken("another-secret-of-32-characters-long"))).StatusCode);
            // 普通 [Authorize]：AuthorizationHandler 经 IUserPermissionCheck 询问token服务（这里是主机自己）
            var allowed = await GetAsync("/api/v1/Test/Secure", UserToken(7, UserType.USER));
            Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
            Assert.Equal("7", (await allowed.Content.ReadFromJsonAsync<ResponseData<string>>()).Data);
            // User 8 is authenticated but the permission check refuses it, so the result is 403,
            // not 401.
            Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("/api/v1/Test/Secure", UserToken(8, UserType.USER))).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await GetAsync("/api/v1/Test/Backend", UserToken(7, UserType.BACKEND))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await GetAsync("/api/v1/Test/Backend", UserToken(7, UserType.ADMIN))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("/api/v1/Test/Backend", UserToken(7, UserType.USER))).StatusCode);

            // The system token satisfies the System policy and also passes plain [Authorize] on
            // Secure.
            var system = ApiCallerFactory.GenerateSysToken(host.Secret);
            Assert.Equal(HttpStatusCode.OK, (await GetAsync("/api/v1/Test/System", system)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await GetAsync("/api/v1/Test/Secure", system)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("/api/v1/Test/System", UserToken(7, UserType.BACKEND))).StatusCode);
        }

        [Fact]
        public async Task ApiCallerReachesTheRunningHost()
        {
            var factory = host.App.Services.GetRequiredService<ApiCallerFactory>();
            // GetCurrentService targets the host's own address. An empty version with a path
            // lacking a leading slash reaches Echo, and so does "/Test/Echo" with "v1" through the
            // named service.
            var current = await factory.GetCurrentService().PostResultAsync<Person>("Test/Echo", null, new Person { Name = "Wang", Age = 9 }, null, "");
            Assert.True(current.Success);
            Assert.Equal(("Wang", 9), (current.Data.Name, current.Data.Age));

            var named = await factory.GetService("Self").PostResultAsync<Person>("/Test/Echo", new Dictionary<string, string> { ["x"] = "1" }, new Person { Name = "Zhao", Age = 3 }, null, "v1");
            Assert.Equal("Zhao", named.Data.Name);

            // Failures come back inside the result instead of being thrown: an unknown route gives
            // Code 404, and an empty Person fails validation with 400.
            var missing = await factory.GetCurrentService().PostResultAsync<Person>("Test/Missing", null, null, null, "");
            Assert.Equal((false, 404), (missing.Success, missing.Code));
            var invalid = await factory.GetCurrentService().PostResultAsync<Person>("Test/Echo", null, new Person(), null, "");
            Assert.Equal((false, 400), (invalid.Success, invalid.Code));
            // Nothing listens on loopback port 1. The connection failure is reported as Success
            // false with a non-empty message.
            var unreachable = await factory.GetService(new Uri($"http://{IPAddress.Loopback}:1")).PostResultAsync<Person>("Test/Echo", null, null, null, "");
            Assert.False(unreachable.Success);
            Assert.False(string.IsNullOrEmpty(unreachable.Message));
            // An unknown service name throws a plain Exception, unlike the "Self" name used above.
            Assert.Throws<Exception>(() => factory.GetService("Nobody"));
            // ActivatorUtilities uses the supplied UnstartedServer for the IServer parameter
            // instead of the registered server.
            var unstarted = ActivatorUtilities.CreateInstance<ApiCallerFactory>(host.App.Services, new UnstartedServer());
            Assert.Throws<InvalidOperationException>(() => unstarted.GetCurrentService());
        }

        [Fact]
        public async Task ApiTimerRecordsInRedis()
        {
            var db = host.App.Services.GetRequiredService<RedisClient>().Database;
            // The key is built as the prefix, the application name, the controller and the action.
            // The list part gets a suffix per UTC day.
            const string key = "API-LOGS:Backend.Tests:Test:Timed";
            var listKey = $"{key}:LIST:{DateTime.UtcNow:yyyy-MM-dd}";
            // Clears earlier runs so the count starts at zero and the list holds only these two
            // calls.
            await db.KeyDeleteAsync([$"{key}:COUNT", $"{key}:MINI", $"{key}:MAX", listKey]);
            await Client.GetAsync("/api/v1/Test/Timed");
            await Client.GetAsync("/api/v1/Test/Timed");
            // The timings are written asynchronously, so the test polls until both list entries
            // exist.
            await Eventually(async () => await db.ListLengthAsync(listKey) == 2);
            Assert.Equal(2, (int)await db.StringGetAsync($"{key}:COUNT"));
            var entries = (await db.ListRangeAsync(listKey)).Select(v => JsonDocument.Parse(v.ToString()).RootElement).ToArray();
            Assert.All(entries, e => Assert.Equal("Timed", e.GetProperty("Action").GetString()));
            // Elapsed is stored as a TimeSpan string, while MINI and MAX hold milliseconds. They
            // are compared to six decimal places.
            var elapsed = entries.Select(e => TimeSpan.Parse(e.GetProperty("Elapsed").GetString()).TotalMilliseconds).ToArray();
            Assert.Equal(elapsed.Min(), (double)await db.StringGetAsync($"{key}:MINI"), 6);
            Assert.Equal(elapsed.Max(), (double)await db.StringGetAsync($"{key}:MAX"), 6);
            Assert.True(await db.KeyTimeToLiveAsync(listKey) > TimeSpan.FromDays(300));
        }

        [Fact]
        public async Task RedisCacheRepositoryOnTheServer()
        {
            // A random prefix per run means GetAllKeysAsync sees only this test's keys, returned
            // without the prefix.
            var cache = new RedisCacheRepository(host.App.Services.GetRequiredService<RedisClient>(), $"test:{Guid.NewGuid():N}:");
            // Only "b" is attached to the group, so removing the group drops "b" and leaves "a".
            var group = new ICacheRepository.CacheDependent("group");
            await cache.SetAsync("a", new Person { Name = "A" }, 60);
            await cache.SetAsync("b", new Person { Name = "B" }, 60, group);
            Assert.Equal("A", (await cache.GetAsync<Person>("a")).Name);
            Assert.True(await cache.ExistsAsync("b"));
            Assert.Equal(["a", "b"], await cache.GetAllKeysAsync());
            await cache.RemoveAsync(group);
            Assert.False(await cache.ExistsAsync("b"));
            Assert.True(await cache.ExistsAsync("a"));
            await cache.RemoveAsync("a");
            Assert.Null(await cache.GetAsync<Person>("a"));
            // fireAndForget may return before the write lands, so existence is polled.
            await cache.SetAsync("c", new Person(), 60, fireAndForget: true);
            await Eventually(() => cache.ExistsAsync("c"));
            await cache.ClearAsync();
            Assert.False(await cache.ExistsAsync("c"));
            Assert.Empty(await cache.GetAllKeysAsync());
            // A 1-second lifetime checked after 1.5 seconds gives the key time to expire.
            await cache.SetAsync("d", new Person(), 1);
            await Task.Delay(1500);
            Assert.False(await cache.ExistsAsync("d"));
        }

        [Fact]
        public async Task FileResponseSendsAndDeletes()
        {
            var file = Path.GetTempFileName();
            await System.IO.File.WriteAllTextAsync(file, "file content");
            var url = $"/api/v1/Test/File?path={Uri.EscapeDataString(file)}";
            var data = await new Downloader(Client).DownloadStreamAsync(new Uri(Client.BaseAddress, url).ToString());
            Assert.Equal("text/plain", data.ContentType);
            // The file name from the response still carries its quotes, and only its start is
            // checked.
            Assert.StartsWith("\"report.txt\"", data.FileName);
            Assert.Equal("file content", await new StreamReader(data.Data).ReadToEndAsync());
            // Deletion may finish after the response body has been read, so the test polls for it.
            await Eventually(() => Task.FromResult(!System.IO.File.Exists(file)));
            // A missing route makes the Downloader throw HttpRequestException instead of returning
            // data.
            await Assert.ThrowsAsync<HttpRequestException>(() => new Downloader(Client).DownloadStreamAsync(new Uri(Client.BaseAddress, "/api/v1/Test/Missing").ToString()));
        }

        [Fact]
        public async Task LengthUnitBindsFromTheQuery()
        {
            var result = await Client.GetFromJsonAsync<ResponseData<float>>("/api/v1/Test/Length?size=12.5mm");
            Assert.Equal(12.5f, result.Data);
            Assert.Equal(25.4f, (await Client.GetFromJsonAsync<ResponseData<float>>("/api/v1/Test/Length?size=1in")).Data, 3);
        }

        [Fact]
        public void AutoRegistrationPicksUpCallerClasses()
        {
            // Two lookups returning the same instance show a singleton registration.
            Assert.Same(host.App.Services.GetService<AutoSingleton>(), host.App.Services.GetService<AutoSingleton>());
            using var scope = host.App.Services.CreateScope();
            Assert.NotNull(scope.ServiceProvider.GetService<AutoRepository>());
            // Permission checks resolve to the nested UserPermissionCheck. It is what consults
            // CheckUserPermission for plain [Authorize] actions.
            Assert.IsType<AuthorizationHandler.UserPermissionCheck>(scope.ServiceProvider.GetService<IUserPermissionCheck>());
        }
    }
}
