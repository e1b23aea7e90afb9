/*
 * Tests that pin the exact SQL text and parameters produced by TableQuery's fluent builder,
 * Factory's identifier-quoting helpers, and Factory's translation of nested ConditionItem filters
 * into joins, a WHERE string and parameters. Expected SQL is compared after Flat collapses
 * whitespace, so only tokens and their order matter. Condition supplies named filter fields, and
 * the filter test registers them with Factory before calling BuilderSql.
 */
using System.Text.RegularExpressions;
using net.syreRa.Models.Database;
using net.syreRa.Models.FilterCondition;
using Xunit;

namespace Backend.Tests
{
    /// <summary>调用方的查询条件</summary>
    public class Condition(string name, string fieldName, string joinTable = null) : ICondition
    {
        public string Name => name;
        public string Description => $"按{name}筛选";
        /// <summary>
        /// Only a supplied join table makes the condition require a join. GetJoin's ON clause is
        /// fixed to C_ID = i.CATEGORY_ID.
        /// </summary>
        public bool MustJoin => joinTable != null;
        public string JoinTable => joinTable;
        public string FieldName => fieldName;
        public string GetJoin() => $"JOIN {joinTable} ON {joinTable}.C_ID = i.CATEGORY_ID";
    }

    public class SqlTests
    {
        /// <summary>
        /// Turns each whitespace run, including newlines, into one space and trims the ends, so
        /// expectations ignore the builder's line breaks.
        /// </summary>
        static string Flat(string sql) => Regex.Replace(sql, @"\s+", " ").Trim();

        /// <summary>
        /// Builds a leaf ConditionItem: Field names a registered condition, Operator is a symbol,
        /// and Result is the value.
        /// </summary>
        static ConditionItem Item(string field, string op, object result) => new() { Field = field, Operator = op, Result = result };

        [Fact]
        public void TableQueryBuildsSelectAndCount()
        {
            // The LeftJoin is called after the Where methods but is expected before WHERE in the
            // output.
            var query = TableQuery.Create("item", "i")
                .Where("i.NAME", "x").WhereIn("i.ID", new[] { 1, 2 }).WhereLike("i.NAME", "%a%").WhereBetween("i.PRICE", 1, 5)
                .LeftJoin("category", "c", "c.C_ID = i.CATEGORY_ID").GroupBy("i.ID").OrderBy("i.NAME").OrderByDescending("i.ID").Limit(10, 20);
            // Plain Where is not parenthesised, while the IN, LIKE and BETWEEN parts are. In the
            // first query, p and KEY names share one counter: p1 to p3, then KEY4 to KEY6.
            const string where = "WHERE `i`.`NAME` = @p1 AND (`i`.`ID` IN (@p2,@p3)) AND ((`i`.`NAME` LIKE @KEY4)) AND ((`i`.`PRICE` BETWEEN @KEY5 AND @KEY6)) GROUP BY `i`.`ID`";
            Assert.Equal($"SELECT * FROM `item` `i` LEFT JOIN `category` `c` ON c.C_ID = i.CATEGORY_ID {where} ORDER BY `i`.`NAME` ASC,`i`.`ID` DESC LIMIT 10 OFFSET 20", Flat(query.ToSql()));
            // With the DISTINCT flag set, a dotted field is quoted, count(...) n stays as written,
            // and "i.NAME AS nm" gets a single-quoted alias.
            Assert.Equal($"SELECT DISTINCT `i`.`ID`, count(i.NAME) n, `i`.`NAME` AS 'nm' FROM `item` `i` LEFT JOIN `category` `c` ON c.C_ID = i.CATEGORY_ID {where} ORDER BY `i`.`NAME` ASC,`i`.`ID` DESC LIMIT 10 OFFSET 20",
                Flat(query.ToSql(["i.ID", "count(i.NAME) n", "i.NAME AS nm"], true)));
            // The count query keeps the joins, WHERE and GROUP BY but drops ORDER BY and LIMIT.
            Assert.Equal($"SELECT COUNT(DISTINCT `i`.`ID`) `COUNT` FROM `item` `i` LEFT JOIN `category` `c` ON c.C_ID = i.CATEGORY_ID {where}", Flat(query.ToCountSql("i.ID")));
            Assert.Equal(["p1=x", "p2=1", "p3=2", "KEY4=%a%", "KEY5=1", "KEY6=5"], query.Parameters.Select(p => $"{p.ParameterName}={p.Value}"));
        }

        [Fact]
        public void ClausesEndTheirLines()
        {
            // Without an alias the table becomes A1. Limit with one argument emits no OFFSET.
            Assert.Equal("SELECT * FROM `t` `A1` WHERE `a` = @p1 LIMIT 5", Flat(TableQuery.Create("t").Where("a", 1).Limit(5).ToSql()));
            // An empty alias takes the next number, A2. The second RightJoin to v x is dropped,
            // and ON text is left unquoted.
            Assert.Equal("SELECT * FROM `t` `A1` INNER JOIN `u` `A2` ON u.ID = A1.ID RIGHT JOIN `v` `x` ON 1 = 1 LIMIT 4 OFFSET 3",
                Flat(TableQuery.Create("t").Join("u", "", "u.ID = A1.ID").RightJoin("v", "x", "1 = 1").RightJoin("v", "x", "again").Limit(4, 3).ToSql()));
            Assert.Equal("SELECT DISTINCT `a` FROM `t` `A1` INNER JOIN `u` `u` ON 1 = 1 LIMIT 2", Flat(TableQuery.Create("t").Join("u", "u", "1 = 1").Limit(2).ToSql("a")));
            Assert.Equal("SELECT * FROM `t` `A1` ORDER BY RAND() ASC", Flat(TableQuery.Create("t").Rand().ToSql("*")));
            // The later OrderBy on "a" replaces the earlier descending one. The named parameter c
            // is added twice.
            var query = TableQuery.Create("t").OrderByDescending("a").OrderBy("a").WhereNotIn("b", new[] { "x" }).Where("(c = @c)", "c", 1).Where("(c = @c)", "c", 2)
                .WhereExistsSubTable(q => "SELECT 1").WhereOr("a = 1", "a = 2").WhereBetween("d", 1.5m, 2m).WhereBetween("e", DateTime.MinValue, DateTime.MaxValue);
            // Both Where calls with @c stay in the text. EXISTS wraps the callback's SQL, and
            // WhereOr parenthesises each branch and joins them with OR.
            Assert.Equal("SELECT * FROM `t` `A1` WHERE (`b` NOT IN (@p1)) AND ((c = @c)) AND ((c = @c)) AND EXISTS(SELECT 1) AND ((a = 1) OR (a = 2)) AND ((`d` BETWEEN @KEY3 AND @KEY4)) AND ((`e` BETWEEN @KEY5 AND @KEY6)) ORDER BY `a` ASC", Flat(query.ToSql()));
            // The second value for c does not replace the first, so c stays 1.
            Assert.Equal(1, query.Parameters.Single(p => p.ParameterName == "c").Value);
        }

        [Fact]
        public void FieldNamesAreQuoted()
        {
            // Dotted names are quoted even inside a function call. Numbers and comma lists pass
            // through unchanged.
            Assert.Equal("`a`.`b`", Factory.FixSqlField("a.b"));
            Assert.Equal("count(`a`.`id`)", Factory.FixSqlField("count(a.id)"));
            Assert.Equal("10", Factory.FixSqlField("10"));
            Assert.Equal("a,b", Factory.FixSqlField("a,b"));
            Assert.Equal("`x`", Factory.FixSqlKeyName(" x "));
            Assert.Equal("''", Factory.FixSqlKeyName("''"));
            Assert.Equal("`a`.`name` AS 'n'", Factory.FixSelectField("a.name as n"));
            Assert.Equal("`a` AS 'n'", Factory.FixSelectField("a n"));
            Assert.Equal("*", Factory.FixSelectField(" * "));
        }

        [Fact]
        public void ConditionsBecomeWhereAndParameters()
        {
            Factory.Add(new Condition("sql.name", "i.NAME"));
            Factory.Add(new Condition("sql.cat", "c.C_NAME", "category"));
            Assert.Contains(Factory.GetConditions(), c => c.ToString()!.Contains("按sql.name筛选"));
            // With Any, siblings are joined by OR. "()" wraps the value as %y%, "!^=" gives NOT
            // LIKE z%, and "{}" splits on fullwidth commas and 、 into IN parameters. The unknown
            // field and the "??" operator produce nothing. The nested All group becomes an AND
            // group in parentheses.
            var filter = new ConditionItem
            {
                Range = ConditionRange.Any,
                Conditions =
                [
                    Item("sql.name", "=", "x"),
                    Item("sql.name", "()", "y"),
                    Item("sql.name", "!^=", "z"),
                    Item("sql.cat", "{}", "a，b、c"),
                    Item("unknown", "=", 1),
                    Item("sql.name", "??", 1),
                    new ConditionItem { Range = ConditionRange.All, Conditions = [Item("sql.name", "!=", "n"), Item("sql.cat", "!{}", "d")] },
                ],
            };
            var (joins, where, parameters) = Factory.BuilderSql(filter, []);
            Assert.Equal("(i.NAME = @p1) OR (i.NAME LIKE @p2) OR (i.NAME NOT LIKE @p3) OR c.C_NAME IN (@p4,@p5,@p6) OR ((i.NAME != @p7) AND c.C_NAME NOT IN (@p8))", where);
            Assert.Equal(["x", "%y%", "z%", "a", "b", "c", "n", "d"], parameters.Select(p => p.Value));
            // The category join is emitted once, although sql.cat is used twice.
            Assert.Equal(["JOIN category ON category.C_ID = i.CATEGORY_ID"], joins);
            // A table already named in the second argument gets no further JOIN.
            Assert.Empty(Factory.BuilderSql(new ConditionItem { Conditions = [Item("sql.cat", "=", 1)] }, ["category"]).Item1);
        }

        [Fact]
        public void ConditionItemsValidate()
        {
            Assert.True(new ConditionItem { Result = 1, Conditions = [Item("f", "=", 1)] }.IsValid());
            Assert.True(new ConditionItem { Conditions = [Item("f", "=", 1)] }.IsValid());
            // The unknown operator "~", a blank field and an empty Conditions list all make the
            // item invalid. A leaf with a null Result fails IsValid(1).
            Assert.False(new ConditionItem { Result = 1, Conditions = [Item("f", "~", 1)] }.IsValid());
            Assert.False(new ConditionItem { Result = 1, Conditions = [Item(" ", "=", 1)] }.IsValid());
            Assert.False(new ConditionItem { Result = 1, Conditions = [] }.IsValid());
            Assert.False(Item("f", "=", null).IsValid(1));
        }
    }
}
