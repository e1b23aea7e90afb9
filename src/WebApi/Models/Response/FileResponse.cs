/*
 * Produces file download results for controller actions. The static Create overloads return the
 * framework's stream or byte results with a download name and range requests enabled, and do not
 * use the FileResponse type itself. A FileResponse instance instead streams a file on disk into
 * the response as an attachment, then deletes that file in the background. It is therefore meant
 * for temporary files whose ownership passes to the response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using net.syreRa.Helper;
using System.Text;
using System.Web;

namespace net.syreRa.WebApi.Models.Response
{
    public class FileResponse : IActionResult
    {
        readonly private string file;
        public string FileName { get; }
        public string ContentType { get; }
        public FileResponse(string file, string contentType, string fileName)
        {
            this.file = file;
            ContentType = contentType;
            FileName = fileName;
        }
        public static IActionResult Create(string file, string contentType, string fileName)
        {
            // FileStreamResult disposes the stream after writing, so the file handle does not
            // outlive the response.
            return new FileStreamResult(System.IO.File.OpenRead(file), contentType)
            {
                FileDownloadName = fileName,
                EnableRangeProcessing = true
            };
        }
        public static IActionResult Create(byte[] buffer, string contentType, string fileName)
        {
            return new FileContentResult(buffer, contentType)
            {
                FileDownloadName = fileName,
                EnableRangeProcessing = true
            };
        }
        public static IActionResult Create(Stream stream, string contentType, string fileName)
        {
            return new FileStreamResult(stream, contentType)
            {
                FileDownloadName = fileName,
                EnableRangeProcessing = true
            };
        }
        public async Task ExecuteResultAsync(ActionContext context)
        {
            context.HttpContext.Response.StatusCode = 200;
            context.HttpContext.Response.ContentType = ContentType;
            // The name is percent-encoded in both the quoted filename and the filename* form; for
            // example, a space becomes %20.
            context.HttpContext.Response.Headers.Append("Content-Disposition", "attachment; filename=\"" + Uri.EscapeDataString(FileName) + "\"; filename*=UTF-8''" + Uri.EscapeDataString(FileName));
            // The using block closes the read handle before deletion starts, since an open handle
            // can block deleting the file.
            using (var input = System.IO.File.OpenRead(file))
            {
                await input.CopyToAsync(context.HttpContext.Response.Body);
            }
            // Deletion is not awaited, so the response completes without waiting for cleanup.
            TaskRun(async (tmpFile) =>
            {
                // Deletion is tried before each wait: one attempt plus up to 100 retries 100 ms
                // apart. After that, the file stays on disk.
                for (var retries = 100; IOHelper.DeleteFile(tmpFile) is false && retries > 0; retries--)// 最多重试约 10 秒
                {
                    await Task.Delay(100);
                }
            }, file);
        }
        static void TaskRun(Func<string, Task> action, string tmpFile)
        {
            // The returned task is discarded, so exceptions from the action are never observed by
            // the caller.
            Task.Run(async () =>
            {
                await action(tmpFile);
            });
        }
    }
}
