// Stand-in for Sage 100's business object interface: the COM server "ProvideX.Script" that
// src/telsanex.cs drives through DispatchObject (Init, SY_Session, the *_bus objects and their lines).
// Sage 100 is a host program that this machine does not have; this plain replacement keeps only the
// members the service calls and stores what they set in the tables of the stand-in company database,
// through ODBC DSN SOTAMAS90. Sign-in is not rebuilt: any user is accepted.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Sage100StandIn
{
    [ProgId("ProvideX.Script")]
    public class Script
    {
        /// <summary>
        /// The path is ignored and nothing is loaded, whereas the real ProvideX.Script Init sets up
        /// the runtime from the given Sage 100 home folder.
        /// </summary>
        public void Init(string homePath)
        {
        }

        public object NewObject(string name, params object[] args)
        {
            if (name == "SY_Session")
            {
                return new Session();
            }
            if (name.EndsWith("_bus", StringComparison.OrdinalIgnoreCase))
            {
                return new BusinessObject(name.Substring(0, name.Length - 4));
            }
            throw new ArgumentException("Unknown object " + name);
        }
    }

    public class Session
    {
        public string sLastErrorMsg { get { return ""; } }

        /// <summary>
        /// Returns 1 for any user and password, whereas Sage 100 returns 0 for a bad sign-in and
        /// explains why in sLastErrorMsg, which is always empty here.
        /// </summary>
        public int nSetUser(string user, string password) { return 1; }
        public int nSetCompany(string company) { return 1; }
        public int nSetDate(string module, string date) { return 1; }
        public int nSetModule(string module) { return 1; }
        public int nLookupTask(string task) { return 1; }
        public int nSetProgram(int task) { return 1; }
    }

    /// <summary>
    /// Fields of one table, named the Sage way ("CustomerNo$" is the column CustomerNo).
    /// </summary>
    public abstract class TableObject
    {
        protected readonly string table;
        protected readonly Dictionary<string, Type> columns = new Dictionary<string, Type>();
        protected Dictionary<string, object> values = new Dictionary<string, object>();

        protected TableObject(string table)
        {
            this.table = table;
            using (var conn = Open())
            using (var reader = new OdbcCommand("SELECT * FROM " + table + " WHERE 1 = 0", conn).ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    columns[reader.GetName(i)] = reader.GetFieldType(i);
                }
            }
            sLastErrorMsg = "";
        }

        public string sLastErrorMsg { get; protected set; }

        public int nSetValue(string field, object value)
        {
            return Set(values, field, value);
        }

        protected int Set(Dictionary<string, object> record, string field, object value)
        {
            string column = field.TrimEnd('$');
            if (!columns.ContainsKey(column))
            {
                sLastErrorMsg = "The field " + field + " is not in " + table + ".";
                return 0;
            }
            // Sage takes dates as YYYYMMDD text
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            DateTime date;
            if (columns[column] == typeof(DateTime) && DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                text = date.ToString("yyyy-MM-dd");
            }
            record[column] = text;
            return 1;
        }

        protected static OdbcConnection Open()
        {
            var conn = new OdbcConnection("DSN=SOTAMAS90");
            conn.Open();
            return conn;
        }

        protected int Run(Action<OdbcConnection> work)
        {
            try
            {
                using (var conn = Open())
                {
                    work(conn);
                }
                sLastErrorMsg = "";
                return 1;
            }
            catch (Exception ex)
            {
                sLastErrorMsg = ex.Message;
                return 0;
            }
        }

        protected static object Scalar(OdbcConnection conn, string sql, IEnumerable<object> parameters)
        {
            return Command(conn, sql, parameters).ExecuteScalar();
        }

        protected static void Insert(OdbcConnection conn, string table, Dictionary<string, object> record)
        {
            string sql = "INSERT INTO " + table + " (" + string.Join(", ", record.Keys) + ") VALUES (" + string.Join(", ", record.Keys.Select(k => "?")) + ")";
            Command(conn, sql, record.Values).ExecuteNonQuery();
        }

        protected static OdbcCommand Command(OdbcConnection conn, string sql, IEnumerable<object> parameters)
        {
            var cmd = new OdbcCommand(sql, conn);
            foreach (var value in parameters)
            {
                cmd.Parameters.Add(new OdbcParameter { Value = value });
            }
            return cmd;
        }
    }

    /// <summary>
    /// A business object "Name_bus" stands for the table Name; the three with lines stand for a header and a detail table.
    /// </summary>
    public class BusinessObject : TableObject
    {
        private static readonly Dictionary<string, string[]> headerAndLines = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "SO_SalesOrder", new[] { "SO_SalesOrderHeader", "SO_SalesOrderDetail" } },
            { "RA_Return", new[] { "RA_ReturnHeader", "RA_ReturnDetail" } },
            { "AR_CustomerDocuments", new[] { "AR_CustomerDocuments", "AR_CustomerDocumentContacts" } },
        };

        private readonly Dictionary<string, object> keys = new Dictionary<string, object>();

        public BusinessObject(string name) : this(headerAndLines.ContainsKey(name) ? headerAndLines[name] : new[] { name })
        {
        }

        private BusinessObject(string[] tables) : base(tables[0])
        {
            if (tables.Length > 1)
            {
                oLines = new Lines(tables[1]);
            }
        }

        public Lines oLines { get; private set; }

        public int nSetKeyValue(string field, object value)
        {
            return Set(keys, field, value);
        }

        /// <summary>
        /// Always returns 1 and looks nothing up, whereas Sage 100's nSetKey finds the record by
        /// the key values set and returns 2 for a new key and 1 for an existing one. Here, nWrite
        /// decides between insert and update by itself.
        /// </summary>
        public int nSetKey()
        {
            return 1;
        }

        public int nSetValueNoValidate(string field, object value)
        {
            return nSetValue(field, value);
        }

        /// <summary>
        /// Stores the record, replacing the fields of a stored record with the same key values, then the lines written since nAddLine.
        /// </summary>
        public int nWrite()
        {
            return Run(conn =>
            {
                string where = string.Join(" AND ", keys.Keys.Select(k => k + " = ?"));
                if (Convert.ToInt32(Scalar(conn, "SELECT COUNT(*) FROM " + table + " WHERE " + where, keys.Values)) == 0)
                {
                    Insert(conn, table, keys.Concat(values).ToDictionary(p => p.Key, p => p.Value));
                }
                else if (values.Count > 0)
                {
                    string sql = "UPDATE " + table + " SET " + string.Join(", ", values.Keys.Select(k => k + " = ?")) + " WHERE " + where;
                    Command(conn, sql, values.Values.Concat(keys.Values)).ExecuteNonQuery();
                }
                if (oLines != null)
                {
                    oLines.Store(conn, keys);
                }
            });
        }

        public int nGetNextSalesOrderNo(ref string nextNo)
        {
            return NextNo("SalesOrderNo", ref nextNo);
        }

        public int nGetNextRMANo(ref string nextNo)
        {
            return NextNo("RMANo", ref nextNo);
        }

        // one more than the highest number stored, zero-padded to seven digits
        private int NextNo(string column, ref string nextNo)
        {
            string next = null;
            int reval = Run(conn =>
            {
                object max = Scalar(conn, "SELECT MAX(CAST(" + column + " AS INTEGER)) FROM " + table, new object[0]);
                next = ((max is DBNull ? 0 : Convert.ToInt64(max)) + 1).ToString("D7");
            });
            if (reval == 1)
            {
                nextNo = next;
            }
            return reval;
        }
    }

    /// <summary>
    /// The lines of a header: each nAddLine starts a line, nWrite keeps it until the header's nWrite stores it.
    /// </summary>
    public class Lines : TableObject
    {
        private readonly List<Dictionary<string, object>> written = new List<Dictionary<string, object>>();

        public Lines(string table) : base(table)
        {
        }

        public int nAddLine()
        {
            values = new Dictionary<string, object>();
            return 1;
        }

        public int nWrite()
        {
            written.Add(values);
            values = new Dictionary<string, object>();
            return 1;
        }

        internal void Store(OdbcConnection conn, Dictionary<string, object> headerKeys)
        {
            var lineKeys = headerKeys.Where(k => columns.ContainsKey(k.Key)).ToList();
            string where = string.Join(" AND ", lineKeys.Select(k => k.Key + " = ?"));
            int lineNo = Convert.ToInt32(Scalar(conn, "SELECT COUNT(*) FROM " + table + " WHERE " + where, lineKeys.Select(k => k.Value)));
            foreach (var line in written)
            {
                foreach (var key in lineKeys)
                {
                    line[key.Key] = key.Value;
                }
                lineNo++;
                if (columns.ContainsKey("LineSeqNo") && !line.ContainsKey("LineSeqNo"))
                {
                    line["LineSeqNo"] = lineNo.ToString(CultureInfo.InvariantCulture);
                }
                Insert(conn, table, line);
            }
            written.Clear();
        }
    }
}
