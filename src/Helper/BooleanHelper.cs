/*
 * Converts an arbitrary value to a bool through a fixed order of type tests, treating null as
 * false, numbers as true when non-zero, and any other non-string, non-bool value as true.
 */
namespace net.syreRa.Helper
{
    /// <summary>
    /// 布尔值助手类，提供将任意对象转换为布尔值的方法
    /// </summary>
    public static class BooleanHelper{

        /// <summary>
        /// 将任意对象转换为布尔值，null 返回 false，字符串按 bool.TryParse 解析，布尔值原样返回，数值类型非零返回 true
        /// </summary>
        public static bool GetBoolean(this object? obj)
        {
            if (obj is null)
                return false;

            if (obj is string str)
            {
                // Parsing ignores case, so "TRUE" gives true, while "1", "yes" or any unparseable
                // string give false.
                return bool.TryParse(str, out var b) && b;
            }

            if (obj is bool flag)
                return flag;

            if (obj is short or ushort or byte or sbyte)
                return Convert.ToInt32(obj) != 0;

            if (obj is uint u32)
                return u32 != 0;

            if (obj is int i32)
                return i32 != 0;

            if (obj is ulong u64)
                return u64 != 0;

            if (obj is long i64)
                return i64 != 0;

            if (obj is float f32)
                return f32 != 0f;

            if (obj is double f64)
                return f64 != 0d;

            if (obj is decimal dec)
                return dec != 0m;

            // Any other type, such as a DateTime or a char, reaches here and counts as true.
            return true;
        }


    }
}
