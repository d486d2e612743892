// Stand-in for the Matrix42 host's data layer (update4u.SPS.DataLayer): not the real product.
// The host's database is a DataSet, one table per class name, loaded from a JSON file. Its columns are named by
// the ASQL paths and aliases that the extension reads; an ASQL where clause is evaluated by DataTable.Select
// after every path is put in brackets.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace update4u.SPS.DataLayer
{
    /// <summary>The host's database.</summary>
    public static class SPSDatabase
    {
        public static DataSet Data { get; set; } = new DataSet();

        public static void Load(string jsonFile) => Data = JsonConvert.DeserializeObject<DataSet>(File.ReadAllText(jsonFile));

        internal static DataTable Table(Guid classId) =>
            Data.Tables.Cast<DataTable>().FirstOrDefault(table => SPSDataEngineSchemaReader.ClassGetIDFromName(table.TableName) == classId);
    }

    public static class SPSDataEngineSchemaReader
    {
        /// <summary>A stable id for each class name.</summary>
        public static Guid ClassGetIDFromName(string className)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(className)));
            }
        }
    }

    public enum ColumnSelectOption { SelectedColumns }

    public class FragmentRequestBase
    {
        private static readonly Regex Token = new Regex(@"'(?:[^']|'')*'|\[(?<name>[^\]]*)\]|(?<path>[A-Za-z_]\w*(?:\(\w+\))?(?:\.[A-Za-z_]\w*(?:\(\w+\))?)*)");
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "AND", "OR", "NOT", "IN", "IS", "NULL", "LIKE", "TRUE", "FALSE" };
        private static readonly Regex Alias = new Regex(@"^(?<expr>.*)\s+as\s+(?<alias>[\w-]+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly Guid classId;
        private readonly string columns;
        private readonly List<FragmentRequestExtensionLanguage> extensions = new List<FragmentRequestExtensionLanguage>();

        public FragmentRequestBase(Guid classId, ColumnSelectOption option, string columns)
        {
            this.classId = classId;
            this.columns = columns;
        }

        public string Where { get; set; }

        public DataSet DataSet { get; private set; }

        public void AddExtension(FragmentRequestExtensionLanguage extension) => extensions.Add(extension);

        /// <summary>Fills Tables[0] with the selected rows and one table per extension.</summary>
        public void Load()
        {
            DataSet = new DataSet();
            DataTable fragments = SimpleLoad(classId, columns, Where);
            DataSet.Tables.Add(fragments);
            foreach (var extension in extensions)
            {
                DataSet.Tables.Add(extension.Load(SPSDatabase.Table(classId)?.TableName, fragments));
            }
        }

        /// <summary>The class's rows that <paramref name="where"/> selects, with the listed columns.</summary>
        public static DataTable SimpleLoad(Guid classId, string columns, string where)
        {
            DataTable source = SPSDatabase.Table(classId)?.Copy() ?? new DataTable();
            var referenced = new List<string>();
            string filter = Token.Replace(where ?? string.Empty, match =>
            {
                string name = match.Groups["name"].Success ? match.Groups["name"].Value : match.Groups["path"].Value;
                if (name.Length == 0 || Keywords.Contains(name))
                {
                    return match.Value;
                }
                referenced.Add(name);
                return "[" + name + "]";
            });
            foreach (string name in referenced.Where(name => !source.Columns.Contains(name)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                source.Columns.Add(name, typeof(string));
            }

            var result = new DataTable(source.TableName) { Locale = CultureInfo.InvariantCulture };
            var sources = new List<DataColumn>();
            foreach (string column in SplitColumns(columns))
            {
                Match alias = Alias.Match(column);
                string expression = (alias.Success ? alias.Groups["expr"].Value : column).Trim().Trim('[', ']');
                string name = alias.Success ? alias.Groups["alias"].Value : expression;
                DataColumn found = source.Columns[name] ?? source.Columns[expression];
                sources.Add(found);
                result.Columns.Add(name, found?.DataType ?? typeof(object));
            }
            foreach (DataRow row in source.Select(filter))
            {
                result.Rows.Add(sources.Select(column => column == null ? DBNull.Value : row[column]).ToArray());
            }
            return result;
        }

        /// <summary>Splits a column list at the commas outside parentheses and quotes.</summary>
        private static IEnumerable<string> SplitColumns(string columns)
        {
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < columns.Length; i++)
            {
                char c = columns[i];
                if (c == '\'') quoted = !quoted;
                else if (!quoted && c == '(') depth++;
                else if (!quoted && c == ')') depth--;
                else if (!quoted && depth == 0 && c == ',')
                {
                    yield return columns.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }
            yield return columns.Substring(start).Trim();
        }
    }

    /// <summary>Asks for the translations of the loaded fragments: table "&lt;class&gt;Language" with Owner, Name and LCID.</summary>
    public class FragmentRequestExtensionLanguage
    {
        private readonly List<int> cultures = new List<int>();

        public void AddCultureRequest(CultureInfo culture) => cultures.Add(culture.LCID % 1024);

        internal DataTable Load(string className, DataTable fragments)
        {
            var result = new DataTable(className + "Language");
            result.Columns.Add("Owner", typeof(Guid));
            result.Columns.Add("Name", typeof(string));
            result.Columns.Add("LCID", typeof(int));
            DataTable translations = className == null ? null : SPSDatabase.Data.Tables[className + "Language"];
            if (translations == null || !fragments.Columns.Contains("Id"))
            {
                return result;
            }

            var owners = new HashSet<string>(fragments.Rows.Cast<DataRow>().Select(row => Convert.ToString(row["Id"])), StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in translations.Rows)
            {
                int lcid = Convert.ToInt32(row["LCID"]);
                if (owners.Contains(Convert.ToString(row["Owner"])) && cultures.Contains(lcid))
                {
                    result.Rows.Add(Guid.Parse(Convert.ToString(row["Owner"])), row["Name"], lcid);
                }
            }
            return result;
        }
    }

    public static class ObjectBroker
    {
        /// <summary>The class's row with that ID, changed in place.</summary>
        public static DataRow GetFragment(Guid classId, Guid id) =>
            SPSDatabase.Table(classId)?.Rows.Cast<DataRow>().FirstOrDefault(row => string.Equals(Convert.ToString(row["ID"]), id.ToString(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only accepts the row's changes in memory and ignores classId; unlike the host's data
        /// layer, nothing is stored beyond the loaded DataSet, so edits end with the process.
        /// </summary>
        public static void UpdateFragment(Guid classId, DataRow fragment) => fragment.AcceptChanges();
    }
}

namespace update4u.SPS.DataLayer.Transaction
{
    public enum SPSTransactionScopeOption { Required }

    public class SPSTransactionOptions
    {
        public SPSTransactionOptions(System.Data.IsolationLevel isolationLevel) { }
    }

    /// <summary>The in-memory database has no transactions: the scope only marks where the host's would be.</summary>
    public class SPSTransactionScope : IDisposable
    {
        public SPSTransactionScope(SPSTransactionScopeOption option, SPSTransactionOptions options) { }

        public void Complete() { }

        public void Dispose() { }
    }
}
