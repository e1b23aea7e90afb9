/*
 * Extension helpers that check strings and ints against an enum type, read a value's name, and
 * convert to the enum, returning the caller's default when parsing fails.
 */
using System;

namespace net.syreRa.Helper
{
    public static class EnumHelper
    {
        public static bool IsEnum<EnumType>(this string enumValue) where EnumType : struct
            => !string.IsNullOrWhiteSpace(enumValue) && Enum.IsDefined(typeof(EnumType), enumValue);

        public static bool IsEnum<EnumType>(this int enumValue) where EnumType : struct
            => Enum.IsDefined(typeof(EnumType), enumValue);

        public static string GetName<EnumType>(this EnumType enumValue) where EnumType : struct, Enum
            => Enum.GetName(enumValue) ?? $"{enumValue}";

        /// <summary>
        /// Parsing ignores case and, as with Enum.TryParse, accepts numeric text, so "5" parses
        /// even with no member of value 5; IsEnum is stricter because Enum.IsDefined needs a
        /// declared name (case-sensitive) or value.
        /// </summary>
        public static EnumType GetEnum<EnumType>(this string enumValue, EnumType dv) where EnumType : struct
            => Enum.TryParse<EnumType>(enumValue, true, out var value) ? value : dv;

        public static EnumType GetEnum<EnumType>(this int enumValue, EnumType dv) where EnumType : struct
            => Enum.TryParse<EnumType>($"{enumValue}", out var value) ? value : dv;

        public static EnumType GetEnum<EnumType>(this int? enumValue, EnumType dv) where EnumType : struct
            => enumValue == null ? dv : (Enum.TryParse<EnumType>($"{enumValue}", out var value) ? value : dv);
    }
}
