/*
 * Builds MySQL SELECT and COUNT text from a fluent chain of calls, and collects the MySqlParameter
 * values that the text refers to. Each Where, Join, GroupBy, OrderBy and Limit call adds to a
 * private list and returns the same instance, so calls can be chained in any order. Nothing is
 * rendered until ToSql or ToCountSql reads those lists: WHERE entries are joined with AND, and
 * joins are rendered by JoinTable. The Async and Query methods pass the text together with
 * Parameters to Entity Framework Core's FromSqlRaw or SqlQueryRaw, so every placeholder in the
 * text must have a matching entry in the parameter list.
 */
using MySqlConnector;
using net.syreRa.Helper;
using net.syreRa.Models.Request;
using net.syreRa.Models.FilterCondition;
using static net.syreRa.Models.FilterCondition.Factory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Linq.Expressions;
using System.Text;

namespace net.syreRa.Models.Database;
public class TableQuery : IToSql
{
  /// <summary>
  /// Alias of the main table, written after the table name in every FROM clause. It is "A1" when
  /// none is given.
  /// </summary>
  private readonly string alias;
  internal string Table { get; }
  public int Size { get; private set; }
  public int Skip { get; private set; }
  List<JoinTable> JoinTables { get; set; }
  private List<MySqlParameter> parameters { get; set; }
  /// <summary>
  /// Gives a fresh array on each read. The MySqlParameter objects inside it are the ones held in
  /// the private list.
  /// </summary>
  public MySqlParameter[] Parameters => this.parameters.ToArray();
  /// <summary>
  /// Counter for generated join aliases. The constructor overwrites it with 2 because "A1" is
  /// reserved for the main table, so unnamed joins get A2, A3 and so on.
  /// </summary>
  private int aliasCount = 1;

  public TableQuery(string table, string alias = "")
  {
    this.Table = FixSqlKeyName(table);
    this.alias = FixSqlKeyName(string.IsNullOrWhiteSpace(alias) ? "A1" : alias);
    this.aliasCount = 2;
    this.where = [];
    this.JoinTables = [];
    this.parameters = [];
    this.orderList = [];
    this.groupByList = [];
  }

  public static TableQuery Create(string table, string alias = "")
  {
    return new TableQuery(table, alias);
  }

  /// <summary>
  /// Clamps the values, so Limit(0, -5) stores Size 1 and Skip 0. Until Limit is called, Size is 0
  /// and the rendered SQL has no LIMIT clause.
  /// </summary>
  public TableQuery Limit(int size, int skip = 0)
  {
    this.Size = Math.Max(1, size);
    this.Skip = Math.Max(0, skip);
    return this;
  }

  /// <summary>
  /// Wraps each condition in parentheses and joins them with OR; Where then wraps the whole result
  /// again. For example, "a=1" and "b=2" give "((a=1) OR (b=2))", which is ANDed with the other
  /// conditions.
  /// </summary>
  public TableQuery WhereOr(params string[] conditions)
  {
    return this.Where(conditions
      .Select(s => $"({s})")
      .JoinBy($"\r\n\t OR "));
  }

  public TableQuery Where(string conditions, string param, object value)
  {
    return this.Where(conditions, new MySqlParameter(param, value));
  }

  /// <summary>
  /// A parameter is skipped if one with the same name is already listed, so the first value
  /// registered under a name is the one that is sent.
  /// </summary>
  public TableQuery Where(string conditions, MySqlParameter parameter)
  {
    this.where.Add("(" + conditions + ")");
    if ( !this.parameters.Any(p => p.ParameterName == parameter.ParameterName) )
    {
      this.parameters.Add(parameter);
    }
    return this;
  }

  public TableQuery Where(string field, object value)
  {
    string name = GetParameterName(this.parameters);
    this.parameters.Add(new MySqlParameter(name, value));
    this.where.Add(FixSqlField(field) + " = @" + name);
    return this;
  }

  /// <summary>
  /// Ignores a condition whose wrapped text matches one already present, so repeating the same raw
  /// condition adds it only once.
  /// </summary>
  public TableQuery Where(string conditions)
  {
    if ( this.where.Contains("(" + conditions + ")") )
    {
      return this;
    }
    this.where.Add("(" + conditions + ")");
    return this;
  }

  /// <summary>
  /// The builder receives this query, not a new one. Any parameters it registers therefore go into
  /// the outer list that is sent with the final SQL.
  /// </summary>
  public TableQuery WhereExistsSubTable(Func<TableQuery, string> subTableBuilder)
  {
    this.where.Add($"EXISTS({subTableBuilder.Invoke(this)})");
    return this;
  }

  public TableQuery WhereIn<T>(string field, IEnumerable<T> values)
  {
    if ( !values.Any() )
    {
      values = [];
    }
    var ms = Factory.GetArray(values, this.parameters);
    var s = FixSqlField(field);
    this.where.Add($"({s} IN ({ms.Select(p => $"@{p.ParameterName}").JoinBy(",")}))");
    return this;
  }

  public TableQuery WhereNotIn<T>(string field, IEnumerable<T> values)
  {
    if ( !values.Any() )
    {
      values = [];
    }
    var ms = Factory.GetArray(values, this.parameters);
    var s = FixSqlField(field);
    this.where.Add($"({s} NOT IN ({ms.Select(p => $"@{p.ParameterName}").JoinBy(",")}))");
    return this;
  }

  public IEnumerable<MySqlParameter> GetArray<T>(IEnumerable<T> values)
  {
    return Factory.GetArray(values, this.parameters);
  }

  /// <summary>
  /// The value is sent as a parameter, so any LIKE wildcards must be part of the value itself. The
  /// condition ends up double-parenthesised because Where wraps it again.
  /// </summary>
  public TableQuery WhereLike(string field, string value)
  {
    var p = Factory.AddParameter(value, this.parameters);
    return this.Where($"({FixSqlField(field)} LIKE @{p.ParameterName})");
  }

  public TableQuery WhereBetween(string field, int begin, int end)
  {
    var p1 = Factory.AddParameter(begin, this.parameters);
    var p2 = Factory.AddParameter(end, this.parameters);
    return this.Where($"({FixSqlField(field)} BETWEEN @{p1.ParameterName} AND @{p2.ParameterName})");
  }

  public TableQuery WhereBetween(string field, decimal begin, decimal end)
  {
    var p1 = Factory.AddParameter(begin, this.parameters);
    var p2 = Factory.AddParameter(end, this.parameters);
    return this.Where($"({FixSqlField(field)} BETWEEN @{p1.ParameterName} AND @{p2.ParameterName})");
  }

  public TableQuery WhereBetween(string field, DateTime begin, DateTime end)
  {
    var p1 = Factory.AddParameter(begin, this.parameters);
    var p2 = Factory.AddParameter(end, this.parameters);
    return this.Where($"({FixSqlField(field)} BETWEEN @{p1.ParameterName} AND @{p2.ParameterName})");
  }

  public TableQuery Join(string table, string alias, string conditions)
  {
    return this.Join(table, alias, conditions, JoinTableMode.INNER);
  }

  public TableQuery LeftJoin(string table, string alias, string conditions)
  {
    return this.Join(table, alias, conditions, JoinTableMode.LEFT);
  }

  public TableQuery RightJoin(string table, string alias, string conditions)
  {
    return this.Join(table, alias, conditions, JoinTableMode.RIGHT);
  }

  /// <summary>
  /// When no alias is given, one is generated from aliasCount. A second join with the same table
  /// and alias is dropped even if its conditions or mode differ.
  /// </summary>
  public TableQuery Join(string table, string alias, string conditions, JoinTableMode mode)
  {
    table = FixSqlKeyName( table );
    alias = FixSqlKeyName(string.IsNullOrWhiteSpace(alias) ? $"A{this.aliasCount++}" : alias);
    if ( this.JoinTables.Any(jt => jt.Table == table && jt.Alias == alias) )
    {
      return this;
    }
    this.JoinTables.Add(new JoinTable(table, alias, mode, conditions));
    return this;
  }

  List<string> where { get; set; }

  public TableQuery OrderByDescending(string field)
  {
    field = FixSqlField(field);
    this.orderList.Add(new KeyValuePair<string, string>(field, "DESC"));
    return this;
  }

  List<string> groupByList { get; set; }
  public TableQuery GroupBy(string field)
  {
    field = FixSqlField(field);
    this.groupByList.Add(field);
    return this;
  }

  List<KeyValuePair<string, string>> orderList { get; set; }

  /// <summary>
  /// Removes any earlier entry for the same field before appending. Calling OrderBy again therefore
  /// moves that field to the end of the sort order. OrderByDescending does not remove earlier
  /// entries.
  /// </summary>
  public TableQuery OrderBy(string field)
  {
    field = FixSqlField(field);
    if ( this.orderList.Any(kv => kv.Key == field) )
    {
      this.orderList = this.orderList.Where(kv => kv.Key != field).ToList();
    }
    this.orderList.Add(new KeyValuePair<string, string>(field, "ASC"));
    return this;
  }


  public TableQuery Rand()
  {
    this.orderList.Add(new KeyValuePair<string, string>($"RAND()", "ASC"));
    return this;
  }
  /// <summary>
  /// The count column is renamed from `COUNT` to Value because SqlQueryRaw for a scalar type reads
  /// a column named Value. SingleAsync requires the query to return exactly one row.
  /// </summary>
  public async Task<int> CountAsync(DatabaseFacade database, string field)
  {
    return await database.SqlQueryRaw<int>(ToCountSql(field).Replace("`COUNT`", "Value"), this.Parameters).SingleAsync();
  }

  /// <summary>
  /// The generated SQL, including any LIMIT from Limit, is composed by EF Core with its own
  /// OrderByDescending, Skip and Take. Paging here comes from the SearchRequest, not from Size and
  /// Skip.
  /// </summary>
  public async Task<TEntity[]> GetListAsync<TEntity, TKey>(DbSet<TEntity> dbSet, Expression<Func<TEntity, TKey>> orderBy, SearchRequest search)
    where TEntity : class
  {
    return await dbSet.FromSqlRaw(ToSql(), this.Parameters)
      .OrderByDescending(orderBy)
      .Skip(search.Skip())
      .Take(search.GetLimit())
      .ToArrayAsync();
  }

  public async Task<TEntity[]> GetListAsync<TEntity, TKey>(DbSet<TEntity> dbSet, IEnumerable<string> fields, Expression<Func<TEntity, TKey>> orderBy, SearchRequest search)
    where TEntity : class
  {
    return await dbSet.FromSqlRaw(ToSql(fields), this.Parameters)
      .OrderByDescending(orderBy)
      .Skip(search.Skip())
      .Take(search.GetLimit())
      .ToArrayAsync();
  }


  public IQueryable<TEntity> Query<TEntity>(DbSet<TEntity> dbSet, IEnumerable<string> fields, bool format = false, int indent = 0)
    where TEntity : class
  {
    return dbSet.FromSqlRaw(ToSql(fields, format, indent), this.Parameters);

  }

  private static string FormatParameter(MySqlParameter p)
  {
    if ( p.Value is DateTime )
    {
      return $"@{p.ParameterName} = '{p.Value}'";
    }
    if ( p.Value is string )
    {
      return $"@{p.ParameterName} = '{p.Value}'";
    }
    return $"@{p.ParameterName} = {p.Value}";
  }

  /// <summary>
  /// "*" gives SELECT *. Otherwise the text is split on commas, so "a,b" becomes ["a","b"], and a
  /// text with no comma becomes a single field.
  /// </summary>
  public string ToSql(string fields, bool format = false, int indent = 0)
  {
    return fields == "*" ? ToSql(format, indent) : ToSql(fields.Contains(',') ? fields.Split(',') : [fields], format, indent);
  }

  /// <summary>
  /// An empty field list falls back to SELECT *. Otherwise the fields go through FixSelectField
  /// under SELECT DISTINCT.
  /// </summary>
  public string ToSql(IEnumerable<string> fields, bool format = false, int indent = 0)
  {
    if ( !fields.Any() )
    {
      return ToSql(format, indent);
    }
    var sb = new StringBuilder();
    sb.AppendLine("SELECT DISTINCT ");
    sb.Append(GetIndent( indent + 1 ));
    if ( format )
    {
      sb.AppendLine(fields.Select(FixSelectField).JoinBy(", "));
    }
    else
    {
      sb.AppendLine(fields.Select(FixSelectField).JoinBy(",\r\n"));
    }
    sb.AppendLine($"FROM {this.Table} {this.alias}");
    if ( this.JoinTables.Count != 0 )
    {
      if ( format )
      {
        sb.AppendLine(this.JoinTables.Select(jt => jt.ToSql(format, indent + 1)).JoinBy("\r\n"));
      }
      else
      {
        sb.AppendLine(this.JoinTables.Select(jt => jt.ToSql(format, indent + 1)).JoinBy("\r\n"));
      }
    }
    if ( this.where.Count != 0 )
    {
      sb.AppendLine("\r\nWHERE ");
      sb.AppendLine(this.where.JoinBy("\r\n " + GetIndent(indent + 1) + "AND "));
    }
    if ( this.groupByList.Count != 0 )
    {
      sb.AppendLine("\r\nGROUP BY ");
      sb.AppendLine(this.groupByList.JoinBy());
    }
    if ( this.orderList.Count != 0 )
    {
      sb.AppendLine("\r\nORDER BY ");
      sb.AppendLine(this.orderList.Select(kv => kv.Key + " " + kv.Value).JoinBy());
    }
    // Renders the paging clause: Size 10 with Skip 20 gives "LIMIT 10 OFFSET 20", and Size 10 with
    // Skip 0 gives "LIMIT 10".
    if ( this.Size > 0 && this.Skip > 0 )
    {
      sb.AppendLine($"LIMIT {this.Size} OFFSET {this.Skip}");
    }
    else if ( this.Size > 0 )
    {
      sb.AppendLine($"LIMIT {this.Size}");
    }
    else if ( this.Skip > 0 )
    {
      sb.AppendLine($"OFFSET {this.Skip}");
    }
    return sb.ToString();
  }

  /// <summary>
  /// Counts distinct values of one field over the same FROM, JOIN, WHERE and GROUP BY clauses.
  /// ORDER BY and LIMIT are left out. Without format, joins are separated by spaces, not line
  /// breaks.
  /// </summary>
  public string ToCountSql(string field, bool format = false, int indent = 0)
  {
    var sb = new StringBuilder();
    sb.AppendLine($"SELECT COUNT(DISTINCT {FixSqlField(field)}) `COUNT` ");
    sb.AppendLine($"FROM {this.Table} {this.alias}");
    if ( this.JoinTables.Count != 0 )
    {
      if ( format )
      {
        sb.Append(this.JoinTables.Select(jt => jt.ToSql(format, indent + 1)).JoinBy("\r\n"));
      }
      else
      {
        sb.Append(this.JoinTables.Select(jt => jt.ToSql(format, indent + 1)).JoinBy(" "));
      }
    }
    if ( this.where.Count != 0 )
    {
      sb.AppendLine("\r\nWHERE ");
      sb.Append(this.where.JoinBy("\r\n " + GetIndent(indent + 1) + "AND "));
    }
    if ( this.groupByList.Count != 0 )
    {
      sb.AppendLine("\r\nGROUP BY ");
      sb.AppendLine(this.groupByList.JoinBy());
    }
    return sb.ToString();
  }

  public string ToSql(bool format = false, int indent = 0)
  {
    var sb = new StringBuilder();
    sb.AppendLine("SELECT * ");
    sb.AppendLine($"FROM {this.Table} {this.alias}");
    if ( this.JoinTables.Count != 0 )
    {
      if ( format )
      {
        sb.AppendLine(this.JoinTables.Select(jt => jt.ToSql(format, indent + 1)).JoinBy("\r\n"));
      }
      else
      {
        sb.AppendLine(this.JoinTables.Select(jt => jt.ToSql(format, indent + 1)).JoinBy(" "));
      }
    }
    if ( this.where.Count != 0 )
    {
      sb.AppendLine("\r\nWHERE ");
      sb.AppendLine(this.where.JoinBy("\r\n " + GetIndent(indent + 1) + "AND "));
    }
    if ( this.groupByList.Count != 0 )
    {
      sb.AppendLine("\r\nGROUP BY ");
      sb.AppendLine(this.groupByList.JoinBy());
    }
    if ( this.orderList.Count != 0 )
    {
      sb.AppendLine("\r\nORDER BY ");
      sb.AppendLine(this.orderList.Select(kv => kv.Key + " " + kv.Value).JoinBy());
    }
    if ( this.Size > 0 && this.Skip > 0 )
    {
      sb.AppendLine($"LIMIT {this.Size} OFFSET {this.Skip}");
    }
    else if ( this.Size > 0 )
    {
      sb.AppendLine($"LIMIT {this.Size}");
    }
    else if ( this.Skip > 0 )
    {
      sb.AppendLine($"OFFSET {this.Skip}");
    }
    return sb.ToString();
  }

  public TableQuery AddParameter(string name, object v)
  {
    return this.AddParameter(new MySqlParameter(name, v));
  }

  /// <summary>
  /// Adds a parameter without adding a condition. Use it when raw condition text already contains
  /// the placeholder. Names already present are ignored.
  /// </summary>
  public TableQuery AddParameter(MySqlParameter p)
  {
    if ( this.parameters.Any(pp => pp.ParameterName == p.ParameterName) )
    {
      return this;
    }
    this.parameters.Add(p);
    return this;
  }

  public IEnumerable<MySqlParameter> AddWhereInParameters<T>(IEnumerable<T> list)
  {
    return Factory.GetArray(list, this.parameters);
  }

  /// <summary>
  /// Returns that many padding characters, so 2 gives two tabs. Zero or a negative value gives an
  /// empty string.
  /// </summary>
  internal static string GetIndent(int indent, char paddingChar = '\t')
  {
    if ( indent < 1 )
    {
      return string.Empty;
    }
    return "".PadLeft(indent, paddingChar);
  }
}

/// <summary>
/// Holds one join clause. TableQuery removes duplicate joins by comparing Table and Alias, after
/// both have passed through FixSqlKeyName.
/// </summary>
public struct JoinTable
{
  public string Table { get; private set; }
  public string Alias { get; private set; }
  public JoinTableMode Mode { get; private set; }
  public string Conditions { get; private set; }
  public JoinTable(string table, string alias, JoinTableMode mode, string conditions)
  {
    this.Table = table;
    this.Alias = alias;
    this.Mode = mode;
    this.Conditions = conditions;
  }

  /// <summary>
  /// Mode is written by its enum name, so INNER renders as "INNER JOIN table alias ON conditions".
  /// Conditions are inserted as written.
  /// </summary>
  public string ToSql(bool format = false, int indent = 0)
  {
    return $"{TableQuery.GetIndent(indent)}{this.Mode} JOIN {this.Table} {this.Alias} ON {this.Conditions}";
  }
}
