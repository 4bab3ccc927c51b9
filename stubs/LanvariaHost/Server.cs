// Stand-in for the Lanvaria server: loads the plug-in, answers its queries from a data folder and calls it.
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using lanvaria.Classes;
using lanvaria.Objects;
using WebClientPlugin;

namespace LanvariaHost
{
    public class Server
    {
        readonly Hashtable m_Settings;
        readonly string m_Temp;
        readonly string m_Www;
        readonly string m_Work;
        // Cookies set by HTTP answers, name -> value, sent back with later HTTP calls.
        readonly Hashtable m_Cookies = new Hashtable();

        public Database Db;

        public GeneralClass Plugin { get; private set; }

        public Server(string dataDir)
        {
            dataDir = Path.GetFullPath(dataDir);
            string file = Path.Combine(dataDir, "settings.json");
            if (!File.Exists(file)) throw new FileNotFoundException("settings.json not found in the data folder " + dataDir, file);
            m_Settings = ParserJSON.Parse(File.ReadAllText(file, Encoding.UTF8)) as Hashtable;
            if (m_Settings == null) throw new InvalidDataException(file + " does not hold a JSON object");
            m_Temp = Path.Combine(dataDir, "temp");
            m_Www = Path.Combine(dataDir, "www");
            m_Work = Path.Combine(dataDir, "work");
            Db = new Database(dataDir, m_Settings);

            Plugin = new GeneralClass();
            Plugin.OnQuery += OnQuery;

            // The server's start: the plug-in's database script, then "plug-in started".
            Db.RunScript(Plugin.GetDBUpdate());
            CMapperXmlItemSetCollection start = new CMapperXmlItemSetCollection();
            CMapperXmlItemSet started = new CMapperXmlItemSet();
            started.IdName = "20402";
            start.Add(started);
            Plugin.DoQuery(CMapperXmlItemSetCollection.ToXml("queries", start));
        }

        /// <summary>One PrepareShow call as the server makes it; the decoded JSON result.</summary>
        public Hashtable Call(string method, string json, string login, bool http, string headers, string remoteAddress)
        {
            CMapperXmlItemSetCollection call = new CMapperXmlItemSetCollection();
            CMapperXmlItemSet caller = new CMapperXmlItemSet();
            caller.Name = "caller";
            call.Add(caller);
            if (!string.IsNullOrEmpty(login))
            {
                Hashtable user = FindUser(login);
                if (user == null) throw new ArgumentException("unknown user: " + login);
                caller.Add(CMapperXmlItem.GetItem("userid", Utils.IsNullString(user["id"], "")));
                caller.Add(CMapperXmlItem.GetItem("userlogin", login));
            }
            if (http)
            {
                string lines = (headers ?? "").TrimEnd('\r', '\n');
                if (m_Cookies.Count > 0)
                {
                    ArrayList names = new ArrayList(m_Cookies.Keys);
                    names.Sort(StringComparer.Ordinal);
                    ArrayList pairs = new ArrayList();
                    foreach (string name in names) pairs.Add(name + "=" + m_Cookies[name]);
                    lines += (lines.Length > 0 ? "\r\n" : "") + "Cookie: " + string.Join("; ", (string[])pairs.ToArray(typeof(string)));
                }
                caller.Add(CMapperXmlItem.GetItem("httpaccess", "true"));
                caller.Add(CMapperXmlItem.GetItem("httpheaders", lines));
                caller.Add(CMapperXmlItem.GetItem("httpremoteaddress", remoteAddress ?? ""));
            }

            CMapperXmlItemSet input = new CMapperXmlItemSet();
            input.Name = "input";
            call.Add(input);
            input.SubSets.Add(Parameter("method", method));
            if (json != null) input.SubSets.Add(Parameter("inputdata", Crypt.ToB64(json)));

            CMapperXmlItemSetCollection answer = CMapperXmlItemSetCollection.FromXml(Plugin.PrepareShow(CMapperXmlItemSetCollection.ToXml("input", call)));
            if (answer == null) throw new InvalidDataException("PrepareShow gave no XML");
            string output = null;
            string outHeaders = null;
            for (int i = 0; i < answer.Count; i++)
            {
                if (answer[i].Name == "output")
                    for (int j = 0; j < answer[i].SubSets.Count; j++)
                        if (answer[i].SubSets[j].IdName == "outputdata") output = Item(answer[i].SubSets[j], "paramvalue");
                if (answer[i].Name == "common") outHeaders = Item(answer[i], "httpheaders");
            }
            if (output == null) throw new InvalidDataException("PrepareShow gave no outputdata");
            Hashtable result = ParserJSON.Parse(Crypt.FromB64(output)) as Hashtable;
            if (result == null) throw new InvalidDataException("outputdata is not a JSON object");
            if (outHeaders != null)
            {
                result["httpheaders"] = outHeaders;
                if (http) KeepCookies(outHeaders);
            }
            return result;
        }

        /// <summary>Answers the plug-in's queries, one answer set per query, in order.</summary>
        string OnQuery(string xml)
        {
            CMapperXmlItemSetCollection queries = CMapperXmlItemSetCollection.FromXml(xml);
            CMapperXmlItemSetCollection answers = new CMapperXmlItemSetCollection();
            if (queries != null)
                for (int i = 0; i < queries.Count; i++) answers.Add(Answer(queries[i]));
            return CMapperXmlItemSetCollection.ToXml("answer", answers);
        }

        CMapperXmlItemSet Answer(CMapperXmlItemSet query)
        {
            CMapperXmlItemSet a = new CMapperXmlItemSet();
            a.Name = "answer";
            a.IdName = query.IdName;
            switch (query.IdName)
            {
                case "20501":
                    a.Add(CMapperXmlItem.GetItem("version", Utils.IsNullString(m_Settings["version"], "")));
                    break;
                case "20502":
                    a.Add(CMapperXmlItem.GetItem("serial", Utils.IsNullString(m_Settings["serial"], "")));
                    break;
                case "20503":
                    Hashtable configuration = m_Settings["configuration"] as Hashtable;
                    string key = Item(query, "key");
                    object value = configuration != null && key != null ? configuration[key] : null;
                    if (value != null) a.Add(CMapperXmlItem.GetItem("value", Utils.IsNullString(value, "")));
                    break;
                case "20504":
                    a.Add(CMapperXmlItem.GetItem("temp", m_Temp));
                    a.Add(CMapperXmlItem.GetItem("www", m_Www));
                    a.Add(CMapperXmlItem.GetItem("work", m_Work));
                    break;
                case "20505":
                    a.Add(CMapperXmlItem.GetItem("lang", Utils.IsNullString(m_Settings["language"], "")));
                    break;
                case "20506":
                case "20507":
                    ExecSql(query, a);
                    break;
                case "20508":
                    a.Add(CMapperXmlItem.GetItem("result", "1"));
                    break;
                case "20509":
                    Console.Error.WriteLine("[plugin log {0}] {1}", Item(query, "level"), Item(query, "text"));
                    break;
                case "20510":
                case "20511":
                    // The web client's licence is never granted here.
                    a.Add(CMapperXmlItem.GetItem("result", "0"));
                    a.Add(CMapperXmlItem.GetItem("errormsg", "no license for the web client"));
                    break;
                default:
                    a.Add(CMapperXmlItem.GetItem("result", "0"));
                    a.Add(CMapperXmlItem.GetItem("errormsg", "unknown query"));
                    break;
            }
            return a;
        }

        void ExecSql(CMapperXmlItemSet query, CMapperXmlItemSet a)
        {
            DataSet ds = null;
            string error;
            bool ok;
            try
            {
                Hashtable parameters = new Hashtable();
                for (int i = 0; i < query.SubSets.Count; i++)
                {
                    CMapperXmlItemSet p = query.SubSets[i];
                    parameters[p.IdName] = ToValue(Item(p, "type"), Item(p, "value"));
                }
                string connection = query.IdName == "20507" ? Item(query, "connectionstring") : null;
                ok = Db.Exec(connection, Item(query, "sqltext"), parameters, out ds, out error);
            }
            catch (Exception e)
            {
                ok = false;
                error = e.Message;
            }
            string dataset = "";
            if (ok && ds != null)
            {
                StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
                ds.WriteXml(writer, XmlWriteMode.WriteSchema);
                dataset = writer.ToString();
            }
            a.Add(CMapperXmlItem.GetItem("result", ok ? "1" : "0"));
            a.Add(CMapperXmlItem.GetItem("errormsg", error ?? ""));
            a.Add(CMapperXmlItem.GetItem("dataset", dataset));
        }

        static object ToValue(string type, string value)
        {
            if (value == null) return null;
            switch ((type ?? "").ToLower())
            {
                case "uniqueidentifier": return new Guid(value);
                case "int": return int.Parse(value, CultureInfo.InvariantCulture);
                case "bigint": return long.Parse(value, CultureInfo.InvariantCulture);
                case "float": return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "bit": return Utils.IsNullBool(value, false);
                default: return value;
            }
        }

        Hashtable FindUser(string login)
        {
            ArrayList users = m_Settings["users"] as ArrayList;
            if (users != null)
                foreach (object user in users)
                    if (user is Hashtable && Utils.IsNullString(((Hashtable)user)["login"], null) == login) return (Hashtable)user;
            return null;
        }

        void KeepCookies(string headers)
        {
            foreach (string line in headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!line.StartsWith("Set-Cookie:", StringComparison.OrdinalIgnoreCase)) continue;
                string pair = line.Substring("Set-Cookie:".Length).Split(';')[0].Trim();
                int eq = pair.IndexOf('=');
                if (eq > 0) m_Cookies[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
            }
        }

        static CMapperXmlItemSet Parameter(string id, string value)
        {
            CMapperXmlItemSet set = new CMapperXmlItemSet();
            set.Name = "parameter";
            set.IdName = id;
            set.Add(CMapperXmlItem.GetItem("paramvalue", value));
            return set;
        }

        /// <summary>The value of the first item with that key, or null.</summary>
        static string Item(CMapperXmlItemSet set, string key)
        {
            for (int i = 0; i < set.Count; i++)
                if (set[i].Key == key) return CMapperXmlItem.GetValueName(set[i]);
            return null;
        }
    }
}
