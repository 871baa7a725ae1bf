// A stand-in for SQL Server: its T-SQL side. IF/ELSE and BEGIN/END are evaluated here; every other
// statement is rewritten where T-SQL and SQLite differ and is run by SQLite on the client's own
// connection, with the catalog views answered from sqlite_master.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs T-SQL on SQLite after a fixed set of regex rewrites. Unlike SQL Server, only IF, ELSE
    /// and BEGIN ... END are handled as control flow, and any other T-SQL that SQLite lacks is left
    /// for SQLite to reject. The catalog views give names only, with every schema as dbo.
    /// </summary>
    static class TSql
    {
        static readonly string[] Statements = { "BEGIN", "SELECT", "CREATE", "INSERT" };

        static readonly (Regex Pattern, string Replacement)[] Rewrites =
        {
            (new Regex(@"\bN'"), "'"),
            (new Regex(@"\[dbo\]\.|\bdbo\.(?=sysobjects)"), ""),
            (new Regex(@"\b(sys|INFORMATION_SCHEMA)\."), "$1_"),
            (new Regex(@"\+(?=\s*')|(?<='\s*)\+"), "||"),
            (new Regex(@"\(max\)|\b(NON)?CLUSTERED\b|\bWITH \([^)]*\)"), ""),
            // T-SQL takes a table constraint straight after a column, without a comma.
            (new Regex(@"(?<![,(]\s*)\bCONSTRAINT\b"), ", CONSTRAINT"),
            // An identity column keeps its declared type and takes the row's rowid.
            (new Regex(@"CREATE TABLE \[(\w+)\] \((\[\w+\]) (\[\w+\]) IDENTITY\(1,1\) NOT NULL(.*)", RegexOptions.Singleline),
                "CREATE TABLE [$1] ($2 $3$4;\nCREATE TRIGGER [identity_$1] AFTER INSERT ON [$1] BEGIN UPDATE [$1] SET $2 = NEW.rowid WHERE rowid = NEW.rowid; END"),
            (new Regex(@"\bINSERT (?=\[)"), "INSERT INTO "),
            (new Regex(@"(\bVALUES \([^)]*\))\s*(?=SELECT)"), "$1;"),
            (new Regex("@@ROWCOUNT"), "changes()"),
            (new Regex(@"\bscope_identity\(\)"), "last_insert_rowid()"),
        };

        public static void Prepare(SqliteConnection db, string database)
        {
            db.CreateFunction("db_name", () => database);
            // db_id gives 1 for the served database and null for any other name, master included,
            // where SQL Server gives master 1.
            db.CreateFunction("db_id", (string name) => string.Equals(name, database, StringComparison.OrdinalIgnoreCase) ? 1 : (int?)null);
            // serverproperty answers only EngineEdition, with 3; every other property gives null
            // here, though SQL Server answers many.
            db.CreateFunction("serverproperty", (string name) => name == "EngineEdition" ? 3 : (int?)null);
            Execute(db, @"CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, 1 AS uid FROM main.sqlite_master WHERE type IN ('table', 'view');
                CREATE TEMP VIEW sys_tables AS SELECT name FROM main.sqlite_master WHERE type = 'table';
                CREATE TEMP VIEW sys_views AS SELECT name FROM main.sqlite_master WHERE type = 'view';
                CREATE TEMP VIEW sys_indexes AS SELECT name FROM main.sqlite_master WHERE type = 'index';
                CREATE TEMP VIEW sys_databases AS SELECT db_name() AS name;
                CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM main.sqlite_master WHERE type IN ('table', 'view');",
                new Dictionary<string, object>(), reader => { });
        }

        /// <summary>
        /// Runs a batch, handing the reader of each statement that SQLite runs to emit.
        /// </summary>
        public static void Run(SqliteConnection db, string sql, IDictionary<string, object> args, Action<SqliteDataReader> emit)
        {
            var words = TopWords(sql);
            int from = 0;
            for (int w = 0; w < words.Count; w++)
            {
                if (words[w].Word != "IF")
                {
                    continue;
                }
                Execute(db, sql[from..words[w].At], args, emit);
                int then = words.FindIndex(w + 1, x => Statements.Contains(x.Word));
                using var condition = Command(db, "SELECT " + sql[(words[w].At + 2)..words[then].At], args);
                bool holds = Convert.ToInt64(condition.ExecuteScalar()) == 1;
                var (body, next) = Branch(sql, words, then);
                if (next < words.Count && words[next].Word == "ELSE")
                {
                    var (otherwise, afterElse) = Branch(sql, words, next + 1);
                    body = holds ? body : otherwise;
                    next = afterElse;
                }
                else if (!holds)
                {
                    body = "";
                }
                Run(db, body, args, emit);
                from = next < words.Count ? words[next].At : sql.Length;
                w = next - 1;
            }
            Execute(db, sql[from..], args, emit);
        }

        /// <summary>
        /// The statement or BEGIN ... END block starting at word k, and the index of the word after it.
        /// </summary>
        static (string Body, int Next) Branch(string sql, List<(int At, string Word)> words, int k)
        {
            if (words[k].Word == "BEGIN")
            {
                int end = words.FindIndex(k + 1, x => x.Word == "END");
                return (sql[(words[k].At + 5)..words[end].At], end + 1);
            }
            int stop = words.FindIndex(k + 1, x => x.Word is "ELSE" or "IF");
            stop = stop < 0 ? words.Count : stop;
            return (sql[words[k].At..(stop < words.Count ? words[stop].At : sql.Length)], stop);
        }

        /// <summary>
        /// The words outside brackets, quotes, parentheses and BEGIN/CASE ... END, with their positions.
        /// </summary>
        static List<(int At, string Word)> TopWords(string sql)
        {
            var words = new List<(int, string)>();
            int level = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[')
                {
                    i = sql.IndexOf(c == '[' ? ']' : '\'', i + 1);
                    if (i < 0) break;
                }
                else if (c == '(' || c == ')')
                {
                    level += c == '(' ? 1 : -1;
                }
                else if (char.IsLetter(c) && (i == 0 || !IsWordChar(sql[i - 1])))
                {
                    int start = i;
                    while (i + 1 < sql.Length && IsWordChar(sql[i + 1])) i++;
                    string word = sql[start..(i + 1)].ToUpperInvariant();
                    level -= word == "END" ? 1 : 0;
                    if (level == 0) words.Add((start, word));
                    level += word is "BEGIN" or "CASE" ? 1 : 0;
                }
            }
            return words;
        }

        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@';

        static void Execute(SqliteConnection db, string sql, IDictionary<string, object> args, Action<SqliteDataReader> emit)
        {
            if (string.IsNullOrWhiteSpace(sql)) return;
            using var command = Command(db, sql, args);
            using var reader = command.ExecuteReader();
            emit(reader);
        }

        /// <summary>
        /// Datetimes are stored as sortable text.
        /// </summary>
        static SqliteCommand Command(SqliteConnection db, string sql, IDictionary<string, object> args)
        {
            foreach (var (pattern, replacement) in Rewrites) sql = pattern.Replace(sql, replacement);
            var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in args)
            {
                command.Parameters.AddWithValue(name, value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : value ?? DBNull.Value);
            }
            return command;
        }
    }
}
