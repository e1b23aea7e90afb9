namespace net.syreRa.Models.Database;

/// <summary>
/// 连接方式，输出为 JOIN 前的关键字
/// </summary>
public enum JoinTableMode
{
  INNER,
  LEFT,
  RIGHT,
}
