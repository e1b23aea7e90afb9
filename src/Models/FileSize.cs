/*
 * Represents a byte count together with a short readable form and converts between the two. Format
 * picks the largest binary unit the value reaches. Parse accepts plain integers or a number
 * followed by T, G, M or K. Implicit conversions let int, long and double values stand in for a
 * FileSize. The arithmetic and comparison operators accept null operands.
 */
using System.Text.RegularExpressions;

namespace net.syreRa.Models
{
    public class FileSize
    {
        /// <summary>
        /// Group 1 is the number with an optional fraction and group 3 is the unit letter: for
        /// 1.5g, group 1 is 1.5 and group 3 is g. A B suffix, spaces or a minus sign make the match
        /// fail.
        /// </summary>
        static readonly Regex regex = new(@"^(\d+(\.\d+){0,1})([tgmk])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// 字节大小
        /// </summary>
        public long Bytes { get; set; }
        /// <summary>
        /// 友好显示
        /// </summary>
        public string Friendly { get; set; }

        /// <summary>
        /// This gives Bytes 0 with Friendly set to 0Byte, whereas Format(0) gives 0.
        /// </summary>
        public FileSize() { Friendly = "0Byte"; }

        public FileSize(long bytes)
        {
            Bytes = bytes;
            // Friendly is computed once here and does not follow later changes to Bytes.
            Friendly = ToString();
        }

        /// <summary>
        /// The cast truncates toward zero, so 1.9 becomes 1 byte and -2.7 becomes -2.
        /// </summary>
        public FileSize(double bytes) : this((long)bytes) { }

        public override string ToString()
        {
            return Format(Bytes);
        }

        /// <summary>
        /// The thresholds are 1024^4, 1024^3 and 1024^2. The K branch starts at 102, so 1536 gives
        /// 1536/1024 = 1.5K, 512 gives 0.5K and 101 stays 101. Negative values never reach a unit
        /// branch, so -2048 prints as -2048.
        /// </summary>
        public static string Format(long Bytes)
        {
            //TB
            if (Bytes >= 1099511627776D)
                return $"{net.syreRa.Helper.NumericHelper.Round(Bytes / 1099511627776.00D, 2)}T";
            ////GB
            if (Bytes >= 1073741824D)
                return $"{net.syreRa.Helper.NumericHelper.Round(Bytes / 1073741824.00D, 2)}G";
            ////MB
            if (Bytes >= 1048576D)
                return $"{net.syreRa.Helper.NumericHelper.Round(Bytes / 1048576.00D, 2)}M";
            ////KB
            if (Bytes >= 102D)
                return $"{net.syreRa.Helper.NumericHelper.Round(Bytes / 1024.00D, 2)}K";

            return $"{Bytes}";
        }

        public static FileSize Parse(string value)
        {
            // Plain integers, including signed ones such as -5, are taken as bytes.
            if (long.TryParse(value, out long l))
            {
                return new FileSize(l);
            }
            else
            {
                var match = regex.Match(value);
                if (!match.Success)
                {
                    // Anything else that is not a number with a T, G, M or K suffix throws here.
                    throw new Exception($"{value} 不可识别");
                }
                // 2.5M gives 2.5 × 1048576 = 2621440 bytes, passed through the double constructor
                // and so truncated.
                return match.Groups[3].Value.ToUpper() switch
                {
                    "T" => new FileSize(double.Parse(match.Groups[1].Value) * 1099511627776D),
                    "G" => new FileSize(double.Parse(match.Groups[1].Value) * 1073741824D),
                    "M" => new FileSize(double.Parse(match.Groups[1].Value) * 1048576D),
                    "K" => new FileSize(double.Parse(match.Groups[1].Value) * 1024D),
                    _ => new FileSize(double.Parse(match.Groups[1].Value)),
                };
            }
        }

        /// <summary>
        /// The shared instance that the operators return when both operands are null.
        /// </summary>
        public static readonly FileSize Zero = new(0);

        public static implicit operator FileSize(int d) => new(d);
        public static implicit operator FileSize(long d) => new(d);
        public static implicit operator FileSize(double d) => new(d);

        public static FileSize operator -(FileSize d1, FileSize d2)
        {
            // FileSize does not overload ==, so these null checks compare references and do not
            // call back into the operators.
            if (d1 == null && d2 == null)
            {
                return FileSize.Zero;
            }
            else if (d1 == null)
            {
                // A null left operand acts as zero, so null minus 300 bytes gives -300.
                return new FileSize(0 - d2.Bytes);
            }
            else if (d2 == null)
            {
                return new FileSize(d1.Bytes);
            }
            else
            {
                return new FileSize(d1.Bytes - d2.Bytes);
            }
        }

        public static FileSize operator -(FileSize d1, double d2)
        {
            if (d1 == null)
            {
                return new FileSize(0 - d2);
            }
            else
            {
                // The difference is a double that the constructor truncates, so 10 - 2.5 gives 7
                // bytes.
                return new FileSize(d1.Bytes - d2);
            }
        }
        public static FileSize operator +(FileSize d1, FileSize d2)
        {
            if (d1 == null && d2 == null)
            {
                return FileSize.Zero;
            }
            else if (d1 == null)
            {
                return new FileSize(d2.Bytes);
            }
            else if (d2 == null)
            {
                return new FileSize(d1.Bytes);
            }
            else
            {
                return new FileSize(d1.Bytes + d2.Bytes);
            }
        }

        public static FileSize operator +(FileSize d1, double d2)
        {
            if (d1 == null)
            {
                return new FileSize(d2);
            }
            else
            {
                // The sum is truncated as well, so 10 + 0.5 gives 10 bytes.
                return new FileSize(d1.Bytes + d2);
            }
        }

        public static bool operator >(FileSize d1, FileSize d2)
        {
            // Null ranks below any non-null value, and two nulls are neither greater nor less than
            // each other; the < operator below follows the same order.
            if (d1 == null && d2 == null)
            {
                return false;
            }
            else if (d1 == null)
            {
                return false;
            }
            else if (d2 == null)
            {
                return true;
            }
            else
            {
                return d1.Bytes > d2.Bytes;
            }
        }

        public static bool operator <(FileSize d1, FileSize d2)
        {
            if (d1 == null && d2 == null)
            {
                return false;
            }
            else if (d1 == null)
            {
                return true;
            }
            else if (d2 == null)
            {
                return false;
            }
            else
            {
                return d1.Bytes < d2.Bytes;
            }
        }
    }
}
