/*
 * Parses a length text such as "12px", "1.5cm" or "0.5" into a number plus a unit, and converts it
 * to millimetres or centimetres. The constructor trims the text and calls Parse, which fills
 * either the integer field or the decimal field and sets Unit. The Get* accessors then read
 * whichever field is nonzero, and GetMillimeter/GetCentimeter scale that value by unit, using a
 * dpi for pixels and points. The nested ModelBinder builds the struct from a request value so it
 * can be bound directly as an action parameter, turning a format error into a model-state error.
 */
using net.syreRa.Helper;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace net.syreRa.Models
{
    /// <summary>
    /// 长度单位
    /// 主要处理从OA中获取的长度数据单位有 %,px,pt 三种
    /// 用于将%转换为实际长度 
    /// 将px/pt 转为mm
    /// 1 in =2.54cm = 25.4mm
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelBinder(BinderType = typeof(LengthUnit.ModelBinder))]
    public struct LengthUnit : ICloneable, IEqualityComparer<LengthUnit>
    {
        /// <summary>
        /// Each alias shares the numeric value of its full name, so PX and PIEXL are the same
        /// member, and ToString's switch and the conversion checks treat them alike.
        /// </summary>
        public enum UnitType
        {
            NONE = 0,
            PIEXL = 1, PX = PIEXL,
            POINT = 2, PT =POINT,
            PERCENT = 3,
            MILLIMETER = 4, MM = MILLIMETER,
            CENTIMETER = 5, CM = CENTIMETER,
            DECIMETRE = 6, DM = DECIMETRE,
            METER = 7, M = METER,
            INCH = 8, IN = INCH,
            FEET=9,FT=FEET,

        }
        /// <summary>
        /// The default instance has Unit NONE, both numbers zero and a null source text, so
        /// HasValue is false and ToString returns an empty string.
        /// </summary>
        public static readonly LengthUnit Empty = new LengthUnit();
        public LengthUnit.UnitType Unit { get; private set; }
        /// <summary>
        /// 原字符串
        /// </summary>
        string strValue;
        /// <summary>
        /// 整数数值
        /// </summary>
        long intValue;
        /// <summary>
        /// 小数数值
        /// </summary>
        decimal number;

        /// <summary>
        /// Group 1 is the signed number, group 2 its optional fractional part and group 3 the
        /// optional unit; the pattern is anchored at both ends, so "12 px" or "1e3" does not match.
        /// </summary>
        private static Regex regex { get { return new Regex(@"^(-{0,1}\d+(\.\d+){0,1})(m|dm|cm|mm|in|ft|px|pt|%){0,1}$", RegexOptions.IgnoreCase | RegexOptions.Compiled); } }

        /// <summary>
        /// 英寸与厘米的比
        /// </summary>
        private const float MMIN = 0.3937008f;
        /// <summary>
        /// Millimetres per inch, used by PixelToMillimeter; IN2MM holds the same value and is used
        /// by the inch and foot conversions.
        /// </summary>
        private const float INMM = 25.40f;
        private const float IN2MM = 25.40f;      //英寸 1in=0.02540m=25.40mms;
        /// <summary>
        /// 初始化长度单位(单位:mm)
        /// </summary>
        /// <param name="value"></param>
        public LengthUnit(string value)
        {
            // A null argument becomes an empty string, so Parse returns early and the result has
            // Unit NONE instead of throwing.
            strValue = (value?.Trim()) ?? string.Empty;
            intValue = 0;
            number = 0;
            Unit = UnitType.NONE;
            // Parse is called last because a struct constructor may only call an instance method
            // once every field has been assigned.
            Parse();
        }
        /// <summary>
        /// 取整数数值
        /// </summary>
        /// <returns></returns>
        public int GetInt()
        {
            // Parse sets only one of intValue and number, so a zero in one means the other holds
            // the value; for example "2.9mm" gives number 2.9, and GetInt truncates it to 2.
            if (intValue != 0) return (int)intValue;
            return (int)number;
        }
        /// <summary>
        /// 取整数数值
        /// </summary>
        /// <returns></returns>
        public long GetLong()
        {
            if (intValue != 0) return intValue;
            return (long)number;
        }

        /// <summary>
        /// 取小数数值
        /// </summary>
        /// <returns></returns>
        public decimal GetDecimal()
        {
            // This applies the same selection in the other order; for "7px" number stays 0, so the
            // long value 7 is returned as 7m.
            if (number != 0) return number;
            return intValue;
        }
        /// <summary>
        /// 取长度单位数值
        /// </summary>
        /// <returns></returns>
        public float GetFloat()
        {
            if (number != 0) return (float)number;
            return intValue;
        }
        /// <summary>
        /// 取小数数值
        /// </summary>
        /// <returns></returns>
        public double GetDouble()
        {
            if (number != 0) return (double)number;
            return intValue;
        }

        /// <summary>
        /// 是否具有单位
        /// </summary>
        public bool HasValue { get { return Unit != UnitType.NONE; } }

        /// <summary>
        /// 解析
        /// </summary>
        private void Parse()
        {
            // Blank text leaves Unit NONE and both numbers zero.
            if (string.IsNullOrWhiteSpace(strValue)) return;
            //匹配数字部分(带小数点或不带小数点)
            var match = regex.Match(this.strValue);
            // A mismatch throws with the original text as the exception argument; ModelBinder
            // catches this exception type to record a model error.
            if (!match.Success)
                throw new ArgumentOutOfRangeException(strValue);
            string strNumber = match.Groups[1].Value;
            string strUnit = match.Groups[3].Value;
            //处理长度值
            if (strNumber.Contains("."))
                this.number = decimal.Parse(strNumber);
            else
                this.intValue = long.Parse(strNumber);
            //如果没有单位
            if (string.IsNullOrWhiteSpace(strUnit))
            {
                //小数
                if (strNumber.Contains("."))
                {
                    // Unitless decimals are classified by size: "0.5" and "100.0" become percent,
                    // while "12.5" becomes millimetres. Unitless integers, including "100", become
                    // pixels.
                    if (number == 100 || (number > 0 && number < 1))
                        Unit = UnitType.PERCENT;
                    else
                        Unit = UnitType.MILLIMETER;
                }
                //整数
                else
                {
                    //OA中应该只有px与%这两种无单位才是整数,整数是像素点
                    Unit = UnitType.PIEXL;
                }

            }
            else
            {
                // The regex ignores case, so strUnit may be "PX" or "Mm"; the conversion to
                // UnitType goes through GetEnum with NONE passed as the default. "%" has no enum
                // name, which is why it gets its own branch.
                if (strUnit == "%")
                    Unit = UnitType.PERCENT;
                else
                    Unit = strUnit.GetEnum<UnitType>( UnitType.NONE);
            }
        }
        /// <summary>
        /// 转换为原始字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if (Unit == UnitType.NONE) return string.Empty;
            // "%" is the fallback suffix, used for PERCENT, the only unit past the NONE check that
            // no case below replaces.
            var s = "%";
            switch (Unit)
            {
                case UnitType.PIEXL:
                    s = "px";
                    break;
                case UnitType.POINT:
                    s = "pt";
                    break;
                case UnitType.MILLIMETER:
                    s = "mm";
                    break;
                case UnitType.CENTIMETER:
                    s = "cm";
                    break;
                case UnitType.DECIMETRE:
                    s = "dm";
                    break;
                case UnitType.METER:
                    s = "m";
                    break;
                case UnitType.INCH:
                    s = "in";
                    break;
                case UnitType.FEET:
                    s = "ft";
                    break;
            }
            // The text is rebuilt from the parsed number, so the output can differ from the input:
            // unitless "20" prints as "20px" and "1.50CM" prints as "1.50cm".
            return $"{(intValue==0?number:intValue)}{s}";
        }

        public object Clone()
        {
            // Reparsing the source text gives a copy that is equal under Equals; for Empty, the
            // null text becomes an empty string and Unit stays NONE.
            return new LengthUnit(strValue);
        }
        /// <summary>
        /// 英寸转mm
        /// <para> 转换公式：某英寸/ 0.3937008 * 10</para>
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        private static float In2Mm(float v)
        {
            // MMIN is inches per centimetre, so dividing gives centimetres and multiplying by 10
            // gives millimetres: 1 in becomes 2.54 cm, then 25.4 mm.
            return v / MMIN * 10F;
        }
        /// <summary>
        /// 像素转mm
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        private static float Px2Mm(float v, float dpi)
        {
            // Dividing pixels by dpi gives inches; for example, 150 px at 75 dpi is 2 in, which
            // becomes 50.8 mm.
            return In2Mm(v / dpi);
        }

        /// <summary>
        /// 像素转毫米
        /// </summary>
        /// <param name="pixel">像素</param>
        /// <param name="dpi">DPI</param>
        /// <returns>毫米</returns>
        private static float PixelToMillimeter(float pixel, int dpi)
        {
            // This gives the same result as Px2Mm in one step: 75 px at dpi 75 is 25.4 mm. A dpi
            // of 0 yields float infinity or NaN rather than an exception.
            return pixel * INMM / dpi;
        }

        /// <summary>
        /// 磅转像素
        /// </summary>
        /// <param name="point"></param>
        /// <param name="dpi"></param>
        /// <returns></returns>
        private static float PtToPixel(float point, int dpi)
        {
            // There are 72 points per inch, so 36 pt at 150 dpi is 75 px.
            return (point / 72F) * dpi;
        }
        /// <summary>
        /// 取长度(cm)
        /// </summary>
        /// <returns></returns>
        public float GetCentimeter(int dpi = 75)
        {
            // Each branch scales GetFloat by that unit's factor to centimetres; PERCENT and NONE
            // match no branch and reach the throw.
            if (Unit == UnitType.CENTIMETER) return GetFloat();
            if (Unit == UnitType.MILLIMETER) return GetFloat() / 10;
            if (Unit == UnitType.DECIMETRE) return GetFloat() * 10;
            if (Unit == UnitType.METER) return GetFloat() * 100;
            if (Unit == UnitType.INCH) return GetFloat() * IN2MM / 10;
            // 25.4 × 1.2 = 30.48, which is the number of centimetres in one foot.
            if (Unit == UnitType.FEET) return GetFloat() * IN2MM * 1.2f;  //1ft=12in 这里采用标准的1in=2.54cm
            if (Unit == UnitType.PIEXL) return PixelToMillimeter(GetFloat(), dpi) / 10;    //25.4 是毫米与英寸的比 
            // The dpi cancels out: converting points to pixels multiplies by dpi/72, and
            // converting back divides by dpi, so 72 pt is 2.54 cm for any dpi passed.
            if (Unit == UnitType.POINT) return PixelToMillimeter(PtToPixel(GetFloat(), dpi), dpi) / 10;
            throw new Exception("不支持");
        }
        /// <summary>
        /// 取长度(mm)
        /// </summary>
        /// <returns></returns>
        public float GetMillimeter(int dpi = 75)
        {
            // These are the millimetre factors: "2in" gives 50.8, "1ft" gives 304.8, and with the
            // default dpi of 75, unitless "75" (pixels) gives 25.4.
            if (Unit == UnitType.CENTIMETER) return GetFloat() * 10;
            if (Unit == UnitType.MILLIMETER) return GetFloat();
            if (Unit == UnitType.DECIMETRE) return GetFloat() * 100;
            if (Unit == UnitType.METER) return GetFloat() * 1000;
            if (Unit == UnitType.INCH) return GetFloat() * IN2MM;
            if (Unit == UnitType.FEET) return GetFloat() * IN2MM * 12f;     //1ft=12in 这里采用标准的1in=2.54cm
            if (Unit == UnitType.PIEXL) return PixelToMillimeter(GetFloat(), dpi);
            if (Unit == UnitType.POINT) return PixelToMillimeter(PtToPixel(GetFloat(), dpi), dpi);
            throw new Exception("不支持");
        }


        /// <summary>
        /// Only the trimmed source text is compared, ignoring case: "10px" equals "10PX" but not
        /// "10" or "10.0px", even though those parse to the same length.
        /// </summary>
        public bool Equals(LengthUnit x, LengthUnit y)
        {
            return string.Equals(x.strValue, y.strValue, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(LengthUnit obj)
        {
            // Lower-casing keeps the hash consistent with the case-insensitive Equals; the null
            // text of Empty hashes like an empty string.
            return (obj.strValue ?? string.Empty).ToLower().GetHashCode();
        }

        /// <summary>
        /// The comparison uses the truncated integer from GetInt and ignores the unit, so "1.9cm"
        /// &gt; 1 is false and "20px" &gt; 10 is true.
        /// </summary>
        public static bool operator >(LengthUnit left, int right)
            => left.GetInt() > right;

        public static bool operator <(LengthUnit left, int right)
            => left.GetInt() < right;

        public static bool operator >=(LengthUnit left, int right)
            => left.GetInt() >= right;

        public static bool operator <=(LengthUnit left, int right)
            => left.GetInt() <= right;

        public class ModelBinder : IModelBinder
        {
            public Task BindModelAsync(ModelBindingContext bindingContext)
            {
                // 1. 检查绑定上下文是否有效
                if (bindingContext == null)
                {
                    throw new ArgumentNullException(nameof(bindingContext));
                }

                // 2. 获取请求中绑定模型的输入值
                var modelName = bindingContext.ModelName;
                var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
                // When the request has no value under this name, Result is left unset and nothing
                // is added to ModelState.
                if (valueProviderResult == ValueProviderResult.None)
                {
                    // 未提供请求参数
                    return Task.CompletedTask;
                }

                // 3. 将请求参数的字符串信息加入ModelState中
                bindingContext.ModelState.SetModelValue(modelName, valueProviderResult);

                // 4. 使用模型绑定进行制定类型的转换
                var value = valueProviderResult.FirstValue;
                // An empty or null value binds to a LengthUnit with Unit NONE rather than to an
                // error.
                if (string.IsNullOrEmpty(value))
                {
                    // 提供了请求参数，但是为空
                    value = string.Empty;
                }

                // Only the parse failure is caught; when it happens, Result stays unset and the
                // added model error makes ModelState invalid.
                try
                {
                    bindingContext.Result = ModelBindingResult.Success(new LengthUnit(value));
                }
                catch (ArgumentOutOfRangeException)
                {
                    // 不符合长度格式：记为模型错误，由模型验证返回 400
                    bindingContext.ModelState.TryAddModelError(modelName, $"长度格式错误：{value}");
                }
                return Task.CompletedTask;
            }
        }
    }
}
