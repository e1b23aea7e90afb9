/*
 * Produces lowercase hex MD5 digests of strings, byte sequences, streams and files. Strings are
 * UTF-8 encoded first. The string overload can hash its own hex output again, and the 16-character
 * form is cut from the middle of the full digest.
 */
using System.Security.Cryptography;
using System.Text;

namespace net.syreRa.Helper;

/// <summary>
/// MD5工具类
/// </summary>
public static class Md5Helper
{

	/// <summary>  
	/// 16位hash加密  
	/// </summary>  
	/// <param name="text"></param>  
	/// <returns></returns>  
	public static string MD5Encrypt16(this string text) => Md5Encrypt16(text, Encoding.UTF8);


	/// <summary>
	/// 指定次数的32位加密
	/// </summary>
	/// <param name="text"></param>
	/// <param name="times">指定次数</param>
	/// <returns></returns>
	public static string MD5Encrypt(this string text, int times = 1)
	{
		// Counts below 1 become 1. With times = 2, the result is the MD5 of the 32-character hex
		// text of the first hash.
		times = Math.Max(times, 1);
		for (int i = 1; i <= times; i++)
		{
			text = MD5Encrypt(Encoding.UTF8.GetBytes(text));
		}
		return text;
	}


	/// <summary>
	/// 32位加密
	/// </summary>
	/// <param name="buffer"></param>
	/// <returns></returns>
	public static string MD5Encrypt(this IEnumerable<byte> buffer) => buffer.ToArray().MD5Encrypt();
	public static string FileMD5Encrypt(this string filePath)
	{
		// The file is opened read-only and disposed once hashing ends.
		using var stream = File.OpenRead(filePath);
		return MD5Encrypt(stream);
	}
	public static string MD5EncryptFile(string input)
	{
		using var stream = File.OpenRead(input);
		return MD5Encrypt(stream);
	}
	public static string MD5Encrypt(this byte[] input)=> Convert.ToHexString(MD5.HashData(input)).ToLower();
	public static string MD5Encrypt(this Stream stream)
	{
		using var md5 = System.Security.Cryptography.MD5.Create();
		// 计算哈希值（返回 byte 数组）
		byte[] hashBytes = md5.ComputeHash(stream);

		// 转为小写十六进制字符串
		return Convert.ToHexString(hashBytes).ToLower();
	}
	/// <summary>
	/// Takes 8 of the 16 hash bytes starting at offset 4, which is hex characters 8 to 23 of the
	/// 32-character digest.
	/// </summary>
	static string Md5Encrypt16(string input, Encoding encode) => Convert.ToHexString(MD5.HashData(encode.GetBytes(input)), 4, 8).ToLower();
}
