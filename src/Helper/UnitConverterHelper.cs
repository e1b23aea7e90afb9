namespace net.syreRa.Helper;

/// <summary>
/// 单位转换的助手类
/// </summary>
public static class UnitConverterHelper
{
    /// <summary>
    /// 毫米转换为英寸
    /// </summary>
    /// <param name="millimeter"></param>
    /// <returns></returns>
    public static decimal MillimeterToInch(this decimal millimeter) => millimeter / 25.39999918M;

    /// <summary>
    /// 厘米转换为英寸
    /// </summary>
    /// <param name="centimeter"></param>
    /// <returns></returns>
    public static decimal CentimeterToInch(this decimal centimeter) => centimeter / 2.539999918M;

    /// <summary>
    /// 英寸转换为厘米
    /// </summary>
    /// <param name="inch"></param>
    /// <returns></returns>
    public static decimal InchToCentimeter(this decimal inch) => inch * 2.539999918M;

    /// <summary>
    /// 米转换为英寸
    /// </summary>
    /// <param name="meter"></param>
    /// <returns></returns>
    public static decimal MeterToInch(this decimal meter) => meter / 0.02539999918M;

    /// <summary>
    /// 克转换为磅
    /// </summary>
    /// <param name="gram"></param>
    /// <returns></returns>
    public static decimal GramToPound(this decimal gram) => gram / 453.59237M;

    /// <summary>
    /// 千克转换为磅
    /// </summary>
    /// <param name="kg"></param>
    /// <returns></returns>
    public static decimal KilogramToPound(this decimal kg) => kg * 1000 / 453.59237M;

    /// <summary>
    /// 磅转换为克
    /// </summary>
    /// <param name="lb"></param>
    /// <returns></returns>
    public static decimal PoundToGram(this decimal lb) => lb * 453.59237M;

    /// <summary>
    /// 磅转换为千克
    /// </summary>
    /// <param name="lb"></param>
    /// <returns></returns>
    public static decimal PoundToKilogram(this decimal lb) => lb * 0.45359237M;
}
