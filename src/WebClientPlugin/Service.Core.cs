/*
 * Holds the state and helpers shared by Service's calls. Server values (version, serial, store
 * domain, language code) are cached in statics and fetched only while empty, and Init clears them.
 * Installed modules are read through WO_InstalledModules procedures via
 * QueryToServer.ExecDbProcSelf and built into CModuleData, with stored database passwords
 * encrypted and decrypted by AES under one fixed key. Web requests go through CWebRequest, and the
 * calling thread blocks until the request reports. Every reply is a hashtable made by internal_Ok
 * or internal_Error, and m_Lock guards the update counters.
 */
namespace WebClientPlugin {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Security.Cryptography;
    using System.Text;
    using lanvaria.Objects;
    using lanvaria.Tcp;

    /// <summary>
    /// Service's state and the helpers its calls share: server values read once, the busy flags of
    /// modules and the counters of module and application updates.
    /// </summary>
    partial class Service {
        /// <summary>
        /// An empty string means the value has not been fetched from the server yet.
        /// </summary>
        static string m_LanvariaVersion = "";
        static string m_LanvariaRegSerial = "";
        static string m_ServiceDomain = "";
        static string m_ServerLangCode = "";
        static Hashtable m_ModuleBusyFlags = new Hashtable();
        /// <summary>
        /// UpdateApplication checks both counters and raises its own while holding this lock.
        /// </summary>
        static object m_Lock = new object();
        static int m_UpdateAppCounter;
        static int m_UpdateModuleCounter;
        // Latin-1 maps each byte to one char and back, so a downloaded package passes through text unchanged.
        static readonly Encoding m_BinaryEncoding = Encoding.GetEncoding("iso-8859-1");

        /// <summary>A new plug-in instance asks the server again for the values kept here.</summary>
        public static void Init(GeneralClass plugin) {
            // Only the cached server values are cleared; the busy flags and the counters keep
            // their values.
            m_LanvariaVersion = "";
            m_LanvariaRegSerial = "";
            m_ServiceDomain = "";
            m_ServerLangCode = "";
        }

        /// <summary>Text for a quoted T-SQL literal.</summary>
        static string GetDbStr(string value) {
            // Doubling each quote keeps the value inside a quoted literal, e.g. it's becomes
            // it''s, and null becomes "".
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>The text for the server's language, else English, else any; "" for null.</summary>
        static string GetLangValue(Hashtable values) {
            if (values == null) return "";
            // GetCurrentLang gives "" when the server has no language, so the lookup repeats on
            // each call until a code arrives.
            if (string.IsNullOrWhiteSpace(m_ServerLangCode)) {
                m_ServerLangCode = QueryToServer.GetCurrentLang();
            }
            // The ?? "" avoids indexing a Hashtable with a null key, which throws.
            string text = Utils.IsNullStringStrict(values[m_ServerLangCode ?? ""], "");
            if (string.IsNullOrEmpty(text)) text = Utils.IsNullStringStrict(values["en"], "");
            // When neither the server's language nor "en" has text, the first non-empty value in
            // the Hashtable's enumeration order is used; e.g. with {"de":"Hallo","en":"Hello"} and
            // server language "fr" the result is "Hello".
            foreach (DictionaryEntry entry in values) {
                if (!string.IsNullOrEmpty(text)) break;
                text = Utils.IsNullStringStrict(entry.Value, "");
            }
            return text;
        }

        /// <summary>
        /// A SHA-256 hash is 32 bytes, so AES runs with a 256-bit key; EncryptPass and DecryptPass
        /// must both use this key.
        /// </summary>
        static readonly byte[] m_PassKey = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("WebClientPlugin module database"));

        /// <summary>Encrypts a module database's password for WO_InstalledModules (Base64 of IV and cipher).</summary>
        static string EncryptPass(string pass) {
            // A new IV on every call makes the same password encrypt differently each time; the
            // 16-byte IV goes first so DecryptPass can read it back. A 5-byte password fills one
            // 16-byte block, so 32 bytes become 44 Base64 characters.
            using (Aes aes = Aes.Create()) {
                aes.Key = m_PassKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(pass);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        static string DecryptPass(string encrypted) {
            // Invalid Base64 or a wrong key or padding throws here, and the exception leaves
            // internal_GetModules too.
            byte[] data = Convert.FromBase64String(encrypted);
            using (Aes aes = Aes.Create()) {
                aes.Key = m_PassKey;
                // BlockSize is 128 bits, so the first 16 bytes are taken as the IV and the rest as
                // cipher.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }

        static EDbModuleExistsResult internal_CheckModuleExistsDB(string moduleId) {
            Hashtable parameters = new Hashtable();
            parameters["@modulecode"] = moduleId;
            DataSet ds;
            if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_InstalledModules_CheckExists @modulecode = @modulecode\r\n", parameters, out ds)
                || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "result") {
                return EDbModuleExistsResult.ErrorQuery;
            }
            return Utils.IsNullBool(ds.Tables[0].Rows[0][0], false) ? EDbModuleExistsResult.Exists : EDbModuleExistsResult.NotExists;
        }

        static EDbModuleExistsResult internal_GetModuleDB(string moduleId, out CModuleData module) {
            module = null;
            List<CModuleData> modules = internal_GetModules(moduleId);
            if (modules == null) return EDbModuleExistsResult.ErrorQuery;
            // The code is matched ignoring case, so a row with a different code gives NotExists
            // rather than a wrong module.
            module = modules.Find(m => string.Equals(m.code, moduleId, StringComparison.OrdinalIgnoreCase));
            return module == null ? EDbModuleExistsResult.NotExists : EDbModuleExistsResult.Exists;
        }

        /// <summary>Null when the module is installed, else the error to return (1118, 1004).</summary>
        static Hashtable internal_FindModule(string moduleId, out CModuleData module) {
            switch (internal_GetModuleDB(moduleId, out module)) {
                case EDbModuleExistsResult.ErrorQuery:
                    return internal_Error(1118, "db error");
                case EDbModuleExistsResult.NotExists:
                    return internal_Error(1004, "module is not installed");
            }
            return null;
        }

        /// <summary>The installed modules (all when moduleId is null); null on a database error.</summary>
        static List<CModuleData> internal_GetModules(string moduleId) {
            Hashtable parameters = new Hashtable();
            // A null moduleId is sent as SQL NULL because ExecDb adds no value item for null.
            parameters["@modulecode"] = moduleId;
            DataSet ds;
            if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_InstalledModules_Get @modulecode = @modulecode\r\n", parameters, out ds) || ds.Tables.Count == 0) {
                return null;
            }
            List<CModuleData> modules = new List<CModuleData>();
            foreach (Hashtable row in internal_TableToList(ds.Tables[0])) {
                CModuleData module = new CModuleData();
                module.code = Utils.IsNullString(row["code"], "");
                module.name = Utils.IsNullString(row["name"], "");
                module.descr = Utils.IsNullString(row["descr"], "");
                module.version = Utils.IsNullString(row["ver"], "");
                module.appversion = Utils.IsNullString(row["appver"], "");
                // A dtcreation that is not a DateTime, such as a NULL column, leaves the field at
                // its default.
                if (row["dtcreation"] is DateTime) module.dtcreation = (DateTime)row["dtcreation"];
                module.dbname = Utils.IsNullString(row["dbname"], "");
                module.dbuserlogin = Utils.IsNullString(row["dbuserlogin"], "");
                string pass = Utils.IsNullString(row["dbuserpass"], "");
                // An empty stored password stays empty without decrypting; any other value must be
                // what EncryptPass produced.
                module.dbuserpass = string.IsNullOrEmpty(pass) ? "" : DecryptPass(pass);
                module.dblastupdatefile = Utils.IsNullString(row["dblastupdatefile"], "");
                module.wwwrelativepath = Utils.IsNullString(row["wwwrelativepath"], "");
                module.manifest = Utils.IsNullString(row["manifest"], "");
                modules.Add(module);
            }
            return modules;
        }

        /// <summary>Drops a module's database and login; true with no query when it has no database.</summary>
        static bool internal_DropModuleDB(string moduleId, string dbLogin, string dbPass, string dbName, string mainDb, string ccDb, string settingsDb) {
            // Returns the database call's success flag; the returned DataSet is not read.
            if (string.IsNullOrEmpty(dbName)) return true;
            Hashtable parameters = new Hashtable();
            parameters["@moduledbuser"] = dbLogin;
            parameters["@moduledbpass"] = dbPass;
            parameters["@moduledbname"] = dbName;
            parameters["@oktelldb"] = mainDb;
            parameters["@oktellccdb"] = ccDb;
            parameters["@oktellsettingsdb"] = settingsDb;
            parameters["@moduleid"] = moduleId;
            DataSet ds;
            return QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_Database_ModuleRemove\r\n    @moduledbuser = @moduledbuser,\r\n    @moduledbpass = @moduledbpass,\r\n    @s_moduledbname = @moduledbname,\r\n    @moduledbname = @moduledbname,\r\n    @oktelldb = @oktelldb,\r\n    @oktellccdb = @oktellccdb,\r\n    @oktellsettingsdb = @oktellsettingsdb,\r\n    @moduleid = @moduleid\r\n", parameters, out ds);
        }

        /// <summary>
        /// Runs a GET through CWebRequest and waits for it. ResponseContent is the body decoded with
        /// the given encoding.
        /// </summary>
        internal static EWebResult internal_MakeWebRequest(string url, int timeoutMs, Encoding encoding, out WaitObject waitObject) {
            // OnResult is the callback that fills Result and signals Done.
            waitObject = new WaitObject();
            Hashtable data = new Hashtable();
            data["id"] = Guid.NewGuid();
            data["url"] = url;
            data["timeoutms"] = timeoutMs;
            // 2: the request is aborted when the timeout passes
            data["waittype"] = 2;
            data["responseencoding"] = encoding.WebName;
            data["regserial"] = m_LanvariaRegSerial;
            CWebRequest request = new CWebRequest();
            request.Start(data, waitObject.OnResult);
            // The wait lasts the request timeout plus 5 seconds, so CWebRequest can report its own
            // timeout first; if nothing arrives, the request is aborted.
            if (!waitObject.Done.WaitOne(timeoutMs + 5000)) {
                request.Abort();
                return EWebResult.TimeoutEvent;
            }
            Hashtable result = waitObject.Result;
            waitObject.ResponseErrorCode = Utils.IsNullInt(result["errorcode"], 0);
            // A missing resultcode counts as 2 and goes to the default branch, e.g. errorcode 404
            // gives HttpError and errorcode 0 gives HttpUndefined.
            switch (Utils.IsNullInt(result["resultcode"], 2)) {
                case 0:
                    // The body arrives Base64-encoded in the result and is decoded by
                    // Crypt.FromB64.
                    waitObject.ResponseContent = Crypt.FromB64(Utils.IsNullString(result["responsecontent"], ""));
                    return EWebResult.Success;
                case 1:
                    return EWebResult.HttpTimeout;
                default:
                    return waitObject.ResponseErrorCode >= 100 && waitObject.ResponseErrorCode < 600 ? EWebResult.HttpError : EWebResult.HttpUndefined;
            }
        }

        public static Hashtable CheckRolePrivilege(Hashtable data) {
            // No module code is passed, so the privilege is checked as it is given; a missing
            // userid becomes Guid.Empty and gives 1001.
            return internal_CheckPrivilege(null, Utils.IsNullString(data["privilege"], ""), Utils.IsNullGuid(data["userid"], Guid.Empty));
        }

        /// <summary>
        /// Asks WO_UserRoles_CheckModulePrivilege whether the user holds a right: the module's own right
        /// when moduleCode is given, else the code as it is. Result 1 and privilegeprovided, or result 0.
        /// </summary>
        static Hashtable internal_CheckPrivilege(string moduleCode, string privilege, Guid userId) {
            if (userId == Guid.Empty || string.IsNullOrWhiteSpace(privilege)) return internal_Error(1001, "invalid parameters");
            Hashtable parameters = new Hashtable();
            parameters["@modulecode"] = moduleCode;
            parameters["@privilegecode"] = privilege;
            parameters["@authorizeduserid"] = userId;
            DataSet ds;
            // The output flag is selected at the end so it comes back as the first column of the
            // only result table.
            string sql = "\r\ndeclare @idprovided bit\r\nexec dbo.WO_UserRoles_CheckModulePrivilege\r\n    @modulecode = @modulecode,\r\n    @privilegecode = @privilegecode,\r\n    @authorizeduserid = @authorizeduserid,\r\n    @idprovided = @idprovided output\r\nselect @idprovided as idprovided\r\n";
            if (!QueryToServer.ExecDbProcSelf(sql, parameters, out ds) || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) {
                return internal_Error(1106, "check privilege error");
            }
            Hashtable ret = internal_Ok();
            ret["privilegeprovided"] = Utils.IsNullBool(ds.Tables[0].Rows[0][0], false);
            return ret;
        }

        /// <summary>Rows as Hashtables keyed by lower-case column names; DBNull as null.</summary>
        static ArrayList internal_TableToList(DataTable table) {
            ArrayList rows = new ArrayList();
            foreach (DataRow row in table.Rows) {
                Hashtable item = new Hashtable();
                foreach (DataColumn column in table.Columns) {
                    // Lower-casing lets callers read row["code"] whatever case the procedure uses;
                    // names that differ only by case collapse to one key, with the last column
                    // winning.
                    item[column.ColumnName.ToLower()] = row.IsNull(column) ? null : row[column];
                }
                rows.Add(item);
            }
            return rows;
        }

        static Hashtable internal_Ok() {
            // An OK reply is an error reply with code 0 and an empty message, then result set to
            // 1.
            Hashtable ret = internal_Error(0, "");
            ret["result"] = 1;
            return ret;
        }

        static Hashtable internal_Error(int error, string errormsg) {
            // Every reply carries result, error and errormsg; callers add their own fields to it.
            Hashtable ret = new Hashtable();
            ret["result"] = 0;
            ret["error"] = error;
            ret["errormsg"] = errormsg;
            return ret;
        }
    }
}
