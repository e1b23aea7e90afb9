/*
 * Stream, byte and file-system helpers built on System.IO. Both ReadStringAutoDecoding overloads
 * pick an encoding from a byte-order mark and otherwise ask the Ude charset detector through
 * TestEncoding, falling back to UTF-8. Other members read whole files into arrays or rewound
 * memory streams, check existence, type and size, and list folders, turning access denials into
 * empty results. Deletion either reports failure as false or retries for about a second before
 * letting the exception escape. Every member is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ude;
using System.IO;
using net.syreRa.Models;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;

namespace net.syreRa.Helper
{
    public static class IOHelper
    {

        public static T Reset<T>(this T stream) where T : Stream
        {
            // Moves to offset 0 and returns the same instance so calls can chain, as ReadFileAsync
            // does; the stream must support seeking.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        public static FileSize ToFileSize(this double size) => new(size);

        /// <summary>
        /// 根据字符编码自动转换为字符串进行读取
        /// <para>自动检测快速读取，只检查前3个字节是否含有BOM头来确定编码格式</para>
        /// </summary>
        /// <param name="stream">读取的数据流</param>
        /// <returns>数据内容</returns>
        public static string ReadStringAutoDecoding(this Stream stream)
        {
            // Only up to three header bytes are consumed before a branch is chosen, and each
            // branch then copies the rest from the current position, so the stream should sit at
            // the start of the text, for example via Reset.
            string txt;
            byte[] head = new byte[3];// 前3个字节
            // If the three bytes are EF BF BD they are dropped and detection restarts on what
            // follows, repeating while that sequence stays in front; EF BF BD EF BB BF 41 ends in
            // the UTF-8 branch and yields "A".
            int byteRead = stream.Read(head, 0, 3);
            // 核实编码，这里只读取前3个字节，如果是乱码前3个字节是0xEFBFBD将尝试去除后再取第一次编码的结果
            if (byteRead == 3 && head[0] == 0xEF && head[1] == 0xBF && head[2] == 0xBD)
                return ReadStringAutoDecoding(stream);
            else if (byteRead == 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)// BOM头 EF BB BF UTF-8
            {
                // The UTF-8 mark has already been consumed, so only the text after it is decoded
                // and the result has no leading U+FEFF.
                using var mstream = new MemoryStream();
                stream.CopyTo(mstream);
                var txt_buffer = mstream.ToArray();
                txt = Encoding.UTF8.GetString(txt_buffer);
            }
            else if (byteRead >= 2 && (head[0] == 0xFF && head[1] == 0xFE))// BOM头 FF FE UCS-2（Little Endian）
            {
                using var mstream = new MemoryStream();
                // UTF-16 marks are two bytes, so the third byte read belongs to the text and goes
                // back in front of the rest; FF FE 41 00 42 00 becomes 41 00 42 00 and decodes to
                // "AB".
                mstream.WriteByte(head[2]);// 写入前3字节的第3个字节
                stream.CopyTo(mstream);
                var txt_buffer = mstream.ToArray();
                txt = Encoding.Unicode.GetString(txt_buffer);
            }
            else if (byteRead >= 2 && (head[0] == 0xFE && head[1] == 0xFF))// BOM头 FE FF UTF-16（big）
            {
                using var mstream = new MemoryStream();
                mstream.WriteByte(head[2]);// 写入前3字节的第3个字节
                stream.CopyTo(mstream);
                var txt_buffer = mstream.ToArray();
                txt = Encoding.BigEndianUnicode.GetString(txt_buffer);
            }
            else
            {
                // 没有头信息，那就使用缺省编码
                using var mstream = new MemoryStream();
                // Writes back exactly the bytes read, which may be fewer than three for a short
                // stream, so nothing is lost when no mark matches.
                mstream.Write(head.AsSpan(0, byteRead));
                stream.CopyTo(mstream);
                var txt_buffer = mstream.ToArray();
                // Ude inspects the whole buffer; UTF-8 is used only when it reports no charset.
                txt = txt_buffer.TestEncoding(Encoding.UTF8).GetString(txt_buffer);
            }
            return txt;
        }

        /// <summary>
        /// 根据字符编码自动转换为字符串进行读取
        /// <para>自动检测快速读取，只检查前3个字节是否含有BOM头来确定编码格式</para>
        /// </summary>
        /// <param name="buffer">读取的数据</param>
        /// <returns>数据内容</returns>
        public static string ReadStringAutoDecoding(this IEnumerable<byte> buffer)
        {
            // The count guards the index checks below, since head holds fewer than three entries
            // for short input; an empty sequence goes straight to detection.
            var buffer_count = buffer.Count();
            byte[] head = buffer.Take(3).ToArray();// 前3个字节

            // Unlike the stream overload, each branch skips the mark itself before decoding; the
            // EF BF BD prefix is skipped and detection repeated on the remainder.
            if (buffer_count >= 3 && head[0] == 0xEF && head[1] == 0xBF && head[2] == 0xBD)
                return ReadStringAutoDecoding(buffer.Skip(3));
            else if (buffer_count >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)// BOM头 EF BB BF UTF-8
                return Encoding.UTF8.GetString(buffer.Skip(3).ToArray());
            else if (buffer_count >= 2 && (head[0] == 0xFF && head[1] == 0xFE))// BOM头 FF FE UCS-2（Little Endian）
                return Encoding.Unicode.GetString(buffer.Skip(2).ToArray());
            else if (buffer_count >= 2 && (head[0] == 0xFE && head[1] == 0xFF))// BOM头 FE FF UTF-16（big）
                return Encoding.BigEndianUnicode.GetString(buffer.Skip(2).ToArray());

            // 没有头信息，那就使用缺省编码
            var buf = buffer.ToArray();
            return buf.TestEncoding(Encoding.UTF8).GetString(buf);
        }

        /// <summary>
        /// 根据数据，检测数据编码
        /// </summary>
        /// <param name="data">需要监测的数据</param>
        /// <param name="encoding">检测失败的情况下使用</param>
        public static Encoding TestEncoding(this byte[] data, Encoding encoding)
        {
            using var ms = new MemoryStream(data);
            // DataEnd tells the detector no more input follows so it settles on a result; Charset
            // stays null when nothing is recognized, and then the fallback is returned, otherwise
            // the reported name is resolved with Encoding.GetEncoding.
            var testDet = new CharsetDetector();
            testDet.Feed(ms);
            testDet.DataEnd();
            if (testDet.Charset != null)
                return Encoding.GetEncoding(testDet.Charset);
            else
                return encoding;
        }

        /// <summary>
        /// 异步读取数据，最多读取指定长度
        /// </summary>
        /// <param name="stream">数据流</param>
        /// <param name="readLength">需要读取的数据长度</param>
        /// <returns>返回结果（实际读取到的数据长度，读取到的数据）</returns>
        public static async Task<(int ReadLength, byte[]? ReadBuffer)> ReadBytesAsync(this Stream stream, int readLength)
        {
            var buffer = new byte[readLength];
            // One ReadAsync call may fill only part of the buffer; the count tells how many
            // leading bytes are valid, and the array always has readLength entries, so asking 10
            // bytes of a 4-byte stream returns (4, a 10-byte array).
            var readed = await stream.ReadAsync(buffer.AsMemory());
            return (readed, buffer);
        }

        /// <summary>
        /// 读取文件buffer
        /// </summary>
        /// <param name="file">文件路径</param>
        /// <returns>buffer，数据流，AsStream().ReadStringAutoDecoding()可以获取字符流内容</returns>
        public static byte[] ReadFile(string file)
        {
            // FileShare.Read lets other readers keep the file open meanwhile; the whole content
            // ends up in one array.
            using var readStream = System.IO.File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var ms = new MemoryStream();
            readStream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// 读取文件流
        /// </summary>
        /// <param name="file">文件路径</param>
        /// <returns>数据流，AsStream().ReadStringAutoDecoding()可以获取字符流内容</returns>
        public static async Task<MemoryStream> ReadFileAsync(string file)
        {
            using var readStream = System.IO.File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The memory stream is not disposed here, so the caller owns it; Reset rewinds it from
            // the end where the copy left it.
            var ms = new MemoryStream();
            await readStream.CopyToAsync(ms, 1024);
            return ms.Reset();
        }

        /// <summary>
        /// 检查文件是否存在，且文件大小大于0
        /// </summary>
        /// <param name="path">需要检查的文件路径</param>
        /// <param name="fileInfo">当是文件的情况下为非null值</param>
        /// <returns></returns>
        public static bool IsFile(string path, out FileInfo fileInfo)
        {
            fileInfo = new FileInfo(path);
            if (!fileInfo.Exists) return false;// 文件不存在
            // Every branch returning true also needs Length above 0, so an existing zero-length
            // file gives false; a directory path fails the Exists check because FileInfo.Exists is
            // false for directories. fileInfo is set even when false is returned.
            if ((fileInfo.Attributes & FileAttributes.Archive) == FileAttributes.Archive && fileInfo.Length > 0) return true;// 是文件
            if ((fileInfo.Attributes & FileAttributes.Normal) == FileAttributes.Normal && fileInfo.Length > 0) return true;// 未设置任何属性，表示默认值，代表是文件
                                                                                                                           // 这里最后检查，猜测是文件，可能是文件，可能不是文件
            return fileInfo.Length > 0;// 文件存在，且文件大小大于0
        }

        /// <summary>
        /// 搜索文件夹中所有文件，失败将返回空数组
        /// </summary>
        /// <param name="folder">文件夹</param>
        /// <param name="predicate">搜索条件，为null将返回所有文件</param>
        /// <returns></returns>
        public static IEnumerable<string> GetFiles(string folder, Func<string, bool>? predicate = null)
        {
            try
            {
                // The predicate sees each path as Directory.EnumerateFiles yields it, before
                // Path.GetFullPath makes the results absolute; only the top-level folder is
                // listed.
                var files = predicate != null ? Directory.EnumerateFiles(folder).Where(predicate) : Directory.EnumerateFiles(folder);
                return files.Select(file => Path.GetFullPath(file));
            }
            catch (UnauthorizedAccessException)
            {
                // Only UnauthorizedAccessException raised inside the try becomes an empty result;
                // other exceptions propagate.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// 搜索文件夹
        /// </summary>
        /// <param name="folder">文件夹</param>
        /// <param name="predicate">匹配条件，为null时将搜索所有文件夹</param>
        /// <returns></returns>
        public static IEnumerable<string> GetDirectories(string folder, Func<string, bool>? predicate = null)
        {
            try
            {
                // Unlike GetFiles, names are returned as enumerated, not turned into full paths.
                return predicate != null ? Directory.EnumerateDirectories(folder).Where(predicate) : Directory.EnumerateDirectories(folder);
            }
            catch (UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// 判断文件类型
        /// </summary>
        /// <param name="file"></param>
        /// <param name="fileTypes">文件扩展名，以.开始</param>
        /// <returns></returns>
        public static bool IsFileType(this string? file, params string[] fileTypes)
        {
            // Matches the end of the string case-insensitively, so "photo.JPG" matches ".jpg" and
            // "archive.tar.gz" matches ".tar.gz"; a blank name or empty type list returns false.
            return !string.IsNullOrWhiteSpace(file) && fileTypes.Any() && fileTypes.Any(ft => file.EndsWith(ft, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 判断文件类型
        /// </summary>
        /// <param name="file"></param>
        /// <param name="fileTypes">文件扩展名，以.开始</param>
        /// <returns></returns>
        public static bool IsFileType(this FileInfo file, params string[] fileTypes)
        {
            // FileInfo.Extension holds only the last dot segment, so "archive.tar.gz" matches
            // ".gz" but not ".tar.gz", unlike the string overload.
            return file != null && !string.IsNullOrWhiteSpace(file.Extension) && fileTypes.Any() && fileTypes.Any(ft => file.Extension.Equals(ft, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 检查文件或文件夹是否存在
        /// </summary>
        /// <param name="fileOrFolder"></param>
        /// <returns></returns>
        public static bool IsExists(string fileOrFolder)
        {
            return System.IO.File.Exists(fileOrFolder) || System.IO.Directory.Exists(fileOrFolder);
        }

        /// <summary>
        /// 检查文件或文件夹是否存在
        /// </summary>
        /// <param name="fileOrFolder"></param>
        /// <param name="fileSystemInfo"></param>
        /// <returns></returns>
        public static bool IsExists(string fileOrFolder, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out FileSystemInfo? fileSystemInfo)
        {
            // Files are checked before directories; fileSystemInfo is a FileInfo or DirectoryInfo
            // for what was found and null only when false is returned.
            if (System.IO.File.Exists(fileOrFolder))
            {
                fileSystemInfo = new FileInfo(fileOrFolder);
                return true;
            }
            if (System.IO.Directory.Exists(fileOrFolder))
            {
                fileSystemInfo = new DirectoryInfo(fileOrFolder);
                return true;
            }
            fileSystemInfo = null;
            return false;
        }

        /// <summary>
        /// 删除空白文件夹
        /// </summary>
        /// <param name="folder">需要搜索的目录</param>
        public static void RemoveBlankFolder(string folder)
        {
            // Files are counted before recursing but subfolders are counted again afterwards, so
            // emptied children are removed first and a chain of empty folders, the starting one
            // included, collapses bottom-up; the non-recursive Delete removes only empty folders.
            var hasFiles = Directory.GetFiles(folder).Any();
            foreach (var d in Directory.GetDirectories(folder))
            {
                RemoveBlankFolder(d);
            }
            if (!hasFiles && Directory.GetDirectories(folder).Length == 0)
                Directory.Delete(folder, false);
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>文件不存在或者删除成功，将返回true，否则返回false</returns>
        public static bool DeleteFile(string filePath)
        {
            // A missing file counts as success; any exception from Delete is reported as false
            // rather than thrown.
            if (!System.IO.File.Exists(filePath)) return true;
            try
            {
                System.IO.File.Delete(filePath);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 安全删除文件、文件夹
        /// </summary>
        /// <param name="path">文件路径</param>
        public static void SafeRemoveFolder(string path)
        {
            var fileInfo = new FileInfo(path);
            // FileInfo.Exists is false for a directory, so the Directory attribute bit is what
            // sends a folder path to the recursive delete.
            var isDirectory = (fileInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            if (!fileInfo.Exists && !isDirectory) return;// 文件不存在，直接返回
            // One counter serves both loops: each failure decrements it in the exception filter,
            // and when it hits 0 the filter is false and the exception escapes, allowing up to 99
            // waits of 10 ms. The loops re-check existence, so they also end when the path
            // disappears by other means.
            var retries = 100;// 最多重试约 1 秒，仍然失败则抛出异常
            if (isDirectory)
                while (System.IO.Directory.Exists(path))
                    try
                    {
                        Directory.Delete(path, true);
                    }
                    catch when (--retries > 0)
                    {
                        Thread.Sleep(10);
                    }

            // For a directory path File.Exists is false and this loop is skipped; for a file path
            // the directory loop never ran, so all retries remain.
            while (System.IO.File.Exists(path))
                try
                {
                    System.IO.File.Delete(path);
                }
                catch when (--retries > 0)
                {
                    Thread.Sleep(10);// 短暂等待，释放文件
                }
        }

        /// <summary>
        /// 安全删除文件、文件夹
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public static async Task SafeRemoveFolderAsync(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            var isDirectory = (fileInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            if (!fileInfo.Exists && !isDirectory) return;// 文件不存在，直接返回
            var retries = 100;// 最多重试约 1 秒，仍然失败则抛出异常
            if (isDirectory)
                while (System.IO.Directory.Exists(filePath))
                    try
                    {
                        Directory.Delete(filePath, true);
                    }
                    catch when (--retries > 0)
                    {
                        // Same algorithm as SafeRemoveFolder, but Task.Delay frees the thread
                        // between attempts instead of blocking it with Thread.Sleep.
                        await Task.Delay(10);
                    }

            while (System.IO.File.Exists(filePath))
                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch when (--retries > 0)
                {
                    await Task.Delay(10);// 短暂等待，释放文件
                }
        }
    }
}
