namespace net.syreRa.Helper;

public static class LogicHelper
{
	/// <summary>
	/// 执行全部方法直到返回 <c>false</c>,不返回 <c>false</c> 返回 <c>true</c>
	/// </summary>
	/// <param name="funcs"></param>
	/// <returns></returns>
	public static bool All(this IEnumerable<Func<bool>> funcs)
	{
		foreach (var item in funcs)
		{
			if (!item())
			{
				return false;
			}
		}

		return true;
	}
	/// <inheritdoc cref="All(IEnumerable{Func{bool}})"/>
	public static bool All(params Func<bool>[] funcs)
	{
		foreach (var item in funcs)
		{
			if (!item())
			{
				return false;
			}
		}

		return true;
	}
	/// <inheritdoc cref="All(IEnumerable{Func{bool}})"/>
	public static bool All<T>(T value, params Func<T,bool>[] funcs)
	{
		foreach (var item in funcs)
		{
			if (!item(value))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// 执行全部方法直到返回 <c>true</c>,不返回 <c>true</c> 返回 <c>false</c>
	/// </summary>
	/// <param name="funcs"></param>
	/// <returns></returns>
	public static bool Any(params Func<bool>[] funcs)
	{
		foreach (var item in funcs)
		{
			if (item())
			{
				return true;
			}
		}
		return false;
	}
	/// <inheritdoc cref="Any(Func{bool}[])"/>
	public static bool Any<T>(T value, params Func<T,bool>[] funcs)
	{
		foreach (var item in funcs)
		{
			if (item(value))
			{
				return true;
			}
		}
		return false;
	}
}
