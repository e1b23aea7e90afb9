/*
 * Wraps System.Text.Json with two shared option sets, a compact one and an indented copy, that
 * every serialize and deserialize method reads. SetupDefaultOptions should run before the other
 * calls: it builds both sets from web defaults with relaxed escaping plus the caller's changes.
 * The string deserializers all go through the out-parameter overload and count blank input, parse
 * errors and a null result as failure. The awaiting variants apply the same test to a task's
 * string, and ToJson handles JsonDocument and JsonNode before falling back to the serializer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

#nullable enable

namespace net.syreRa.Helper;

public static class JsonHelper
{
	static JsonSerializerOptions _indentedOptions = new(JsonSerializerOptions.Default)
	{
		WriteIndented = true
	};

	/// <summary>
	/// Holds null until SetupDefaultOptions runs.
	/// </summary>
	private static JsonSerializerOptions _options;
	/// <summary>
	/// 配置默认行为
	/// </summary>
	/// <param name="config"></param>
	public static void SetupDefaultOptions(Action<JsonSerializerOptions>? config = null)
	{
		var opt = new JsonSerializerOptions(JsonSerializerOptions.Web)
		{
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		};
		// The callback edits the options before they are stored, so its changes reach both the
		// compact and the indented set.
		config?.Invoke(opt);
		_options = opt;
		// Built after the callback, so a naming policy set there also applies to indented output.
		_indentedOptions = new JsonSerializerOptions(_options)
		{
			WriteIndented = true
		};
	}


	/// <summary>
	/// 尝试反序列化
	/// </summary>
	/// <param name="content"></param>
	/// <returns></returns>
	public static T? TryDeserialize<T>(this string content)
	{
		TryDeserialize<T>(content, out var value);
		return value;
	}
	/// <summary>
	/// 尝试反序列化
	/// </summary>
	/// <param name="content"></param>
	/// <returns></returns>
	public static T TryDeserialize<T>(this string content, T dv)
	{
		if (!TryDeserialize<T>(content, out var value))
		{
			return dv;
		}
		// A failed parse and a JSON null both fall back to dv.
		return value ?? dv;
	}
	/// <inheritdoc cref="TryDeserialize{T}(string)"/>
	public static bool TryDeserialize<T>(this string content, [NotNullWhen(true)] out T? value)
	{
		value = default;
		// Blank input fails here without calling the serializer, which throws on an empty string.
		if (string.IsNullOrWhiteSpace(content))
		{
			return false;
		}

		try
		{
			value = JsonSerializer.Deserialize<T>(content, _options);
		}
		catch (Exception ex)
		{
			// The exception and the raw input go to standard error; the awaiting overload logs
			// nothing.
			Console.Error.WriteLine(ex);
			Console.Error.WriteLine(content);
			return false;
		}

		// A literal null parses without error but is still reported as failure.
		return value != null;
	}
	/// <inheritdoc cref="TryDeserialize{T}(string)"/>
	public static async Task<T?> TryDeserializeAsync<T>(this Task<string> content, T dv)
	{
		var (result, value) = await content.TryDeserializeAsync<T>();
		if (result && value != null)
		{
			return value;
		}
		return dv;
	}
	/// <inheritdoc cref="TryDeserialize{T}(string)"/>
	public static async Task<(bool, T?)> TryDeserializeAsync<T>(this Task<string> content)
	{
		T? value = default;
		var data = await content.ConfigureAwait(false);
		if (string.IsNullOrWhiteSpace(data))
		{
			return (false, value);
		}

		try
		{
			value = JsonSerializer.Deserialize<T>(data, _options);
			return (value != null, value)!;
		}
		catch
		{
			// Any exception is swallowed and reported only as a false result.
			return (false, value);
		}
	}


	/// <summary>
	/// 序列化
	/// </summary>
	/// <param name="data"></param>
	/// <param name="indented"></param>
	/// <returns></returns>
	public static string SerializeObject(this object data, bool indented = false) => JsonSerializer.Serialize(data, indented ? _indentedOptions : _options);
	/// <summary>
	/// 序列化
	/// </summary>
	/// <param name="data"></param>
	/// <param name="indented"></param>
	/// <returns></returns>
	public static string ToJson(this object data, bool indented = false)
	{
		switch (data)
		{
			// Returns the root element's raw text unchanged, so indented and the options have no
			// effect.
			case JsonDocument doc: return doc.RootElement.GetRawText();
			case JsonNode node: return node.ToJsonString(indented ? _indentedOptions : _options);
			default: return JsonSerializer.Serialize(data, indented ? _indentedOptions : _options);
		}
	}
	/// <summary>
	/// 序列化
	/// </summary>
	/// <param name="data"></param>
	/// <param name="indented"></param>
	/// <returns></returns>
	public static async Task<string> ToJsonAsync<Tin>(this Task<Tin> data, bool indented = false) => JsonSerializer.Serialize(await data, indented ? _indentedOptions : _options);
}
