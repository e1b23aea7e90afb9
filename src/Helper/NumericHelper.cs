using System.Numerics;

namespace net.syreRa.Helper;

public static class NumericHelper
{
	/// <summary>
	/// 转为指定精度的字符串
	/// </summary>
	/// <param name="num"></param>
	/// <param name="radix"></param>
	/// <returns></returns>
	public static string ToString(this float num, int radix)
	{
		var s = num.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture).Split(".", StringSplitOptions.RemoveEmptyEntries);
		if (s.Length <= 1)
		{
			return s[0];
		}
		return s[0] + "." + s[1][..Math.Min(radix, s[1].Length)];
	}
	/// <summary>
	/// 转整型
	/// </summary>
	/// <param name="txt"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static uint GetUInt(this string txt, uint dv = 0)
	{
		if (!uint.TryParse(txt, out var n))
		{
			return dv;
		}
		return n;
	}
	/// <summary>
	/// 转整型
	/// </summary>
	/// <param name="txt"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static int GetInt(this string txt, int dv = 0)
	{
		if (!int.TryParse(txt, out var n))
		{
			return dv;
		}
		return n;
	}

	/// <summary>
	/// 转整型
	/// </summary>
	/// <param name="obj"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static int GetInt(this object? obj, int dv = 0)
	{
		if (obj == null)
		{
			return dv;
		}

		if (obj is string txt)
		{
			if (!int.TryParse(txt, out var n))
			{
				return dv;
			}
			return n;
		}


		if (obj is uint ui)
		{
			return (int)ui;
		}
		else if (obj is int ii)
		{
			return ii;
		}
		else if (obj is ulong ul)
		{
			return (int)ul;
		}
		else if (obj is long ll)
		{
			return (int)ll;
		}
		else if (obj is float fv)
		{
			return (int)fv;
		}
		else if (obj is double dv2)
		{
			return (int)dv2;
		}
		else if (obj is decimal m)
		{
			return (int)m;
		}



		return dv;

	}


	/// <summary>
	/// 转长整型
	/// </summary>
	/// <param name="txt"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static ulong GetULong(this string txt, ulong dv = 0)
	{
		if (!ulong.TryParse(txt, out var n))
		{
			return dv;
		}
		return n;
	}

	/// <summary>
	/// 转长整型
	/// </summary>
	/// <param name="txt"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static long GetLong(this string txt, long dv = 0)
	{
		if (!long.TryParse(txt, out var n))
		{
			return dv;
		}
		return n;
	}

	/// <summary>
	/// 转长整型
	/// </summary>
	/// <param name="obj"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static long GetLong(this object? obj, long dv = 0)
	{
		if (obj == null)
		{
			return dv;
		}

		if (obj is string txt)
		{
			if (!long.TryParse(txt, out var n))
			{
				return dv;
			}
			return n;
		}
		if (obj is uint ui)
		{
			return ui;
		}
		else if (obj is int ii)
		{
			return ii;
		}
		else if (obj is ulong ul)
		{
			return (long)ul;
		}
		else if (obj is long ll)
		{
			return ll;
		}
		else if (obj is float fv)
		{
			return (long)fv;
		}
		else if (obj is double dv2)
		{
			return (long)dv2;
		}
		else if (obj is decimal m)
		{
			return (long)m;
		}

		return dv;

	}

	/// <summary>
	/// 转浮点型
	/// </summary>
	/// <param name="txt"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static float GetFloat(this string txt, float dv = 0)
	{
		if (!float.TryParse(txt, out var n))
		{
			return dv;
		}
		return n;
	}

	/// <summary>
	/// 转双精度浮点型
	/// </summary>
	/// <param name="txt"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static double GetDouble(this string txt, double dv = 0)
	{
		if (!double.TryParse(txt, out var n))
		{
			return dv;
		}
		return n;
	}

	/// <summary>
	/// 转高精度浮点型
	/// </summary>
	/// <param name="txt"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static decimal GetDecimal(this string txt, decimal dv = 0)
	{
		if (!decimal.TryParse(txt, out var n))
		{
			return dv;
		}
		return n;
	}

	/// <summary>
	/// 转高精度浮点型
	/// </summary>
	/// <param name="obj"></param>
	/// <param name="dv"></param>
	/// <returns></returns>
	public static decimal GetDecimal(this object? obj, decimal dv = 0)
	{
		if (obj == null)
		{
			return dv;
		}

		if (obj is string txt)
		{
			if (!decimal.TryParse(txt, out var n))
			{
				return dv;
			}
			return n;
		}

		if (obj is uint ui)
		{
			return ui;
		}
		else if (obj is int ii)
		{
			return ii;
		}
		else if (obj is ulong ul)
		{
			return ul;
		}
		else if (obj is long ll)
		{
			return ll;
		}
		else if (obj is float fv)
		{
			return (decimal)fv;
		}
		else if (obj is double dv2)
		{
			return (decimal)dv2;
		}
		else if (obj is decimal m)
		{
			return m;
		}

		return dv;



	}


	/// <summary>
	/// 检查 <paramref name="num"/> 是否具有值 <paramref name="flag"/>
	/// </summary>
	/// <param name="num"></param>
	/// <param name="flag"></param>
	/// <returns></returns>
	public static bool HasFlag(this int num, int flag) => (num & flag) == flag;


	/// <summary>
	/// 是否为整数
	/// </summary>
	/// <param name="num"></param>
	/// <returns></returns>
	public static bool IsInteger(this double num) => num == Math.Truncate(num);

	/// <summary>
	/// 是否有小数
	/// </summary>
	/// <param name="num"></param>
	/// <returns></returns>
	public static bool IsNotInteger(this double num) => num != Math.Truncate(num);


	/// <summary>
	/// 转为指定精度的浮点型
	/// </summary>
	/// <param name="num"></param>
	/// <param name="radix"></param>
	/// <returns></returns>
	public static decimal Round(this decimal num, int radix = 2) => Math.Round(num, radix, MidpointRounding.AwayFromZero);
	/// <inheritdoc cref="Round(decimal, int)"/>

	public static decimal? Round(this decimal? num, int radix = 2) => num != null ? Math.Round((decimal)num, radix, MidpointRounding.AwayFromZero) : num;
	/// <inheritdoc cref="Round(decimal, int)"/>
	public static double Round(this double num, int radix = 2) => Math.Abs(num) < (double)decimal.MaxValue ? (double)((decimal)num).Round(radix) : num;
	/// <inheritdoc cref="Round(decimal, int)"/>
	public static float Round(this float num, int radix = 2) => Math.Abs(num) < (float)decimal.MaxValue ? (float)((decimal)num).Round(radix) : num;


	/// <summary>
	/// 向上取整
	/// </summary>
	/// <param name="v"></param>
	/// <returns></returns>
	public static double Ceiling(this double v) => Math.Ceiling(v);
	/// <summary>
	/// 向上取整
	/// </summary>
	/// <param name="v"></param>
	/// <returns></returns>
	public static double? Ceiling(this double? v) => v != null ? Math.Ceiling((double)v) : v;
	/// <summary>
	/// 向上取整
	/// </summary>
	/// <param name="v"></param>
	/// <returns></returns>
	public static decimal Ceiling(this decimal v) => Math.Ceiling(v);
	/// <summary>
	/// 向上取整
	/// </summary>
	/// <param name="v"></param>
	/// <returns></returns>
	public static decimal? Ceiling(this decimal? v) => v != null ? Math.Ceiling((decimal)v) : v;
}
