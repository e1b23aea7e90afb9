using Microsoft.Extensions.Logging;

#nullable enable

namespace net.syreRa.Helper;

/// <summary>
/// <see cref="ILogger"/> 简化日志操作
/// </summary>
public static class LoggerHelper
{
	/// <summary>
	/// 输出错误
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="message"></param>
	public static void Error(this ILogger logger, string correlationId, string message)
	{
		Error(logger, correlationId, message, null, null);
	}
	/// <summary>
	/// 输出错误
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="data">输出数据</param>
	public static void Error(this ILogger logger, string correlationId, string message, object? data, System.Exception? exception = null)
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Error, new EventId(0, correlationId), data, exception, (d, e) => message);
		}
	}
	/// <summary>
	/// 输出错误
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="message"></param>
	/// <param name="data">输出数据</param>
	public static void Error<T>(this ILogger logger, string correlationId, string message, T? data, System.Exception? exception = null) where T : class
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Error, new EventId(0, correlationId), data, exception, (d, e) => message);
		}
	}

	/// <summary>
	/// 输出错误
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="data">输出数据</param>
	public static void Error(this ILogger logger, string correlationId, object? data = null, System.Exception? exception = null)
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Error, new EventId(0, correlationId), data, exception, (d, e) => e?.Message ?? string.Empty);
		}
	}
	/// <summary>
	/// 输出错误
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="data">输出数据</param>
	public static void Error<T>(this ILogger logger, string correlationId, T? data = null, System.Exception? exception = null) where T : class
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Error, new EventId(0, correlationId), data, exception, (d, e) => e?.Message ?? string.Empty);
		}
	}
	/// <summary>
	/// 输出信息
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="message"></param>
	/// <param name="data">输出数据</param>
	public static void Info(this ILogger logger, string correlationId, string message, object? data = null)
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Information, new EventId(0, correlationId), data, null, (d, e) => message);
		}

	}
	/// <summary>
	/// 输出信息
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="message"></param>
	/// <param name="data">输出数据</param>
	public static void Info<T>(this ILogger logger, string correlationId, string message, T? data = default)
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Information, new EventId(0, correlationId), data, null, (d, e) => message);
		}
	}

	/// <summary>
	/// 输出调试
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="message"></param>
	/// <param name="data">输出数据</param>
	public static void Debug(this ILogger logger, string correlationId, string message, object? data = null)
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Debug, new EventId(0, correlationId), data, null, (d, e) => message);
		}
	}

	/// <summary>
	/// 输出警告
	/// </summary>
	/// <param name="logger"></param>
	/// <param name="message"></param>
	/// <param name="data">输出数据</param>
	public static void Warning(this ILogger logger, string correlationId, string message, object? data = null)
	{
		if (logger != null)
		{
			logger.Log(LogLevel.Warning, new EventId(0, correlationId), data, null, (d, e) => message);
		}
	}
}
