namespace net.syreRa.Models.Database;

/// <summary>
/// 可以组装成Sql的查询
/// </summary>
public interface IToSql
{
  string ToSql(bool format = false, int indent = 0);
}
