// Stand-in for the Lanvaria server's SQL Server database: answers the procedures the plug-in calls from db.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using lanvaria.Objects;

namespace LanvariaHost
{
    /// <summary>
    /// Imitates the server's database. It runs no T-SQL: in each batch it finds exec calls, declare,
    /// top-level select and create database, and answers the known procedures from small tables
    /// kept in db.json (a Hashtable of ArrayLists of Hashtables). Every text is appended to sql.log.
    /// </summary>
    public class Database
    {
        // The procedures it knows: name, then the parameters it reads ("=value" gives a default).
        // Named arguments not listed here are accepted and ignored.
        static readonly string[] Signatures =
        {
            "WO_InstalledModules_CheckExists @modulecode",
            "WO_InstalledModules_Get @modulecode=null",
            "WO_InstalledModules_Add @modulecode @name @descr='' @ver @appver @creatorid @dbname @dbuserlogin @dbuserpass @dblastupdatefile @wwwrelativepath @manifest",
            "WO_InstalledModules_Update @modulecode @name=null @descr=null @ver=null @appver=null @creatorid=null @dbname=null @dbuserlogin=null @dbuserpass=null @dblastupdatefile=null @wwwrelativepath=null @manifest=null",
            "WO_InstalledModules_Remove @modulecode",
            "WO_Database_ModuleCreate @moduledbuser @moduledbpass @s_moduledbname @moduledbname @moduleid @moduledbfilename=null",
            "WO_Database_ModuleRemove @moduledbuser @moduledbpass @s_moduledbname @moduledbname @moduleid",
            "sp_addlogin @loginame @passwd=null @defdb=master",
            "WO_Database_SetTRUSTWORTHY @dbname",
            "WO_InstalledModules_ObjectTypes_AddUpdate @modulecode @objectcode @objectcodefull @useproject=0",
            "WO_InstalledModules_GetPolicyObjectType @modulecode @objectcode @objecttype",
            "WO_InstalledModules_GetCustomIdByCode @modulecode @customcode",
            "A_Policy_ObjectPrivileges_Clear @objecttype",
            "WO_Policy_ObjectPrivileges_Save @idPrivilege @objType @knot @name @basiccode @fullcode @levelNesting @isBasicType @isPolicyModify @modulecode",
            "A_Policy_ObjectPrivileges_GetAll @objecttype",
            "WO_Policy_ObjectPrivileges_GetAll @modulecode @objecttype=-1 @objecttypecode=null",
            "WO_Policy_ObjectPrivileges_DefaultSave @modulecode @objtype @subjtype @subjid=null @subjeid=null @privilegecode=null",
            "WO_UserRoles_GetEmptyKnotLevel",
            "WO_UserRoles_GetModuleKnotLevel @modulecode",
            "WO_UserRoles_AddRight @idright @knot @name @basiccode @fullcode @modulecode",
            "WO_UserRoles_EnableModuleRights @modulecode @moduleknot @userid",
            "WO_UserRoles_GetModuleSubRights @modulecode",
            "WO_UserRoles_GetModuleRights @modulecode",
            "WO_UserRoles_ClearModuleSubRights @modulecode",
            "WO_UserRoles_CheckModulePrivilege @modulecode=null @privilegecode=null @authorizeduserid @idprovided",
            "WO_Policy_GetSubjectList @modulecode @objecttype=-1 @objecttypecode=null",
            "WO_Policy_Objects_Save @modulecode @objecttype=-1 @objecttypecode @idObject @name @idParentProject=null @actionUserId=null",
            "A_Policy_SubjectPrivileges_Save @idObject @idPrivilege @idSubject @subjType @subjExtraId=null @value",
            "A_Policy_SubjectPrivileges_GetByObject @idObject",
            "WO_Policy_GetObjectsByCode @modulecode=null @objecttypeid=-1 @objecttypecode=null @privilegeid=null @authorizeduserid @idproject=null",
        };
        static readonly Hashtable Procs = IndexSignatures();

        const string TableNames = "modules moduleobjecttypes objecttypes codehash privileges privilegedefaults rights rolerights objects subjectprivileges databases logins";
        const string ModuleColumns = "id:uniqueidentifier code name descr ver appver dtcreation:datetime creatorid:uniqueidentifier dbname dbuserlogin dbuserpass dblastupdatefile wwwrelativepath manifest isenabled:bit";
        const string ModuleTexts = "name descr ver appver dbname dbuserlogin dbuserpass dblastupdatefile wwwrelativepath manifest";
        const string AdminRole = "c39d1c39-a413-42b7-ba83-dbee9fa5fb12";
        // Words that end an exec call instead of being its first bare-word argument.
        const string Keywords = "select exec execute declare set if else begin end use insert update delete create drop alter grant deny revoke return while print open close fetch deallocate with go truncate commit rollback raiserror throw union from where";

        static readonly Encoding Utf8 = new UTF8Encoding(false);

        readonly string m_DbPath;
        readonly string m_LogPath;
        readonly Hashtable m_Settings;
        readonly object m_Lock = new object();
        Hashtable m_Db;
        bool m_Changed;
        bool m_Other;        // the current text runs on another database
        DataSet m_Result;    // the result sets of the current text

        public Database(string dataDir, Hashtable settings)
        {
            m_DbPath = Path.Combine(dataDir, "db.json");
            m_LogPath = Path.Combine(dataDir, "sql.log");
            m_Settings = settings ?? new Hashtable();
            if (File.Exists(m_DbPath))
            {
                m_Db = ParserJSON.Parse(File.ReadAllText(m_DbPath, Utf8)) as Hashtable;
            }
            if (m_Db == null)
            {
                m_Db = new Hashtable();
                foreach (string table in TableNames.Split(' ')) Table(table);
                // The web client's base rights, as the setup script inserts them.
                AddSeedRight("FFBFEF2B-0D4D-4283-9573-769C152E5D18", "500", "Web-client", "wo_general");
                AddSeedRight("5CDB1299-8D30-46B8-983D-9BD9F6289ADD", "500.1", "Install App", "wo_general.installModule");
                AddSeedRight("A8D316EF-C174-4525-90BD-64F79D7B1846", "500.2", "Update App", "wo_general.updateModule");
                AddSeedRight("82A4570B-590F-4D24-9863-8FB6BC7ED5F8", "500.3", "Remove App", "wo_general.removeModule");
                AddSeedRight("7E948BED-CC30-44BA-A54D-0FF891022FDB", "500.4", "Install/update App from file", "wo_general.installFromFile");
                AddSeedRight("21AB014E-1250-4857-9E2C-FB9870E4DB97", "500.5", "Update web-client", "wo_general.updateApplication");
                Save();
            }
        }

        void AddSeedRight(string id, string knot, string name, string code)
        {
            Insert("rights", "id", GuidText(id), "knot", knot, "name", name, "code", code);
        }

        /// <summary>The plug-in's setup script: each batch is logged, none is run.</summary>
        public void RunScript(string text)
        {
            lock (m_Lock)
            {
                foreach (string batch in SqlBatch.Split(text)) Log("server", null, batch);
            }
        }

        /// <summary>
        /// Runs one text on the server's database (connectionString null) or on another one.
        /// False with the error SQL Server would give; else the result sets of all batches in order.
        /// </summary>
        public bool Exec(string connectionString, string sql, Hashtable parameters, out DataSet ds, out string error)
        {
            lock (m_Lock)
            {
                ds = null;
                error = null;
                Log(connectionString ?? "server", parameters, sql);
                m_Result = new DataSet();
                m_Changed = false;
                m_Other = connectionString != null;
                try
                {
                    if (m_Other) Connect(connectionString);
                    foreach (string batch in SqlBatch.Split(sql)) RunBatch(batch, parameters);
                }
                catch (SqlError ex)
                {
                    error = ex.Message;
                    return false;
                }
                finally
                {
                    if (m_Changed) Save();
                }
                ds = m_Result;
                return true;
            }
        }

        void Connect(string connectionString)
        {
            string db = null, login = null, password = null;
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                string value = part.Substring(eq + 1).Trim();
                if (key == "database" || key == "initial catalog") db = value;
                else if (key == "uid" || key == "user id" || key == "userid") login = value;
                else if (key == "pwd" || key == "password") password = value;
            }
            Hashtable row = Find("logins", r => Eq(r["login"], login));
            if (row == null || S(row, "password") != password)
                throw new SqlError(string.Format("Login failed for user '{0}'.", login));
            if (Find("databases", r => Eq(r["name"], db)) == null)
                throw new SqlError(string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", db));
        }

        // ---- Batches

        void RunBatch(string batch, Hashtable parameters)
        {
            ArrayList t = SqlBatch.Tokenize(batch);
            if (IsDefinition(t)) return;
            Hashtable vars = new Hashtable();
            if (parameters != null)
            {
                foreach (DictionaryEntry p in parameters)
                {
                    object value = p.Value is DBNull ? null : p.Value;
                    vars[((string)p.Key).ToLowerInvariant()] = new Variable(value == null ? typeof(string) : value.GetType(), value);
                }
            }
            int depth = 0;
            int i = 0;
            while (i < t.Count)
            {
                SqlToken k = (SqlToken)t[i++];
                if (k.Kind == 'p' && k.Text == "(") depth++;
                else if (k.Kind == 'p' && k.Text == ")") depth--;
                if (k.Kind != 'w') continue;
                // Only exec, declare, top-level select and create database have an effect. Set,
                // insert, update, delete, if/else and rollback are skipped, so both branches of an
                // if run their execs and a rollback undoes nothing, unlike SQL Server.
                switch (k.Text)
                {
                    case "exec":
                    case "execute":
                        i = RunExec(t, i, vars);
                        break;
                    case "declare":
                        i = Declare(t, i, vars);
                        break;
                    case "select":
                        if (depth == 0) i = RunSelect(t, i, vars);
                        break;
                    case "create":
                        if (Tok(t, i).Text == "database" && Tok(t, i + 1).Kind == 'w')
                        {
                            AddDatabase((string)Tok(t, i + 1).Value);
                            i += 2;
                        }
                        break;
                }
            }
        }

        /// <summary>A batch that defines a procedure (or function, trigger) is accepted as it is.</summary>
        static bool IsDefinition(ArrayList t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                SqlToken k = (SqlToken)t[i];
                if (k.Kind != 'w') continue;
                if (k.Text == "sp_executesql") return true;
                if ((k.Text == "create" || k.Text == "alter") && Tok(t, i + 1).Kind == 'w' && IsIn(Tok(t, i + 1).Text, "proc procedure function trigger")) return true;
            }
            return false;
        }

        /// <summary>declare @a type[, @b type]: variables with the value NULL.</summary>
        static int Declare(ArrayList t, int i, Hashtable vars)
        {
            while (Tok(t, i).Kind == 'v')
            {
                string name = Tok(t, i++).Text;
                if (Tok(t, i).Text == "as") i++;
                string type = Tok(t, i).Kind == 'w' ? Tok(t, i++).Text : "";
                if (Tok(t, i).Text == "(") i = SkipParens(t, i);
                vars[name] = new Variable(SqlType(type), null);
                // An initializer, as in declare @a int = 5, is not applied: the variable stays
                // NULL here, whereas SQL Server assigns 5.
                if (Tok(t, i).Text != "," || Tok(t, i + 1).Kind != 'v') break;
                i++;
            }
            return i;
        }

        /// <summary>exec NAME [@p =] value [output], ...: binds the arguments and runs the procedure.</summary>
        int RunExec(ArrayList t, int i, Hashtable vars)
        {
            SqlToken proc = Tok(t, i);
            if (proc.Kind != 'w') return i;    // exec @var, exec (...): dynamic SQL, ignored
            i++;
            ArrayList args = new ArrayList();
            while (true)
            {
                Arg a = new Arg();
                bool named = Tok(t, i).Kind == 'v' && Tok(t, i + 1).Text == "=";
                if (named)
                {
                    a.Name = (string)Tok(t, i).Value;
                    i += 2;
                }
                else if (args.Count == 0 && Tok(t, i).Kind == 'w' && IsIn(Tok(t, i).Text, Keywords))
                {
                    break;
                }
                int next = ParseValue(t, i, vars, a, true);
                if (next < 0)
                {
                    if (named || args.Count > 0) throw new SqlError(string.Format("Incorrect syntax near '{0}'.", Tok(t, i).Value));
                    break;
                }
                i = next;
                if (Tok(t, i).Text == "output" || Tok(t, i).Text == "out")
                {
                    a.Output = true;
                    i++;
                }
                args.Add(a);
                if (Tok(t, i).Text != ",") break;
                i++;
            }
            Call((string)proc.Value, args, vars);
            return i;
        }

        /// <summary>select EXPR [as alias], ... of constants and variables: one result set of one row.
        /// Any other select is ignored.</summary>
        int RunSelect(ArrayList t, int i, Hashtable vars)
        {
            ArrayList items = new ArrayList();
            int j = i;
            while (true)
            {
                Arg a = new Arg();
                j = Operand(t, j, vars, a);
                if (j < 0) return i;
                if (Tok(t, j).Text == "as" && (Tok(t, j + 1).Kind == 'w' || Tok(t, j + 1).Kind == 's'))
                {
                    a.Name = (string)Tok(t, j + 1).Value;
                    j += 2;
                }
                items.Add(a);
                if (Tok(t, j).Text != ",") break;
                j++;
            }
            if (IsIn(Tok(t, j).Text, "from where into union order group =")) return i;
            DataTable table = Result(null);
            object[] values = new object[items.Count];
            int unnamed = 0;
            for (int n = 0; n < items.Count; n++)
            {
                Arg a = (Arg)items[n];
                AddColumn(table, a.Name ?? "Column" + (++unnamed), a.Type);
                values[n] = a.Value;
            }
            AddRow(table, values);
            return j;
        }

        /// <summary>A value, or cast(value as type); -1 when the tokens are something else.</summary>
        static int Operand(ArrayList t, int i, Hashtable vars, Arg a)
        {
            if (Tok(t, i).Text != "cast" || Tok(t, i + 1).Text != "(") return ParseValue(t, i, vars, a, false);
            int j = ParseValue(t, i + 2, vars, a, false);
            if (j < 0 || Tok(t, j).Text != "as" || Tok(t, j + 1).Kind != 'w') return -1;
            a.Type = SqlType(Tok(t, j + 1).Text);
            a.Value = ConvertTo(a.Type, a.Value);
            j += 2;
            if (Tok(t, j).Text == "(") j = SkipParens(t, j);
            return Tok(t, j).Text == ")" ? j + 1 : -1;
        }

        /// <summary>A string, number, NULL, @variable or (words) a bare word taken as a string;
        /// -1 when the token is none of them.</summary>
        static int ParseValue(ArrayList t, int i, Hashtable vars, Arg a, bool words)
        {
            SqlToken k = Tok(t, i);
            if (k.Kind == 'p' && (k.Text == "-" || k.Text == "+") && Tok(t, i + 1).Kind == 'n')
            {
                object n = Tok(t, i + 1).Value;
                if (k.Text == "-") n = n is int ? -(int)n : n is long ? (object)(-(long)n) : -(double)n;
                a.Value = n;
                a.Type = n.GetType();
                return i + 2;
            }
            if (k.Kind == 'v' && !k.Text.StartsWith("@@"))
            {
                Variable v = vars[k.Text] as Variable;
                if (v == null) throw new SqlError(string.Format("Must declare the scalar variable \"{0}\".", k.Value));
                a.Var = k.Text;
                a.Value = v.Value;
                a.Type = v.Type;
                return i + 1;
            }
            if (k.Kind == 'w' && k.Text == "null")
            {
                a.Value = null;
                a.Type = typeof(int);
                return i + 1;
            }
            if (k.Kind == 's' || k.Kind == 'n' || (k.Kind == 'w' && words))
            {
                a.Value = k.Value;
                a.Type = k.Value.GetType();
                return i + 1;
            }
            return -1;
        }

        static int SkipParens(ArrayList t, int i)
        {
            int depth = 0;
            for (; i < t.Count; i++)
            {
                if (Tok(t, i).Text == "(") depth++;
                else if (Tok(t, i).Text == ")" && --depth == 0) return i + 1;
            }
            return i;
        }

        static readonly SqlToken End = new SqlToken('\0', "", "");

        static SqlToken Tok(ArrayList t, int i)
        {
            return i < t.Count ? (SqlToken)t[i] : End;
        }

        static bool IsIn(string word, string list)
        {
            return word.Length > 0 && (" " + list + " ").Contains(" " + word + " ");
        }

        // ---- Calls

        static Hashtable IndexSignatures()
        {
            Hashtable procs = new Hashtable();
            foreach (string signature in Signatures)
            {
                string[] parts = signature.Split(' ');
                procs[parts[0].ToLowerInvariant()] = parts;
            }
            return procs;
        }

        void Call(string name, ArrayList args, Hashtable vars)
        {
            string[] signature = Procs[name.ToLowerInvariant()] as string[];
            if (signature == null)
            {
                // A module's own procedure answers with what it was given; elsewhere unknown ones do nothing.
                if (m_Other) Echo(args);
                return;
            }
            Hashtable a = Bind(signature, args);
            Run(signature[0].ToLowerInvariant(), a);
            foreach (Arg arg in args)
            {
                if (!arg.Output || arg.Var == null) continue;
                Variable v = (Variable)vars[arg.Var];
                v.Value = ConvertTo(v.Type, a[arg.Param]);
            }
        }

        /// <summary>The arguments by parameter name (lower case, without @), defaults filled in.</summary>
        static Hashtable Bind(string[] signature, ArrayList args)
        {
            Hashtable a = new Hashtable();
            for (int n = 0; n < args.Count; n++)
            {
                Arg arg = (Arg)args[n];
                arg.Param = ParamName(arg.Name);
                a[arg.Param] = arg.Value;
            }
            for (int p = 1; p < signature.Length; p++)
            {
                string name = ParamName(signature[p]);
                if (a.ContainsKey(name)) continue;
                int eq = signature[p].IndexOf('=');
                if (eq < 0) throw new SqlError(string.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", signature[0], signature[p]));
                string def = signature[p].Substring(eq + 1);
                int number;
                a[name] = def == "null" ? null : int.TryParse(def, out number) ? (object)number : def.Trim('\'');
            }
            return a;
        }

        static string ParamName(string param)
        {
            int eq = param.IndexOf('=');
            return (eq < 0 ? param : param.Substring(0, eq)).Substring(1).ToLowerInvariant();
        }

        /// <summary>An unknown procedure on another database: one row of the values given.</summary>
        void Echo(ArrayList args)
        {
            DataTable table = Result(null);
            object[] values = new object[args.Count];
            for (int n = 0; n < args.Count; n++)
            {
                Arg arg = (Arg)args[n];
                AddColumn(table, arg.Name == null ? "Column" + (n + 1) : arg.Name.Substring(1).ToLowerInvariant(), arg.Value == null ? typeof(string) : arg.Value.GetType());
                values[n] = arg.Value;
            }
            AddRow(table, values);
        }

        // ---- Procedures

        void Run(string name, Hashtable a)
        {
            string m = S(a, "modulecode");
            switch (name)
            {
                case "wo_installedmodules_checkexists":
                {
                    bool exists = Find("modules", r => Like(r["code"], m) && Utils.IsNullBool(r["isenabled"], false)) != null;
                    AddRow(Result("result:int code"), exists ? 1 : 0, m);
                    break;
                }
                case "wo_installedmodules_get":
                {
                    DataTable t = Result(ModuleColumns);
                    foreach (Hashtable r in Rows("modules", r => Utils.IsNullBool(r["isenabled"], false) && (m == null || Like(r["code"], m)))) AddRowFrom(t, r);
                    break;
                }
                case "wo_installedmodules_add":
                {
                    bool exists = Find("modules", r => Like(r["code"], m)) != null;
                    if (!exists)
                    {
                        Hashtable row = Insert("modules", "id", NewId(), "code", m, "dtcreation", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                            "creatorid", G(a, "creatorid"), "isenabled", true);
                        foreach (string key in ModuleTexts.Split(' ')) row[key] = S(a, key);
                    }
                    AddRow(Result("Column1:int"), exists ? 0 : 1);
                    break;
                }
                case "wo_installedmodules_update":
                {
                    Hashtable row = Find("modules", r => Eq(r["code"], m));
                    if (row != null)
                    {
                        foreach (string key in ModuleTexts.Split(' '))
                        {
                            if (a[key] != null) row[key] = S(a, key);
                        }
                        m_Changed = true;
                    }
                    AddRow(Result("Column1:int"), row != null ? 1 : 0);
                    break;
                }
                case "wo_installedmodules_remove":
                {
                    bool exists = Find("modules", r => Eq(r["code"], m)) != null;
                    if (exists)
                    {
                        Delete("modules", r => Eq(r["code"], m));
                        ArrayList hashes = Rows("codehash", r => Eq(r["modulecode"], m));
                        Delete("rights", r => Any(hashes, h => Eq(h["customid"], r["id"])));
                        foreach (Hashtable r in Rows("moduleobjecttypes", r => Eq(r["modulecode"], m))) RemoveObjectType(S(r, "objectcodefull"));
                        Delete("moduleobjecttypes", r => Eq(r["modulecode"], m));
                        Delete("codehash", r => Eq(r["modulecode"], m));
                    }
                    AddRow(Result("Column1:int"), exists ? 1 : 0);
                    break;
                }
                case "wo_database_modulecreate":
                    AddDatabase(S(a, "moduledbname"));
                    AddLogin(S(a, "moduledbuser"), S(a, "moduledbpass"), S(a, "s_moduledbname"));
                    break;
                case "wo_database_moduleremove":
                    RemoveModuleRights(S(a, "moduleid"));
                    Delete("databases", r => Eq(r["name"], a["moduledbname"]));
                    Delete("logins", r => Eq(r["login"], a["moduledbuser"]));
                    break;
                case "sp_addlogin":
                    AddLogin(S(a, "loginame"), S(a, "passwd"), S(a, "defdb"));
                    break;
                case "wo_installedmodules_objecttypes_addupdate":
                {
                    string code = S(a, "objectcode"), full = S(a, "objectcodefull");
                    Hashtable type = Find("objecttypes", r => Eq(r["name"], full));
                    if (type != null && Find("moduleobjecttypes", r => Eq(r["modulecode"], m) && Eq(r["objectcode"], code)) != null)
                    {
                        AddRow(Result("id:int alreadyexists:int"), type["id"], 1);
                        break;
                    }
                    Insert("moduleobjecttypes", "modulecode", m, "objectcode", code, "objectcodefull", full);
                    if (type == null)
                    {
                        int id = 500;
                        foreach (Hashtable r in Table("objecttypes")) id = Math.Max(id, Utils.IsNullInt(r["id"], 0) + 1);
                        type = Insert("objecttypes", "id", id, "name", full, "useproject", Utils.IsNullBool(a["useproject"], false));
                    }
                    AddRow(Result("id:int alreadyexists:int"), type["id"], 0);
                    break;
                }
                case "wo_installedmodules_getpolicyobjecttype":
                    a["objecttype"] = ResolveType(m, S(a, "objectcode"));
                    break;
                case "wo_installedmodules_getcustomidbycode":
                {
                    DataTable t = Result("customid:uniqueidentifier type:int");
                    foreach (Hashtable r in Rows("codehash", r => Eq(r["modulecode"], m) && Eq(r["customcode"], a["customcode"]))) AddRowFrom(t, r);
                    break;
                }
                case "a_policy_objectprivileges_clear":
                    ClearPrivileges(a["objecttype"]);
                    break;
                case "wo_policy_objectprivileges_save":
                {
                    string id = G(a, "idprivilege"), full = S(a, "fullcode");
                    Hashtable p = Upsert("privileges", r => Eq(r["id"], id));
                    p["id"] = id;
                    p["objtype"] = Utils.IsNullInt(a["objtype"], 0);
                    p["knot"] = S(a, "knot");
                    p["name"] = S(a, "name");
                    p["code"] = full;
                    p["levelnesting"] = Utils.IsNullInt(a["levelnesting"], 0);
                    p["isbasictype"] = Utils.IsNullBool(a["isbasictype"], false);
                    p["ispolicymodify"] = Utils.IsNullBool(a["ispolicymodify"], false);
                    if (Find("codehash", r => Eq(r["modulecode"], m) && Eq(r["customcode"], full)) == null)
                        Insert("codehash", "modulecode", m, "basiccode", S(a, "basiccode"), "customcode", full, "customid", id, "type", 2);
                    break;
                }
                case "a_policy_objectprivileges_getall":
                    PrivilegeTable(a["objecttype"]);
                    break;
                case "wo_policy_objectprivileges_getall":
                    PrivilegeTable(TypeOf(a, "objecttype"));
                    break;
                case "wo_policy_objectprivileges_defaultsave":
                {
                    ArrayList privileges = Rows("privileges", r => Eq(r["objtype"], a["objtype"]));
                    if (a["privilegecode"] == null)
                    {
                        foreach (Hashtable p in privileges) AddDefault(a, p, 0);
                        break;
                    }
                    // The given privilege 1, those of a lower level 1, of a higher level 0.
                    Hashtable hash = Find("codehash", r => Eq(r["modulecode"], m) && Eq(r["customcode"], a["privilegecode"]));
                    Hashtable chosen = hash == null ? null : Find("privileges", r => Eq(r["id"], hash["customid"]));
                    if (chosen == null) break;
                    int level = Utils.IsNullInt(chosen["levelnesting"], 0);
                    foreach (Hashtable p in privileges)
                    {
                        int pLevel = Utils.IsNullInt(p["levelnesting"], 0);
                        if (p == chosen || pLevel != level) AddDefault(a, p, p == chosen || pLevel < level ? 1 : 0);
                    }
                    break;
                }
                case "wo_userroles_getemptyknotlevel":
                {
                    string general = GeneralKnot();
                    DataTable t = Result("knot");
                    if (general == null)
                    {
                        AddRow(t, (object)null);
                        break;
                    }
                    int max = -1;
                    foreach (Hashtable r in Rows("rights", r => IsChildKnot(r["knot"], general)))
                    {
                        int n;
                        if (int.TryParse(S(r, "knot").Substring(general.Length + 1), out n)) max = Math.Max(max, n);
                    }
                    AddRow(t, general + "." + (max < 1000 ? 1000 : max + 1));
                    break;
                }
                case "wo_userroles_getmoduleknotlevel":
                {
                    string general = GeneralKnot();
                    Hashtable right = general == null ? null : Find("rights", r => Eq(r["code"], Wo(m, ".r")) && IsChildKnot(r["knot"], general));
                    AddRow(Result("knot"), right == null ? null : right["knot"]);
                    break;
                }
                case "wo_userroles_addright":
                {
                    string full = S(a, "fullcode");
                    if (Find("codehash", r => Eq(r["modulecode"], m) && Eq(r["customcode"], full)) != null) break;
                    string id = G(a, "idright");
                    if (id == null || id == Guid.Empty.ToString("d")) id = NewId();
                    Insert("rights", "id", id, "knot", S(a, "knot"), "name", S(a, "name"), "code", full);
                    Insert("codehash", "modulecode", m, "basiccode", S(a, "basiccode"), "customcode", full, "customid", id, "type", 1);
                    break;
                }
                case "wo_userroles_enablemodulerights":
                    foreach (Hashtable r in Rows("rights", r => Like(r["code"], Wo(m, ".r%"))))
                    {
                        RoleRight(AdminRole, S(r, "id"), 1);
                        RoleRight(G(a, "userid"), S(r, "id"), 1);
                    }
                    break;
                case "wo_userroles_getmodulesubrights":
                {
                    DataTable t = Result("Id:uniqueidentifier Knot Code");
                    foreach (Hashtable r in Rows("rights", r => Like(r["code"], Wo(m, ".r.%")))) AddRowFrom(t, r);
                    break;
                }
                case "wo_userroles_getmodulerights":
                {
                    DataTable t = Result("Id:uniqueidentifier Knot Name Code");
                    foreach (Hashtable r in Rows("rights", r => Like(r["code"], Wo(m, ".r.%")))) AddRowFrom(t, r);
                    break;
                }
                case "wo_userroles_clearmodulesubrights":
                    Delete("rights", r => Like(r["code"], Wo(m, ".r.%")));
                    Delete("codehash", r => Like(r["customcode"], Wo(m, ".r.%")));
                    AddRow(Result("result:int"), 1);
                    break;
                case "wo_userroles_checkmoduleprivilege":
                {
                    // COALESCE('wo.' + @modulecode + '.r.' + @privilegecode, @privilegecode)
                    string privilege = S(a, "privilegecode");
                    a["idprovided"] = HasRight(G(a, "authorizeduserid"), m != null && privilege != null ? Wo(m, ".r." + privilege) : privilege);
                    break;
                }
                case "wo_policy_getsubjectlist":
                {
                    object type = TypeOf(a, "objecttype");
                    DataTable t = Result("type:int id:uniqueidentifier eid:uniqueidentifier name");
                    if (type == null) break;
                    foreach (Hashtable s in Subjects()) AddRow(t, s["type"], s["id"], s["eid"], s["name"]);
                    break;
                }
                case "wo_policy_objects_save":
                {
                    object type = TypeOf(a, "objecttype");
                    string id = G(a, "idobject");
                    if (type == null || id == null)
                        throw new SqlError(string.Format("Cannot insert the value NULL into column '{0}', table 'A_Policy_Objects'; column does not allow nulls. INSERT fails.", type == null ? "type" : "id"));
                    Hashtable o = Upsert("objects", r => Eq(r["id"], id));
                    o["id"] = id;
                    o["type"] = type;
                    o["name"] = S(a, "name");
                    o["idparentproject"] = G(a, "idparentproject");
                    break;
                }
                case "a_policy_subjectprivileges_save":
                {
                    string obj = G(a, "idobject"), privilege = G(a, "idprivilege"), subject = G(a, "idsubject");
                    int subjType = Utils.IsNullInt(a["subjtype"], 0);
                    if (Find("objects", r => Eq(r["id"], obj)) == null) throw ForeignKey("A_Policy_Objects");
                    if (Find("privileges", r => Eq(r["id"], privilege)) == null) throw ForeignKey("A_Policy_Privileges");
                    Hashtable sp = Upsert("subjectprivileges", r => Eq(r["idobject"], obj) && Eq(r["idprivilege"], privilege) && Eq(r["idsubject"], subject) && Eq(r["subjtype"], subjType));
                    sp["idobject"] = obj;
                    sp["idprivilege"] = privilege;
                    sp["idsubject"] = subject;
                    sp["subjtype"] = subjType;
                    sp["subjextraid"] = G(a, "subjextraid");
                    sp["value"] = Utils.IsNullInt(a["value"], 0);
                    break;
                }
                case "a_policy_subjectprivileges_getbyobject":
                {
                    DataTable t = Result("idobject:uniqueidentifier idprivilege:uniqueidentifier code idsubject:uniqueidentifier subjtype:int subjextraid:uniqueidentifier value:int");
                    foreach (Hashtable sp in Rows("subjectprivileges", r => Eq(r["idobject"], G(a, "idobject"))))
                    {
                        Hashtable p = Find("privileges", r => Eq(r["id"], sp["idprivilege"]));
                        AddRow(t, sp["idobject"], sp["idprivilege"], p == null ? null : p["code"], sp["idsubject"], sp["subjtype"], sp["subjextraid"], sp["value"]);
                    }
                    break;
                }
                case "wo_policy_getobjectsbycode":
                {
                    object type = TypeOf(a, "objecttypeid");
                    string privilege = G(a, "privilegeid");
                    string user = G(a, "authorizeduserid"), project = G(a, "idproject");
                    DataTable t = Result("id:uniqueidentifier type:int name idparentproject:uniqueidentifier");
                    foreach (Hashtable o in Rows("objects", r => Eq(r["type"], type) && (project == null || Eq(r["idparentproject"], project))))
                    {
                        if (Find("subjectprivileges", r => Eq(r["idobject"], o["id"]) && Eq(r["idprivilege"], privilege) && Utils.IsNullInt(r["value"], 0) == 1
                            && IsMember(user, r["idsubject"], r["subjtype"])) != null)
                            AddRowFrom(t, o);
                    }
                    break;
                }
            }
        }

        static SqlError ForeignKey(string table)
        {
            return new SqlError(string.Format("The INSERT statement conflicted with the FOREIGN KEY constraint \"FK_A_Policy_SubjectPrivileges_{0}\". The conflict occurred in database \"lanvaria\", table \"dbo.{0}\", column 'id'.", table));
        }

        /// <summary>The object type id of WO_InstalledModules_GetPolicyObjectType, or NULL.</summary>
        object ResolveType(string module, string code)
        {
            Hashtable link = Find("moduleobjecttypes", r => Eq(r["modulecode"], module) && Eq(r["objectcode"], code));
            string full = link != null ? S(link, "objectcodefull") : code;
            Hashtable type = Find("objecttypes", r => Eq(r["name"], full));
            return type == null ? null : (object)Utils.IsNullInt(type["id"], 0);
        }

        /// <summary>The type given as a number (when &gt;= 0), else resolved from @objecttypecode; NULL when there is no such type.</summary>
        object TypeOf(Hashtable a, string key)
        {
            int type = Utils.IsNullInt(a[key], -1);
            if (type < 0) return ResolveType(S(a, "modulecode"), S(a, "objecttypecode"));
            return Find("objecttypes", r => Eq(r["id"], type)) == null ? null : (object)type;
        }

        void PrivilegeTable(object type)
        {
            DataTable t = Result("id:uniqueidentifier objtype:int knot name code levelNesting:int isBasicType:bit isPolicyModify:bit");
            ArrayList rows = Rows("privileges", r => Eq(r["objtype"], type));
            rows.Sort(Comparer<object>.Create((x, y) => string.Compare(S((Hashtable)x, "knot"), S((Hashtable)y, "knot"), StringComparison.OrdinalIgnoreCase)));
            foreach (Hashtable r in rows) AddRowFrom(t, r);
        }

        void ClearPrivileges(object type)
        {
            ArrayList privileges = Rows("privileges", r => Eq(r["objtype"], type));
            Delete("privilegedefaults", r => Any(privileges, p => Eq(p["id"], r["idprivilege"])));
            Delete("privileges", r => Eq(r["objtype"], type));
        }

        void RemoveObjectType(string name)
        {
            foreach (Hashtable type in Rows("objecttypes", r => Eq(r["name"], name)))
            {
                ClearPrivileges(type["id"]);
                ArrayList objects = Rows("objects", r => Eq(r["type"], type["id"]));
                Delete("subjectprivileges", r => Any(objects, o => Eq(o["id"], r["idobject"])));
                Delete("objects", r => Eq(r["type"], type["id"]));
            }
            Delete("objecttypes", r => Eq(r["name"], name));
        }

        void AddDefault(Hashtable a, Hashtable privilege, int value)
        {
            Insert("privilegedefaults", "idprivilege", privilege["id"], "idsubject", G(a, "subjid"), "subjtype", Utils.IsNullInt(a["subjtype"], 0),
                "subjextraid", G(a, "subjeid"), "value", value);
        }

        string GeneralKnot()
        {
            Hashtable general = Find("rights", r => Eq(r["code"], "wo_general"));
            return general == null ? null : S(general, "knot");
        }

        static bool IsChildKnot(object knot, string parent)
        {
            string k = Utils.IsNullString(knot, "");
            return k.StartsWith(parent + ".", StringComparison.Ordinal) && k.IndexOf('.', parent.Length + 1) < 0;
        }

        void RemoveModuleRights(string module)
        {
            Delete("rights", r => Like(r["code"], Wo(module, ".r")) || Like(r["code"], Wo(module, ".r.%")));
        }

        void RoleRight(string role, string right, int value)
        {
            if (role == null || right == null) return;
            Hashtable row = Upsert("rolerights", r => Eq(r["idrole"], role) && Eq(r["idright"], right));
            row["idrole"] = role;
            row["idright"] = right;
            row["value"] = value;
        }

        void AddDatabase(string name)
        {
            if (name != null && Find("databases", r => Eq(r["name"], name)) == null) Insert("databases", "name", name);
        }

        void AddLogin(string login, string password, string defdb)
        {
            if (login != null && Find("logins", r => Eq(r["login"], login)) == null) Insert("logins", "login", login, "password", password, "defdb", defdb);
        }

        // ---- Users and subjects of settings.json

        ArrayList Subjects()
        {
            return m_Settings["subjects"] as ArrayList ?? new ArrayList();
        }

        /// <summary>The user has the right code in settings, or through the role rights of the database.</summary>
        bool HasRight(string userId, string code)
        {
            Hashtable user = null;
            foreach (object u in m_Settings["users"] as ArrayList ?? new ArrayList())
            {
                if (u is Hashtable && userId != null && GuidText(((Hashtable)u)["id"]) == userId) user = (Hashtable)u;
            }
            if (user == null || code == null) return false;
            if (AnyValue(user["rights"] as ArrayList, c => Eq(c, code))) return true;
            Hashtable right = Find("rights", r => Eq(r["code"], code));
            return right != null && Find("rolerights", r => Eq(r["idrole"], userId) && Eq(r["idright"], right["id"]) && Utils.IsNullInt(r["value"], 0) == 1) != null;
        }

        /// <summary>The user belongs to the settings subject of that id and type.</summary>
        bool IsMember(string userId, object subjectId, object subjectType)
        {
            foreach (Hashtable s in Subjects())
            {
                if (GuidText(s["id"]) != GuidText(subjectId) || !Eq(s["type"], subjectType)) continue;
                if (GuidText(s["id"]) == userId || AnyValue(s["users"] as ArrayList, u => GuidText(u) == userId)) return true;
            }
            return false;
        }

        // ---- Tables

        ArrayList Table(string name)
        {
            ArrayList rows = m_Db[name] as ArrayList;
            if (rows == null) m_Db[name] = rows = new ArrayList();
            return rows;
        }

        ArrayList Rows(string table, Func<Hashtable, bool> match)
        {
            ArrayList found = new ArrayList();
            foreach (Hashtable r in Table(table))
            {
                if (match(r)) found.Add(r);
            }
            return found;
        }

        Hashtable Find(string table, Func<Hashtable, bool> match)
        {
            foreach (Hashtable r in Table(table))
            {
                if (match(r)) return r;
            }
            return null;
        }

        Hashtable Insert(string table, params object[] keyValues)
        {
            Hashtable row = new Hashtable();
            for (int i = 0; i + 1 < keyValues.Length; i += 2) row[keyValues[i]] = keyValues[i + 1];
            Table(table).Add(row);
            m_Changed = true;
            return row;
        }

        /// <summary>The matching row, or a new empty one added to the table.</summary>
        Hashtable Upsert(string table, Func<Hashtable, bool> match)
        {
            Hashtable row = Find(table, match);
            if (row == null) Table(table).Add(row = new Hashtable());
            m_Changed = true;
            return row;
        }

        void Delete(string table, Func<Hashtable, bool> match)
        {
            ArrayList rows = Table(table);
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (!match((Hashtable)rows[i])) continue;
                rows.RemoveAt(i);
                m_Changed = true;
            }
        }

        static bool Any(ArrayList list, Func<Hashtable, bool> match)
        {
            if (list == null) return false;
            foreach (object item in list)
            {
                if (item is Hashtable && match((Hashtable)item)) return true;
            }
            return false;
        }

        static bool AnyValue(ArrayList list, Func<object, bool> match)
        {
            if (list == null) return false;
            foreach (object item in list)
            {
                if (match(item)) return true;
            }
            return false;
        }

        void Save()
        {
            ParserJSON.UseIndents = true;
            try
            {
                File.WriteAllText(m_DbPath, ParserJSON.GetString(m_Db), Utf8);
            }
            finally
            {
                ParserJSON.UseIndents = false;
            }
        }

        void Log(string target, Hashtable parameters, string text)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("-- {0} {1}\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), target);
            if (parameters != null)
            {
                foreach (DictionaryEntry p in parameters)
                    sb.AppendFormat("-- {0} = {1}\n", p.Key, p.Value is string ? "'" + p.Value + "'" : Utils.IsNullString(p.Value, "NULL"));
            }
            sb.Append(text).Append('\n');
            File.AppendAllText(m_LogPath, sb.ToString(), Utf8);
        }

        // ---- Values

        static string S(Hashtable row, string key)
        {
            return Utils.IsNullString(row[key], null);
        }

        /// <summary>A value as a Guid in "d" form, or null.</summary>
        static string G(Hashtable row, string key)
        {
            return GuidText(row[key]);
        }

        static string GuidText(object value)
        {
            Guid g;
            return Guid.TryParse(Utils.IsNullString(value, "").Trim(), out g) ? g.ToString("d") : null;
        }

        static string NewId()
        {
            return Guid.NewGuid().ToString("d");
        }

        /// <summary>'wo.' + module + tail; NULL when the module is NULL, as in T-SQL.</summary>
        static string Wo(string module, string tail)
        {
            return module == null ? null : "wo." + module + tail;
        }

        /// <summary>Equality of two non-NULL values as text, case-insensitive.</summary>
        static bool Eq(object a, object b)
        {
            string x = Utils.IsNullString(a, null), y = Utils.IsNullString(b, null);
            return x != null && y != null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>T-SQL LIKE with % and _, case-insensitive.</summary>
        static bool Like(object value, string pattern)
        {
            string s = Utils.IsNullString(value, null);
            if (s == null || pattern == null) return false;
            // Brackets are taken literally, so [a-c] matches only that text, unlike SQL Server's
            // LIKE, where it is a character range.
            string regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(s, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        static Type SqlType(string name)
        {
            switch (name)
            {
                case "bit": return typeof(bool);
                case "int": case "smallint": case "tinyint": return typeof(int);
                case "bigint": return typeof(long);
                case "uniqueidentifier": return typeof(Guid);
                case "datetime": case "datetime2": case "date": case "smalldatetime": return typeof(DateTime);
                case "float": case "real": case "decimal": case "numeric": case "money": return typeof(double);
                default: return typeof(string);
            }
        }

        /// <summary>A value as the given type (NULL stays null).</summary>
        static object ConvertTo(Type type, object value)
        {
            if (value == null || value is DBNull) return null;
            if (type == typeof(string)) return Utils.IsNullString(value, null);
            if (type == typeof(bool)) return Utils.IsNullBool(value, false);
            if (type == typeof(int)) return value is bool ? ((bool)value ? 1 : 0) : Utils.IsNullInt(value, 0);
            if (type == typeof(long)) return (long)Utils.IsNullDouble(value, 0);
            if (type == typeof(double)) return Utils.IsNullDouble(value, 0);
            if (type == typeof(Guid))
            {
                string g = GuidText(value);
                return g == null ? null : (object)new Guid(g);
            }
            if (type == typeof(DateTime))
            {
                DateTime d;
                if (value is DateTime) return value;
                return DateTime.TryParse(Utils.IsNullString(value, ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) ? (object)d : null;
            }
            return value;
        }

        // ---- Result sets

        /// <summary>A new result set; columns as "name[:sqltype] ...", nvarchar by default.</summary>
        DataTable Result(string columns)
        {
            int n = m_Result.Tables.Count;
            DataTable t = m_Result.Tables.Add(n == 0 ? "Table" : "Table" + n);
            if (columns == null) return t;
            foreach (string column in columns.Split(' '))
            {
                int colon = column.IndexOf(':');
                AddColumn(t, colon < 0 ? column : column.Substring(0, colon), SqlType(colon < 0 ? "" : column.Substring(colon + 1)));
            }
            return t;
        }

        static void AddColumn(DataTable t, string name, Type type)
        {
            string unique = name;
            for (int k = 1; t.Columns.Contains(unique); k++) unique = name + k;
            t.Columns.Add(unique, type);
        }

        static void AddRow(DataTable t, params object[] values)
        {
            DataRow row = t.NewRow();
            for (int i = 0; i < t.Columns.Count; i++) row[i] = ConvertTo(t.Columns[i].DataType, values[i]) ?? DBNull.Value;
            t.Rows.Add(row);
        }

        /// <summary>A row of a table, its columns found by lower-case name.</summary>
        static void AddRowFrom(DataTable t, Hashtable source)
        {
            object[] values = new object[t.Columns.Count];
            for (int i = 0; i < values.Length; i++) values[i] = source[t.Columns[i].ColumnName.ToLowerInvariant()];
            AddRow(t, values);
        }
    }
}
