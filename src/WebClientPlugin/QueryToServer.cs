using System;
using System.Collections;
using System.Data;
using System.IO;
using lanvaria.Classes;
using lanvaria.Objects;

namespace WebClientPlugin
{
    /// <summary>
    /// The plug-in's queries to the server. Each query is an item set named "query" whose IdName
    /// is the query's number; the server answers with one item set of result items. Values for
    /// SQL parameters travel as subsets named "parameter" (IdName "@name", items "type" and
    /// "value", no value for NULL), and a DataSet comes back as its XML with the schema.
    /// </summary>
    static class QueryToServer
    {
        static GeneralClass m_Plugin;

        public static void Init(GeneralClass plugin)
        {
            m_Plugin = plugin;
        }

        public static string GetVersion()
        {
            // 20501: the server's version -> "version"
            return Value(Query("20501"), "version");
        }

        public static string GetSerial()
        {
            // 20502: the server's registration serial -> "serial"
            return Value(Query("20502"), "serial");
        }

        /// <summary>A configuration value of the server; null when it is not set.</summary>
        public static string GetConfigurationValue(string key)
        {
            // 20503: "key" -> "value", absent when unset
            return Value(Query("20503", "key", key), "value");
        }

        /// <summary>The web client's folders: temp, www and work; empty when the server gives none.</summary>
        public static Hashtable GetPath()
        {
            // 20504: -> "temp", "www", "work"
            return Query("20504") ?? new Hashtable();
        }

        public static string GetCurrentLang()
        {
            // 20505: the server's language code -> "lang"
            return Utils.IsNullString(Value(Query("20505"), "lang"), "");
        }

        public static bool ExecDbProcSelf(string sql, out DataSet ds)
        {
            return ExecDbProcSelf(sql, null, out ds);
        }

        /// <summary>Runs SQL on the server's database; parameters map "@name" to a value.</summary>
        public static bool ExecDbProcSelf(string sql, Hashtable parameters, out DataSet ds)
        {
            // 20506: "sqltext" and parameters -> "result", "errormsg", "dataset"
            return ExecDb("20506", null, sql, parameters, out ds);
        }

        public static bool ExecDbProcOther(string connectionString, string sql, out DataSet ds)
        {
            return ExecDbProcOther(connectionString, sql, null, out ds);
        }

        /// <summary>Runs SQL on another database given by its connection string.</summary>
        public static bool ExecDbProcOther(string connectionString, string sql, Hashtable parameters, out DataSet ds)
        {
            // 20507: "connectionstring", "sqltext" and parameters -> "result", "errormsg", "dataset"
            return ExecDb("20507", connectionString, sql, parameters, out ds);
        }

        public static void ReloadPBXSS()
        {
            // 20508: the server reloads its settings and rights
            Query("20508");
        }

        public static void Log(int level, string text)
        {
            // 20509: "level", "text" written to the server's log
            Query("20509", "level", level.ToString(), "text", text);
        }

        /// <summary>The web client's licence; null with an error text when the server refuses.</summary>
        public static string GetLicense(out string error)
        {
            // 20510: -> "result", "errormsg", "license"
            Hashtable reply = Query("20510");
            return Refused(reply, out error) ? null : Value(reply, "license");
        }

        /// <summary>Has the server read the web client's licence again; false with an error text.</summary>
        public static bool ReloadLicense(out string error)
        {
            // 20511: -> "result", "errormsg"
            return !Refused(Query("20511"), out error);
        }

        static bool Refused(Hashtable reply, out string error)
        {
            error = Value(reply, "errormsg");
            if (Utils.IsNullBool(Value(reply, "result"), false)) return false;
            if (string.IsNullOrEmpty(error)) error = "no answer";
            return true;
        }

        static bool ExecDb(string id, string connectionString, string sql, Hashtable parameters, out DataSet ds)
        {
            ds = null;
            CMapperXmlItemSet set = NewQuery(id);
            if (connectionString != null) set.Add(CMapperXmlItem.GetItem("connectionstring", connectionString));
            set.Add(CMapperXmlItem.GetItem("sqltext", sql));
            if (parameters != null)
            {
                set.SubSets.Name = "parameters";
                foreach (DictionaryEntry entry in parameters)
                {
                    CMapperXmlItemSet parameter = new CMapperXmlItemSet();
                    parameter.Name = "parameter";
                    parameter.IdName = (string)entry.Key;
                    parameter.Add(CMapperXmlItem.GetItem("type", SqlTypeName(entry.Value)));
                    if (entry.Value != null)
                        parameter.Add(CMapperXmlItem.GetItem("value", Utils.IsNullString(entry.Value, "")));
                    set.SubSets.Add(parameter);
                }
            }
            Hashtable reply = Send(set);
            if (!Utils.IsNullBool(Value(reply, "result"), false))
            {
                Log(0, string.Format("sql error: {0}", Value(reply, "errormsg")));
                return false;
            }
            string xml = Value(reply, "dataset");
            ds = new DataSet();
            if (!string.IsNullOrEmpty(xml)) ds.ReadXml(new StringReader(xml), XmlReadMode.ReadSchema);
            return true;
        }

        static string SqlTypeName(object value)
        {
            if (value is Guid) return "uniqueidentifier";
            if (value is bool) return "bit";
            if (value is int) return "int";
            if (value is long) return "bigint";
            if (value is double) return "float";
            return "nvarchar";
        }

        static Hashtable Query(string id, params string[] keyValues)
        {
            CMapperXmlItemSet set = NewQuery(id);
            for (int i = 0; i + 1 < keyValues.Length; i += 2) set.Add(CMapperXmlItem.GetItem(keyValues[i], keyValues[i + 1]));
            return Send(set);
        }

        static CMapperXmlItemSet NewQuery(string id)
        {
            CMapperXmlItemSet set = new CMapperXmlItemSet();
            set.Name = "query";
            set.IdName = id;
            return set;
        }

        /// <summary>Sends one query; the first set of the answer as key -> value, or null.</summary>
        static Hashtable Send(CMapperXmlItemSet set)
        {
            if (m_Plugin == null) return null;
            CMapperXmlItemSetCollection query = new CMapperXmlItemSetCollection();
            query.Add(set);
            CMapperXmlItemSetCollection answer = m_Plugin.GenerateOnQuery(query);
            if (answer == null || answer.Count == 0) return null;
            Hashtable result = new Hashtable();
            for (int i = 0; i < answer[0].Count; i++) result[answer[0][i].Key] = CMapperXmlItem.GetValueName(answer[0][i]);
            return result;
        }

        static string Value(Hashtable reply, string key)
        {
            return reply == null ? null : reply[key] as string;
        }
    }
}
