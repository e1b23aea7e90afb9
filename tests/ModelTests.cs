/*
 * Pins down, one assertion at a time, the behaviour of the model and helper types: `FileSize` and
 * `LengthUnit` parsing and arithmetic, the `ResponseData` result wrapper with its pipe, batch and
 * async flow helpers, conversion of results into MVC action results, reading user ids from claims,
 * and paging and signed task requests. Each test builds its inputs in memory. The HTTP-facing
 * tests use `DefaultHttpContext` and a `MemoryStream` body, so no server is needed. The signature
 * test reproduces, in the `Signed` helper, the string that `TaskRequest` is expected to hash.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using net.syreRa.Helper;
using net.syreRa.Models;
using net.syreRa.Models.json;
using net.syreRa.Models.Request;
using net.syreRa.Models.Response;
using net.syreRa.WebApi.Helper;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Covers the value types `FileSize` and `LengthUnit` and the expiring `AutoDisposableData`
    /// wrapper.
    /// </summary>
    public class FileSizeAndLengthTests
    {
        [Fact]
        public void FileSizeFormatsAndParses()
        {
            // 1536 / 1024 = 1.5, so the value formats as "1.5K".
            Assert.Equal("1.5K", FileSize.Format(1536));
            // 101 stays a plain byte count, while 102 (about 0.0996K) rounds to "0.1K". The
            // boundary for switching to the K unit lies between these two values.
            Assert.Equal("101", FileSize.Format(101));
            Assert.Equal("0.1K", FileSize.Format(102));
            Assert.Equal("2G", FileSize.Format(2L * 1024 * 1024 * 1024));
            Assert.Equal("1.5T", FileSize.Format(1536L * 1024 * 1024 * 1024));
            // Negative sizes are not scaled and come out as the raw number.
            Assert.Equal("-2048", FileSize.Format(-2048));
            // 2.5 × 1024 × 1024 = 2621440 bytes, and the unit letter is read case-insensitively
            // ("1k" gives 1024).
            Assert.Equal(2621440, FileSize.Parse("2.5M").Bytes);
            Assert.Equal(1024, FileSize.Parse("1k").Bytes);
            Assert.Equal(-5, FileSize.Parse("-5").Bytes);
            // xUnit's `Assert.Throws` matches the exact type, so an unknown unit must raise a
            // plain `Exception`, not a subclass.
            Assert.Throws<Exception>(() => FileSize.Parse("1.5B"));
            Assert.Equal("0Byte", new FileSize().Friendly);
        }

        [Fact]
        public void FileSizeOperatorsTakeNull()
        {
            // A null `FileSize` behaves as zero in every operator below, so none - 300 gives -300.
            FileSize none = null;
            Assert.Equal(-300, (none - 300).Bytes);
            Assert.Same(FileSize.Zero, none + none);
            // Fractional results lose their fraction: 10 - 2.5 = 7.5 becomes 7, and 10 + 0.5 =
            // 10.5 becomes 10.
            Assert.Equal(7, ((FileSize)10 - 2.5).Bytes);
            Assert.Equal(10, ((FileSize)10 + 0.5).Bytes);
            Assert.Equal(15, ((FileSize)10 + (FileSize)5).Bytes);
            Assert.True((FileSize)1 > none);
            Assert.True(none < (FileSize)1);
            // Two nulls are both zero, so neither is less than the other.
            Assert.False(none < (FileSize)null);
            Assert.True((FileSize)1 < (FileSize)2);
        }

        [Fact]
        public void LengthUnitsConvert()
        {
            Assert.Equal(12.5f, new LengthUnit("12.5mm").GetMillimeter());
            // One inch is 25.4 mm and one foot is 304.8 mm, so "2ft" gives 609.6. The third
            // argument is the decimal precision of the comparison.
            Assert.Equal(25.4f, new LengthUnit("1in").GetMillimeter(), 3);
            Assert.Equal(609.6f, new LengthUnit("2ft").GetMillimeter(), 3);
            Assert.Equal(30.48f, new LengthUnit("1ft").GetCentimeter(), 3);
            Assert.Equal(1500f, new LengthUnit("1.5m").GetMillimeter());
            Assert.Equal(1.5f, new LengthUnit("15mm").GetCentimeter());
            // A bare "75" is read as pixels. At 75 dots per inch that is exactly one inch, or 25.4
            // mm.
            Assert.Equal(25.4f, new LengthUnit("75").GetMillimeter(75), 3);
            // 72 points make one inch, so the 96 passed in does not change the result of 25.4 mm.
            Assert.Equal(25.4f, new LengthUnit("72pt").GetMillimeter(96), 3);
            // Unitless numbers are typed by their value: 75 is taken as pixels, 0.5 as a
            // percentage and 2.5 as millimetres.
            Assert.Equal(LengthUnit.UnitType.PIEXL, new LengthUnit("75").Unit);
            Assert.Equal(LengthUnit.UnitType.PERCENT, new LengthUnit("0.5").Unit);
            Assert.Equal(LengthUnit.UnitType.MILLIMETER, new LengthUnit("2.5").Unit);
            Assert.Equal(LengthUnit.UnitType.PERCENT, new LengthUnit("50%").Unit);
            // A percentage has no absolute length, so converting it to millimetres throws.
            Assert.Throws<Exception>(() => new LengthUnit("50%").GetMillimeter());
            // A space between number and unit is rejected at construction with
            // `ArgumentOutOfRangeException`.
            Assert.Throws<ArgumentOutOfRangeException>(() => new LengthUnit("12 mm"));
            Assert.False(new LengthUnit("").HasValue);
            Assert.Equal("", LengthUnit.Empty.ToString());
            // The unit is normalised to lower case when printed back, so "12.5MM" prints as
            // "12.5mm".
            Assert.Equal("12.5mm", new LengthUnit("12.5MM").ToString());
            Assert.Equal("3cm", new LengthUnit("3cm").ToString());
            Assert.True(new LengthUnit("3cm") > 2);
            // `LengthUnit` also serves as an equality comparer: `GetHashCode` and `Equals` take
            // the values to compare as arguments.
            Assert.Equal(new LengthUnit("").GetHashCode(new LengthUnit("")), LengthUnit.Empty.GetHashCode(LengthUnit.Empty));
            Assert.True(new LengthUnit("-1.5mm") <= -1);
            Assert.True(new LengthUnit("1MM").Equals(new LengthUnit("1mm"), new LengthUnit("1MM")));
            // The third argument is used by xUnit as the comparer, so the clone is checked with
            // `LengthUnit`'s own equality rather than by reference.
            Assert.Equal(new LengthUnit("2in"), (LengthUnit)new LengthUnit("2in").Clone(), new LengthUnit());
        }

        [Fact]
        public void AutoDisposableDataExpires()
        {
            // A value whose expiry time lies in the future is returned as is.
            var live = new AutoDisposableData<string>("v", DateTime.Now.AddMinutes(1));
            Assert.Equal("v", live.Value);
            Assert.False(live.IsExpired);
            var dead = new AutoDisposableData<string>("v", DateTime.Now.AddSeconds(-1));
            // Once the expiry time has passed, `Value` reads as null and `IsExpired` is true.
            Assert.Null(dead.Value);
            Assert.True(dead.IsExpired);
        }
    }

    /// <summary>
    /// Covers construction, conversion, equality, chaining and batching of `ResponseData` results.
    /// </summary>
    public class ResponseDataTests
    {
        [Fact]
        public void BadRequestSerializesLikeValidationFilter()
        {
            // `BadRequest` stores the field, the offending value and the message as a one-item
            // list with code 400.
            ResponseData<object> result = ResponseData.BadRequest("age", 500, "太大");
            Assert.Equal(400, result.Code);
            Assert.False(result.Success);
            // The web defaults give camelCase names, and relaxed escaping keeps the non-ASCII
            // message readable in the expected JSON.
            Assert.Equal("[{\"field\":\"age\",\"value\":500,\"message\":\"太大\"}]",
                JsonSerializer.Serialize(result.Data, new JsonSerializerOptions(JsonSerializerOptions.Web) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }

        [Fact]
        public void FactoriesAndConversions()
        {
            Assert.True(ResponseData.Ok(1).Success);
            // With three arguments the last one is the code. With two, the second becomes `Data`
            // and the code stays -1.
            Assert.Equal(5, ResponseData.Error("e", null, 5).Code);
            Assert.Equal((5, -1), (ResponseData.Error("e", 5).Data, ResponseData.Error("e", 5).Code));
            Assert.Equal(500, ResponseData.NotImplemented().Code);
            Assert.Equal(404, ResponseData.NotFound<int>().Code);
            ResponseData untyped = ResponseData.Ok((object)3);
            // The implicit conversion takes `Data` across when its runtime type matches the
            // target, as the boxed 3 does for `int`.
            ResponseData<int> typed = untyped;
            Assert.Equal(3, typed.Data);
            ResponseData<string> mismatched = untyped;
            // A type mismatch does not throw; the converted `Data` is simply null.
            Assert.Null(mismatched.Data);
            Assert.True(new ResponseData().IsEmpty);
            Assert.True(new ResponseData<string>().IsEmpty);
            // Equality compares content, not references: two `Ok(1)` results are equal, and errors
            // differing only in code are not.
            Assert.True(ResponseData<int>.Ok(1) == ResponseData.Ok(1));
            Assert.True(ResponseData<int>.Error("a", 2) != ResponseData<int>.Error("a", 3));
            // Building an error from another result copies that result's message.
            Assert.Equal("m", ResponseData<int>.Error(ResponseData.Error("m"), 9).Message);
        }

        [Fact]
        public void PipesStopAtTheFirstFailure()
        {
            // Each `Pipe` step runs only while the result succeeds. Otherwise the failing result's
            // message is carried on unchanged.
            var ok = ResponseData<int>.Ok(2);
            Assert.Equal(4, ok.Pipe(i => ResponseData<int>.Ok(i * 2)).Data);
            Assert.Equal("bad", ResponseData<int>.Error("bad").Pipe(i => ResponseData<int>.Ok(i)).Message);
            // 2 > 5 is false, so the predicate form fails with its built-in message.
            Assert.Equal("异常错误", ok.Pipe(i => i > 5, i => "x").Message);
            // The predicate holds but the selector returns null, so the result carries the
            // supplied message "null".
            Assert.Equal("null", ok.Pipe<string>(i => true, i => null, "null").Message);
            // The third argument builds the failure message from the value, so 2 gives "got 2".
            Assert.Equal("got 2", ok.Pipe(i => false, i => "x", i => $"got {i}").Message);
            // The value overload returns the mapped value (2 × 3 = 6) on success, and the fallback
            // -1 on failure.
            Assert.Equal(6, ok.Pipe(i => i * 3, -1));
            Assert.Equal(-1, ResponseData<int>.Error("e").IsSuccess(i => i, -1));
            // A successful result whose `Data` is null is turned into a failure carrying the given
            // message.
            Assert.Equal("empty", ResponseData<string>.Ok(null).CheckNull("empty").Message);
            var caught = false;
            ResponseData<int>.Error("e").Catch(r => !r.Success, r => caught = true);
            Assert.True(caught);
        }

        [Fact]
        public void BatchResults()
        {
            // A batch with no successful item fails with code 90001 and keeps every failure's
            // message in order.
            var all = ResponseData.BatchResult(new[] { ResponseData<int>.Error("a", 1), ResponseData<int>.Error("b", 2) });
            Assert.False(all.Success);
            Assert.Equal(90001, all.Code);
            Assert.Equal(["a", "b"], all.Data.Fails.Select(f => f.Message));
            // One success is enough for the batch to succeed. Successful values and failed results
            // are split into `Data.Success` and `Data.Fails`.
            var mixed = ResponseData.BatchResult(new[] { ResponseData<int>.Ok(1), ResponseData<int>.Error("b", 2) });
            Assert.True(mixed.Success);
            Assert.Equal([1], mixed.Data.Success);
            Assert.Equal([2], mixed.Data.Fails.Select(f => f.Code));
        }
    }

    /// <summary>
    /// Covers the Task-based continuation helpers, unwrapping results into MVC results, user lookup
    /// from claims and the controller result helpers.
    /// </summary>
    public class FlowAndResultTests
    {
        [Fact]
        public async Task FlowRunsOnlyOnSuccess()
        {
            var ran = 0;
            // The success runs its callback (+1), the error skips `ThenAsync` (0), and
            // `CatchAsync` on the error adds 10, giving a total of 11.
            await Task.FromResult(ResponseData.Ok()).ThenAsync(r => ran++);
            await Task.FromResult(ResponseData.Error("e")).ThenAsync(r => ran++);
            await Task.FromResult(ResponseData.Error("e")).CatchAsync(r => ran += 10);
            Assert.Equal(11, ran);
            // When the source failed, the mapped result keeps the source's code 7 and message "e"
            // instead of running the mapper.
            var mapped = await Task.FromResult(ResponseData<int>.Error("e", 7)).ThenAsync(r => ResponseData<string>.Ok("x"));
            Assert.Equal(7, mapped.Code);
            Assert.Equal("e", mapped.Message);
            Assert.Equal("2", await Task.FromResult(ResponseData<int>.Ok(2)).ThenAsync(r => r.Data.ToString()));
            // The value-returning `ThenAsync` yields the default, here null, when the source
            // failed.
            Assert.Null(await Task.FromResult(ResponseData<int>.Error("e")).ThenAsync(r => r.Data.ToString()));
            Assert.Equal(4, (await Task.FromResult(ResponseData<int>.Ok(2)).IsSuccessAsync(i => i * 2)).Data);
            Assert.False(await Task.FromResult(ResponseData<int>.Error("e")).IsSuccessAsync());
            // An empty result is replaced by the supplied one.
            Assert.Equal("9", (await Task.FromResult(new ResponseData<string>()).IsEmptyAsync(ResponseData<string>.Ok("9"))).Data);
            // Even an empty list is wrapped as a successful result.
            Assert.True((await Task.FromResult(new List<int>()).GetSuccessResultAsync()).Success);
        }

        [Fact]
        public async Task HttpResultsUnwrap()
        {
            var file = new OkResult();
            // Data that is already an action result is returned as the same instance, not wrapped
            // again.
            Assert.Same(file, await Task.FromResult(ResponseData.Ok(file)).GetActionResultAsync());
            Assert.IsType<OkObjectResult>(await Task.FromResult(ResponseData.Ok(1)).GetActionResultAsync());
            string error = null;
            // On failure the callback receives the failed result, which is how the test captures
            // "bad".
            await Task.FromResult(ResponseData.Error("bad")).GetActionResultAsync(r => error = r.Message);
            Assert.Equal("bad", error);

            // A one-item batch is unwrapped: a single success comes back as that item's typed
            // result with its data.
            var single = (OkObjectResult)await Task.FromResult(ResponseData.BatchResult(new[] { ResponseData<int>.Ok(5) })).FixBatchResultAsync();
            Assert.Equal(5, ((ResponseData<int>)single.Value).Data);
            var oneFail = (OkObjectResult)await Task.FromResult(ResponseData.BatchResult(new[] { ResponseData<int>.Error("no", 3) })).FixBatchResultAsync();
            // A single failure is unwrapped to an untyped result keeping the item's message "no"
            // and code 3.
            Assert.Equal(("no", 3), (((ResponseData)oneFail.Value).Message, ((ResponseData)oneFail.Value).Code));
        }

        [Fact]
        public void UsersFromContext()
        {
            var context = new DefaultHttpContext();
            // With no authenticated user, both lookups return -1.
            Assert.Equal(-1, context.GetUserId());
            Assert.Equal(-1, context.GetCurrentUserId());
            // The user id is parsed from the Name claim, so "42" becomes 42.
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "42")], "test"));
            Assert.Equal(42, context.GetUserId());
            Assert.Equal(42, context.User.GetCurrentUserId());
            Assert.False(context.IsSystemUser());
            // A missing claim falls back to the given default of 7.
            Assert.Equal(7, context.User.GetIntValue("missing", 7));
            // Putting `CommonConsts.SystemUserId` in the Name claim is what makes `IsSystemUser`
            // return true. The Sid claim is read back by `GetSid`.
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, CommonConsts.SystemUserId), new Claim(ClaimTypes.Sid, "s1")], "test"));
            Assert.True(context.IsSystemUser());
            Assert.Equal("s1", context.User.GetSid());
        }

        [Fact]
        public void ControllerResults()
        {
            var controller = new TestController();
            // A recognised error code becomes the HTTP status, here 400.
            Assert.Equal(400, ((ObjectResult)controller.Error("m", 400)).StatusCode);
            // An unrecognised code such as 418 is sent as 500, with the original code written into
            // the body text.
            var unknown = (ObjectResult)controller.Error("m", 418);
            Assert.Equal(500, unknown.StatusCode);
            Assert.Contains("错误的code=418", JsonSerializer.Serialize(unknown.Value, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            // Without a code, an error is still returned as 200 OK with the error in the body.
            Assert.IsType<OkObjectResult>(controller.Error("m"));
            // `Success` with null data is treated as a server error (500).
            Assert.Equal(500, ((ObjectResult)controller.Success<string>(null)).StatusCode);
            Assert.IsType<OkObjectResult>(controller.Success("x"));
            // A failed result's code 403 becomes the HTTP status.
            Assert.Equal(403, ((ObjectResult)controller.GetActionResult(ResponseData<int>.Error("no", 403))).StatusCode);
            Assert.IsType<OkObjectResult>(controller.GetActionResult(ResponseData<int>.Ok(1)));
        }
    }

    /// <summary>
    /// Covers paging arithmetic on search requests and responses, and the signature check on task
    /// requests.
    /// </summary>
    public class RequestModelTests
    {
        [Fact]
        public void SearchPaging()
        {
            var request = new SearchRequest { Page = 3, PageSize = 20, Key = " k " };
            // Skip is (page - 1) × size = (3 - 1) × 20 = 40.
            Assert.Equal(40, request.Skip());
            Assert.Equal(20, request.GetLimit());
            // Page 0 does not produce a negative offset.
            Assert.Equal(0, new SearchRequest { Page = 0, PageSize = 0 }.Skip());
            // A missing page size defaults to 10, while 0 is raised to the minimum of 1.
            Assert.Equal(10, new SearchRequest { PageSize = null }.GetLimit());
            Assert.Equal(1, new SearchRequest { PageSize = 0 }.GetLimit());
            request.FixParameter();
            // `FixParameter` trims the surrounding spaces from `Key`.
            Assert.Equal("k", request.Key);

            var response = new SearchResponse<SearchRequest, int>(request, 41, [1]);
            // 41 items at 20 per page need ceil(41 / 20) = 3 pages.
            Assert.Equal(3, response.PageCount);
            Assert.Equal(3, response.Page);
            Assert.NotNull(response.RequestId);
            Assert.Empty(SearchResponse<SearchRequest, int>.Empty(request).Items);
            // An exact multiple gives no extra page: 20 / 20 = 1.
            Assert.Equal(1, new SearchResponse<SearchRequest>(request, 20, []).PageCount);
            Assert.Equal(2, new SearchResponse("k", 1, 5, 6, [], "id").PageCount);
            // A negative page size is handled like size 1, so 3 items give 3 pages.
            Assert.Equal(3, new SearchResponse<SearchRequest>(new SearchRequest { PageSize = -5 }, 3, []).PageCount);
        }

        /// <summary>
        /// Wraps the body text as UTF-8 in a fresh request, so each call gets its own readable
        /// stream.
        /// </summary>
        static HttpRequest Request(string body)
        {
            var context = new DefaultHttpContext();
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            return context.Request;
        }

        /// <summary>
        /// Builds a request signed the way `TaskRequest` checks it: the MD5 of task key, time,
        /// secret, body, secret and noise joined by colons. The time defaults to the current Unix
        /// time in seconds.
        /// </summary>
        static TaskRequest Signed(string body, string secret, long? time = null)
        {
            var stamp = time ?? DatetimeHelper.GetUnixTimestampSeconds();
            return new() { TaskKey = "job", Time = stamp, Noise = "n1", Sign = $"job:{stamp}:{secret}:{body}:{secret}:n1".MD5Encrypt() };
        }

        [Fact]
        public async Task TaskRequestChecksTheSignature()
        {
            const string body = "{\"Name\":\"x\"}";
            // A valid signature yields 200, with the raw body returned as the data.
            var (code, result) = await Signed(body, "s").IsValidAsync(Request(body), "s");
            Assert.Equal(200, code);
            Assert.Equal(body, result.Data);

            (code, result) = await Signed(body, "s").IsValidAsync(Request(body), "other");
            // Verifying with a different secret breaks the hash match and yields 401.
            Assert.Equal(401, code);
            Assert.False(result.Success);

            // 签名正确但时间戳已过去一小时：重放的请求
            (code, result) = await Signed(body, "s", DatetimeHelper.GetUnixTimestampSeconds() - 3600).IsValidAsync(Request(body), "s");
            // The hash still matches here, so the 401 comes from the time check alone.
            Assert.Equal(401, code);
            Assert.False(result.Success);

            (code, _) = await Signed(body, "s").IsValidAsync(Request(""), "s");
            // An empty body is rejected with 400 before any signature comparison.
            Assert.Equal(400, code);
            (code, _) = await new TaskRequest { TaskKey = "job", Time = 1 }.IsValidAsync(Request(body), "s");
            // A request without `Sign` and `Noise` is malformed (400) rather than unauthorised.
            Assert.Equal(400, code);

            // `IsValidAndParse` runs the same check and then deserialises the body into the
            // requested type.
            var (parsedCode, parsed) = await Signed(body, "s").IsValidAndParse<Dictionary<string, string>>(Request(body), "s");
            Assert.Equal(200, parsedCode);
            Assert.Equal("x", parsed.Data["Name"]);
            (parsedCode, parsed) = await Signed("[]", "s").IsValidAndParse<Dictionary<string, string>>(Request("[]"), "s");
            // A JSON array cannot become a dictionary, so parsing fails with 400 even though the
            // signature is valid.
            Assert.Equal(400, parsedCode);
        }
    }
}
