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
        string? ContentType = null;
        var realDownload = await _client.GetAsync(urlToDownload, HttpCompletionOption.ResponseHeadersRead);
        realDownload.EnsureSuccessStatusCode();
        var httpHeaders = realDownload.Content.Headers;

        if (httpHeaders.TryGetValues("Content-Type", out var c_type))
        {
            ContentType = c_type.FirstOrDefault();
        }
        if (httpHeaders.TryGetValues("Content-Disposition", out var m_type))
        {
            var m_item = m_type.Where(v => v.Contains("filename=", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(m_item) && FILENAME_REG.IsMatch(m_item))
            {
                var m_match = FILENAME_REG.Match(m_item);
                tmpFileName = m_match.Groups[1].Value;
            }
        }

        // The token applies only to opening the body stream, not to the GetAsync call above.
        var stream = cancellationToken != null ? await realDownload.Content.ReadAsStreamAsync((CancellationToken)cancellationToken) : await realDownload.Content.ReadAsStreamAsync();

        FileData data = new()
        {
            Data = stream,
            FileName = tmpFileName,
            ContentType = ContentType
        };

        return data;
    }

    // 定义结构体
    public struct FileData
    {
        public Stream Data { get; set; }
        public string? FileName { get; set; }
        public string? ContentType { get; set; }
    }
}
