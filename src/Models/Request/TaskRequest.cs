/*
 * Authenticates a signed task request and hands back its raw body, optionally deserialized.
 * IsValidAsync checks the request fields, reads the whole body as UTF-8, verifies the MD5-based
 * signature through CheckSign and then checks the five-minute time window. IsValidAndParse runs
 * IsValidAsync and turns the body into T, pairing each outcome with an HTTP-style status code.
 */
using net.syreRa.Helper;
using net.syreRa.Models.json;
using System;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace net.syreRa.Models.Request
{
    /// <summary>
    /// 任务请求
    /// </summary>
    public class TaskRequest
    {
        /// <summary>
        /// 任务键
        /// </summary>
        public string TaskKey { get; set; }
        /// <summary>
        /// 签名
        /// </summary>
        public string Sign { get; set; }
        /// <summary>
        /// 时间戳（秒），与服务器当前时间相差超过 5 分钟的请求视为过期
        /// </summary>
        public long Time { get; set; }

        /// <summary>
        /// 噪音数据
        /// </summary>
        public string Noise { get; set; }
        /// <summary>
        /// 是否有效并解析为真实数据模型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="httpRequest"></param>
        /// <param name="secret"></param>
        /// <returns>
        /// <para>400：参数错误</para>
        /// <para>401：认证失败</para>
        /// <para>500：服务器异常</para>
        /// </returns>
        public async Task<(int, ResponseData<T>)> IsValidAndParse<T>(Microsoft.AspNetCore.Http.HttpRequest httpRequest, string secret)
        {
            var (code, result) = await IsValidAsync(httpRequest, secret);
            // The error is rebuilt from the message only, so its Code is -1 while the tuple keeps
            // 400, 401 or 500.
            if (!result.Success) return (code, ResponseData<T>.Error(result));
            if (JsonHelper.TryDeserialize<T>(result.Data, out T data))
            {
                return (200, ResponseData<T>.Ok(data));
            }
            // The body passed the signature check but could not be deserialized into T.
            return (400, ResponseData<T>.Error("参数错误"));
        }
        /// <summary>
        /// 是否有效
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <param name="secret"></param>
        /// <returns>
        /// <para>400：参数错误</para>
        /// <para>401：认证失败</para>
        /// <para>500：服务器异常</para>
        /// </returns>
        public async Task<(int, ResponseData<string>)> IsValidAsync(Microsoft.AspNetCore.Http.HttpRequest httpRequest, string secret)
        {
            // These checks run before the body is read, so a request missing any field is rejected
            // without reading the stream.
            if (string.IsNullOrWhiteSpace(Sign) || string.IsNullOrWhiteSpace(Noise) || Time == 0 || string.IsNullOrWhiteSpace(TaskKey)) return (400, ResponseData.Error("参数错误"));
            string strBody = string.Empty;
            try
            {
                using var ms = new MemoryStream();
                // This consumes the body stream; any later reader sees it at its end unless the
                // request has buffering enabled.
                await httpRequest.Body.CopyToAsync(ms);
                strBody = System.Text.Encoding.UTF8.GetString(ms.ToArray());

            }
            catch (Exception e)
            {
                return (500, ResponseData.Error(e.Message));
            }
            if (string.IsNullOrWhiteSpace(strBody)) return (400, ResponseData.Error("参数错误"));
            // The signature is checked before the time window, so a badly signed request gets
            // "认证失败" even when it is also stale.
            if (!CheckSign(this, strBody, secret)) return (401, ResponseData.Error("认证失败"));
            // Time is in seconds and the window works in both directions: a Time 301 seconds
            // before or after the server clock is rejected.
            if (Math.Abs(DatetimeHelper.GetUnixTimestampSeconds() - Time) > 300) return (401, ResponseData.Error("请求已过期"));
            return (200, ResponseData.Ok(strBody));

        }

        /// <summary>
        /// 检查签名是否正确
        /// </summary>
        /// <param name="capTaskData"></param>
        /// <param name="body"></param>
        /// <param name="secret"></param>
        /// <returns></returns>
        internal static bool CheckSign(TaskRequest capTaskData, string body, string secret)
        {
            // {TaskKey}:{Time}:{secret}:{body}:{secret}:{Noise}
            var rawSignParts = $"{capTaskData.TaskKey}:{capTaskData.Time}:{secret}:{body}:{secret}:{capTaskData.Noise}";
            // The secret appears twice in the hashed text, once on each side of the body; hashing
            // goes through Md5Helper with the argument 1.
            var expected = Md5Helper.MD5Encrypt(rawSignParts, 1);
            // If either side is null, the two match only when both are null.
            if (capTaskData.Sign == null || expected == null) return capTaskData.Sign == expected;
            // The UTF-8 bytes are compared in a time that does not depend on where they first
            // differ; different lengths give false, and letter case counts.
            return CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(capTaskData.Sign),
                System.Text.Encoding.UTF8.GetBytes(expected));
        }
    }
}
