#pragma warning disable CS1591
namespace net.syreRa.Models.AdjacencyList;

public class DbModel
{
  /// <summary>
  /// 左端
  /// </summary>
  public int LFT { get; set; }
  /// <summary>
  /// 右端
  /// </summary>
  public int RGT { get; set; }
  /// <summary>
  /// 親ノードのID
  /// </summary>
  public int PARENT_ID { get; set; }
}
#pragma warning restore CS1591
