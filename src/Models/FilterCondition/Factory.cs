/*
 * Turns a tree of filter items into the parts of a MySQL query: the WHERE text, the JOIN clauses
 * it needs and the bound parameters. Conditions are registered in a static list, and Parse finds
 * each item's Field there by name. It adds that condition's join when it is not already present,
 * then emits a parenthesized comparison whose value goes into a shared parameter list. Nested
 * items recurse and are joined with AND or OR according to their Range. The Fix helpers
 * backtick-quote identifiers and split value lists.
 */
using MySqlConnector;
using net.syreRa.Helper;
using System.Data;
using System.Text.RegularExpressions;

namespace net.syreRa.Models.FilterCondition
{
    public class Factory
    {
        /// <summary>
        /// Static registry shared by every caller. Lookup is by Name with FirstOrDefault, so when
        /// two entries share a name the one added first wins.
        /// </summary>
        private readonly static List<ICondition> conditions = [];
        /// <summary>
        /// Matches a function-call field such as "count(id)": group 1 is the name made of letters
        /// and underscores ("count"), and group 2 is the argument text ("id").
        /// </summary>
        private static Regex regFunc = new(@"^\s*([a-z_]+)\s*?\((.+)\s*\)\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        public static void Add(ICondition item) => conditions.Add(item);
        public static IEnumerable<object> GetConditions() => conditions.Select(c => new { Name = c.Name, Description = c.Description });

        /// <summary>
        /// Items that produce no text are dropped before joining. The top level is not wrapped in
        /// parentheses, while nested groups are.
        /// </summary>
        public static (List<string>, string, IEnumerable<MySqlParameter>) BuilderSql(ConditionItem filter, IEnumerable<string> existsJoinTableList)
        {
            List<string> joinTables = [];
            List<MySqlParameter> parameters = [];
            var operation = filter.Range == ConditionRange.All ? " AND " : " OR ";
            var where = filter.Conditions.Select(c => Parse(c, existsJoinTableList, joinTables, parameters)).Where(s => !string.IsNullOrWhiteSpace(s)).JoinBy(operation);
            return (joinTables, where, parameters);
        }

        /// <summary>
        /// Names come from the current count, so a list of 2 parameters yields "p3". Names stay
        /// distinct only while every step that builds one query appends to the same list.
        /// </summary>
        internal static string GetParameterName(IEnumerable<MySqlParameter> parameters) => $"p{parameters.Count() + 1}";

        internal static string Parse(ConditionItem item, IEnumerable<string> existsJoinTableList, List<string> joinTables, List<MySqlParameter> parameters)
        {
            // A group item ignores its own Field and Operator and only combines its children.
            if (item.Conditions?.Count > 0)
            {
                var innerOperation = item.Range == ConditionRange.All ? " AND " : " OR ";
                var innerWhere = item.Conditions.Select(c => Parse(c, existsJoinTableList, joinTables, parameters)).Where(s => !string.IsNullOrWhiteSpace(s)).JoinBy(innerOperation);
                return $"({innerWhere})";
            }
            // An unknown field yields empty text, which the caller's whitespace filter then
            // discards.
            var condition = conditions.FirstOrDefault(c => c.Name == item.Field);
            if (condition == null)
                return string.Empty;
            if (condition.MustJoin)
            {
                // A join is skipped if its table is already in the caller's query or if the same
                // join text was already collected, so each join appears once.
                if (!existsJoinTableList.Contains(condition.JoinTable) && !joinTables.Contains(condition.GetJoin()))
                    joinTables.Add(condition.GetJoin());
            }
            // This name is used only by the single-value operators; the list operators name their
            // parameters inside GetArray.
            var parameterName = GetParameterName(parameters);
            switch (item.Operator)
            {
                case ">=":
                case "<=":
                case "!=":
                case "<":
                case "=":
                case ">":
                    parameters.Add(new MySqlParameter(parameterName, item.Result));
                    return $"({condition.FieldName} {item.Operator} @{parameterName})";
                // "^=" means starts with: a Result of "ab" binds "ab%".
                case "^=":
                    parameters.Add(new MySqlParameter(parameterName, $"{item.Result}%"));
                    return $"({condition.FieldName} LIKE @{parameterName})";
                case "!^=":
                    parameters.Add(new MySqlParameter(parameterName, $"{item.Result}%"));
                    return $"({condition.FieldName} NOT LIKE @{parameterName})";
                // "()" means contains: a Result of "ab" binds "%ab%".
                case "()":
                    parameters.Add(new MySqlParameter(parameterName, $"%{item.Result}%"));
                    return $"({condition.FieldName} LIKE @{parameterName})";
                case "!()":
                    parameters.Add(new MySqlParameter(parameterName, $"%{item.Result}%"));
                    return $"({condition.FieldName} NOT LIKE @{parameterName})";
                case "{}":// 包含(参数数组)
                    // Only string results are handled; any other type produces no condition. For
                    // the value "a,b" with one existing parameter, this gives "field IN
                    // (@p2,@p3)".
                    if (item.Result is string instr)
                    {
                        var innerParameters = GetArray(instr, parameters);
                        return condition.FieldName + " IN (" + innerParameters.Select(p => "@" + p.ParameterName).JoinBy(",") + ")";
                    }
                    return "";
                case "!{}": // 不包含(参数数组)
                    if (item.Result is string inNstr)
                    {
                        var innerParameters = GetArray(inNstr, parameters);
                        return condition.FieldName + " NOT IN (" + innerParameters.Select(p => "@" + p.ParameterName).JoinBy(",") + ")";
                    }
                    return "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Each value gets its own parameter, typed as a string and named from the growing shared
        /// list, so the names count up as p1, p2 and so on.
        /// </summary>
        public static IEnumerable<MySqlParameter> GetArray(string str, List<MySqlParameter> parameters)
        {
            var fix = FixArrayResult(str);
            List<MySqlParameter> innerParameters = [];
            foreach (var value in fix)
            {
                var param = new MySqlParameter
                {
                    ParameterName = GetParameterName(parameters),
                    Value = value,
                    DbType = DbType.String
                };
                innerParameters.Add(param);
                parameters.Add(param);
            }
            return innerParameters;
        }

        /// <summary>
        /// A value that is already a MySqlParameter keeps its own name and settings. Other values
        /// get a generated name and no explicit DbType.
        /// </summary>
        public static IEnumerable<MySqlParameter> GetArray<T>(IEnumerable<T> list, List<MySqlParameter> parameters)
        {
            List<MySqlParameter> innerParameters = [];
            foreach (var value in list)
            {
                if (value is not MySqlParameter param)
                    param = new MySqlParameter
                    {
                        ParameterName = GetParameterName(parameters),
                        Value = value
                    };
                innerParameters.Add(param);
                parameters.Add(param);
            }
            return innerParameters;
        }

        /// <summary>
        /// These overloads name parameters "KEY" plus count+1, so with 3 parameters already in the
        /// list the new one is "KEY4".
        /// </summary>
        public static MySqlParameter AddParameter(string value, List<MySqlParameter> parameters)
        {
            var param = new MySqlParameter($"KEY{parameters.Count + 1}", value);
            parameters.Add(param);
            return param;
        }
        public static MySqlParameter AddParameter(int value, List<MySqlParameter> parameters)
        {
            var param = new MySqlParameter($"KEY{parameters.Count + 1}", value);
            parameters.Add(param);
            return param;
        }
        public static MySqlParameter AddParameter(decimal value, List<MySqlParameter> parameters)
        {
            var param = new MySqlParameter($"KEY{parameters.Count + 1}", value);
            parameters.Add(param);
            return param;
        }
        public static MySqlParameter AddParameter(DateTime value, List<MySqlParameter> parameters)
        {
            var param = new MySqlParameter($"KEY{parameters.Count + 1}", value);
            parameters.Add(param);
            return param;
        }

        /// <summary>
        /// The literal empty string "''" passes through unchanged. Text that already holds a
        /// backtick is only trimmed, while any other text is trimmed and wrapped, so " id " becomes
        /// "`id`".
        /// </summary>
        public static string FixSqlKeyName(string input)
        {
            if (input == "''")
                return input;
            if (!input.Contains('`'))
                return "`" + input.Trim() + "`";
            return input.Trim();
        }
        public static string FixSqlField(string input)
        {
            // Function calls are rebuilt around a recursively fixed argument, so "count(id)"
            // becomes "count(`id`)".
            var func = regFunc.Match(input);
            if (func.Success)
                return func.Groups[1].Value + "(" + FixSqlField(func.Groups[2].Value) + ")";
            // Comma lists are returned as they are, and numbers such as "1.5" are returned trimmed
            // rather than quoted.
            if (input.Contains(','))
                return input;
            if (!decimal.TryParse(input, out _))
            {
                if (!input.Contains('.'))
                    return FixSqlKeyName(input);
                // Dotted names are quoted part by part, so "t.name" becomes "`t`.`name`".
                return input
                    .Split('.')
                    .Select(FixSqlKeyName)
                    .JoinBy('.');
            }
            return input.Trim();
        }

        public static string FixSelectField(string input)
        {
            input = input.Trim();
            if (input == "*")
                return input;
            // Any text with both parentheses is passed through unquoted.
            if (input.Contains('(') && input.Contains(')'))
                return input;
            if (!input.Contains(' '))
                return FixSqlField(input);

            // An "AS" alias is split first, and a single-space alias is the fallback. "u.name AS
            // nick" gives "`u`.`name` AS 'nick'", and "name n" gives "`name` AS 'n'".
            var split = new Regex(@"\s+AS\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase).Split(input);
            if (split.Length <= 1)
                split = input.Split(' ');
            if (split.Length <= 1)
                return FixSqlField(split.FirstOrDefault() ?? string.Empty);
            return FixSqlField(split[0]) + " AS '" + split[1] + "'";
        }
        /// <summary>
        /// The full-width comma and the enumeration comma count as separators, and colons are
        /// removed. "a，b、c" yields a, b and c. Blank entries are dropped, but the other entries are
        /// not trimmed.
        /// </summary>
        internal static IEnumerable<string> FixArrayResult(string str) => str.Replace('，', ',').Replace('、', ',').Replace(":", "").Split(",").Where(s => !string.IsNullOrWhiteSpace(s));
    }
}
