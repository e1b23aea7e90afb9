/*
 * Sends an HTTP GET and returns the response body as a stream, together with the Content-Type and
 * a file name taken from Content-Disposition. Only the headers are awaited before the stream is
 * handed back, so the body is read as the caller consumes it. A status other than 2xx throws
 * HttpRequestException.
 */
using System.Text.RegularExpressions;

namespace net.syreRa.Network;

public class Downloader(HttpClient client)
{
    private readonly HttpClient _client = client;
    /// <summary>
    /// The capture takes everything after filename=: for attachment; filename="a.txt" it yields
    /// "a.txt" with the quotes.
    /// </summary>
    readonly Regex FILENAME_REG = new("filename=(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public async Task<FileData> DownloadStreamAsync(string urlToDownload, CancellationToken? cancellationToken = null)
    {
        string? tmpFileName = null;
        string? contentType = null;
        var realDownload = await _client.GetAsync(urlToDownload, HttpCompletionOption.ResponseHeadersRead);
        realDownload.EnsureSuccessStatusCode();
        var httpHeaders = realDownload.Content.Headers;

        if (httpHeaders.TryGetValues("Content-Type", out var contentTypes))
        {
            contentType = contentTypes.FirstOrDefault();
        }
        if (httpHeaders.TryGetValues("Content-Disposition", out var dispositions))
        {
            var disposition = dispositions.Where(v => v.Contains("filename=", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(disposition) && FILENAME_REG.IsMatch(disposition))
            {
                tmpFileName = FILENAME_REG.Match(disposition).Groups[1].Value;
            }
        }

        // The token applies only to opening the body stream, not to the GetAsync call above.
        var stream = cancellationToken != null ? await realDownload.Content.ReadAsStreamAsync((CancellationToken)cancellationToken) : await realDownload.Content.ReadAsStreamAsync();

        return new FileData
        {
            Data = stream,
            FileName = tmpFileName,
            ContentType = contentType
        };
    }

    // 定义结构体
    public struct FileData
    {
        public Stream Data { get; set; }
        public string? FileName { get; set; }
        public string? ContentType { get; set; }
    }
}
