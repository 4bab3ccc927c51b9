/*
 * Opens a module's object to anyone who has its password. The settings of each object are kept as
 * a JSON file under the work folder, with the password stored only as a salted PBKDF2 hash.
 * PublicAccessLogin checks the password, keeps a random token in m_PublicSessions, and returns it
 * as a cookie through the internal_OutHttpHeadersRN key. ExecModuleDbProc reads that cookie from
 * the request headers to allow HTTP calls. It then runs the named procedure on the module's own
 * database, using a connection string derived from the server's.
 */
namespace WebClientPlugin {
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using lanvaria.Objects;

    /// <summary>
    /// Public access to a module's objects: an object can be opened to anyone who knows its
    /// password; a login gives a session cookie with which HTTP calls may run the module's
    /// database procedures.
    /// </summary>
    partial class Service {
        /// <summary>Session token -> module id.</summary>
        static readonly Hashtable m_PublicSessions = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// A letter or underscore, then letters, digits or underscores: GetItems and p_1 match,
        /// while 1x and a-b do not.
        /// </summary>
        static readonly Regex m_PlainName = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>
        /// Only enabled is returned; salt and hash stay in the file.
        /// </summary>
        public static Hashtable GetObjectPublicAccessSettings(Hashtable data) {
            string file;
            Hashtable error = internal_GetPublicAccessFile(data, out file);
            if (error != null) return error;
            // A missing file reads as empty, so enabled defaults to false.
            Hashtable stored = internal_ReadPublicAccess(file);
            Hashtable settings = new Hashtable();
            settings["enabled"] = Utils.IsNullBool(stored["enabled"], false);
            Hashtable ret = internal_Ok();
            ret["settings"] = settings;
            return ret;
        }

        /// <summary>settings: enabled, and password (kept as a hash; none keeps the old one).</summary>
        public static Hashtable SetObjectPublicAccessSettings(Hashtable data) {
            string file;
            Hashtable error = internal_GetPublicAccessFile(data, out file);
            Hashtable settings = data["settings"] as Hashtable;
            // A path error takes precedence over missing settings.
            if (error != null || settings == null) return error ?? internal_Error(1001, "invalid parameters");
            // Stored values are read first, so the hash survives a call that sends no password.
            Hashtable stored = internal_ReadPublicAccess(file);
            stored["enabled"] = Utils.IsNullBool(settings["enabled"], false);
            string password = Utils.IsNullString(settings["password"], "");
            // Each new password gets a fresh 16-byte random salt, so the same password stored
            // twice gives different hashes.
            if (password.Length > 0) {
                byte[] salt = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                    rng.GetBytes(salt);
                }
                stored["salt"] = Convert.ToBase64String(salt);
                stored["hash"] = internal_HashPassword(password, salt);
            }
            try {
                // Creates PublicAccess\{moduleid} on first save; any file error returns 1012 with
                // the exception's message.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, ParserJSON.GetString(stored), Encoding.UTF8);
            } catch (Exception ex) {
                return internal_Error(1012, string.Format("file access error: {0}", ex.Message));
            }
            return internal_Ok();
        }

        /// <summary>
        /// moduleid, idobject, password: when the object is open and the password matches, a new
        /// session whose cookie goes out in internal_OutHttpHeadersRN.
        /// </summary>
        public static Hashtable PublicAccessLogin(Hashtable data) {
            string file;
            Hashtable error = internal_GetPublicAccessFile(data, out file);
            if (error != null) return error;
            Hashtable stored = internal_ReadPublicAccess(file);
            string salt = Utils.IsNullString(stored["salt"], "");
            // Denied when the object is not enabled, when no password was ever set (no salt), or
            // when the given password hashed with the stored salt differs from the stored hash.
            if (!Utils.IsNullBool(stored["enabled"], false) || salt.Length == 0
                || internal_HashPassword(Utils.IsNullString(data["password"], ""), Convert.FromBase64String(salt)) != Utils.IsNullString(stored["hash"], "")) {
                return internal_Error(1121, "access denied");
            }
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            // A new Guid in N form: 32 hex digits without dashes.
            string token = Guid.NewGuid().ToString("N");
            // The token is tied to the module, not to the object whose password opened it.
            m_PublicSessions[token] = moduleId;
            Hashtable ret = internal_Ok();
            // The cookie name carries the module id, e.g. wo_pa_crm, so sessions of different
            // modules use different cookies.
            ret["internal_OutHttpHeadersRN"] = string.Format("Set-Cookie: {0}={1}; path=/; HttpOnly\r\n", internal_SessionCookieName(moduleId), token);
            return ret;
        }

        /// <summary>
        /// Runs a module's procedure (proc, a plain name) on the module's database with params
        /// (name -> value) and gives its result sets as tables. An HTTP call needs the module's
        /// session cookie, any other call a user.
        /// </summary>
        public static Hashtable ExecModuleDbProc(Hashtable data) {
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            string proc = Utils.IsNullString(data["proc"], "");
            // Missing params means the procedure is called with no arguments.
            Hashtable procParams = data["params"] as Hashtable ?? new Hashtable();
            if (string.IsNullOrWhiteSpace(moduleId) || !m_PlainName.IsMatch(proc)) return internal_Error(1001, "invalid parameters");
            if (Utils.IsNullBool(data["httpaccess"], false)) {
                string token = internal_GetCookie(Utils.IsNullString(data["httpheaders"], ""), internal_SessionCookieName(moduleId));
                // The token must exist and map to this same module; a token from another module's
                // login is refused.
                if (token == null || !string.Equals(m_PublicSessions[token] as string, moduleId)) return internal_Error(1121, "access denied");
            } else if (Utils.IsNullGuid(data["userid"], Guid.Empty) == Guid.Empty) {
                return internal_Error(1121, "access denied");
            }
            CModuleData module;
            Hashtable error = internal_FindModule(moduleId, out module);
            if (error != null) return error;
            if (string.IsNullOrEmpty(module.dbname)) return internal_Error(1123, "module has no database");
            StringBuilder sql = new StringBuilder();
            // For proc GetItems and params {a:1, b:2} the text becomes exec [GetItems] @a = @a, @b
            // = @b, in the Hashtable's enumeration order.
            sql.Append(string.Format("\r\nexec [{0}]", proc));
            Hashtable parameters = new Hashtable();
            foreach (DictionaryEntry entry in procParams) {
                string name = (string)entry.Key;
                // Parameter names also go into the SQL text, so each must be a plain name; values
                // are passed only as parameters.
                if (!m_PlainName.IsMatch(name)) return internal_Error(1001, "invalid parameters");
                sql.Append(parameters.Count == 0 ? " " : ", ");
                sql.Append(string.Format("@{0} = @{0}", name));
                // Nested objects and arrays are sent as JSON text.
                parameters["@" + name] = entry.Value is Hashtable || entry.Value is ArrayList ? ParserJSON.GetString(entry.Value) : entry.Value;
            }
            DataSet ds;
            if (!QueryToServer.ExecDbProcOther(internal_GetModuleConnectionString(module), sql.ToString(), parameters, out ds)) {
                return internal_Error(1103, "db proc error");
            }
            ArrayList tables = new ArrayList();
            // Every result set is returned, in order.
            foreach (DataTable table in ds.Tables) tables.Add(internal_TableToList(table));
            Hashtable ret = internal_Ok();
            ret["tables"] = tables;
            return ret;
        }

        /// <summary>
        /// The server's connection string with the module's database, login and password, as
        /// InstallModule builds it.
        /// </summary>
        static string internal_GetModuleConnectionString(CModuleData module) {
            // Copies each part of the server's DBConnectionString, replacing the database, login
            // and password values with the module's while keeping each key as written. Keys that
            // are absent are appended in short form. Example: Server=s;Database=main;Integrated
            // Security=true gives Server=s;Database=m;Integrated Security=true;uid=u;pwd=p.
            StringBuilder builder = new StringBuilder();
            bool hasDatabase = false, hasUser = false, hasPassword = false;
            foreach (string part in Utils.IsNullString(QueryToServer.GetConfigurationValue("DBConnectionString"), "").Split(';')) {
                // Keys are matched trimmed and lower-cased; a part without '=' falls to default
                // and is copied as it is.
                switch (part.Split('=')[0].Trim().ToLower()) {
                    case "database":
                    case "initial catalog":
                        hasDatabase = true;
                        builder.Append(string.Format("{0}={1};", part.Split('=')[0].Trim(), module.dbname));
                        break;
                    case "uid":
                    case "userid":
                    case "user id":
                        hasUser = true;
                        builder.Append(string.Format("{0}={1};", part.Split('=')[0].Trim(), module.dbuserlogin));
                        break;
                    case "pwd":
                    case "password":
                    case "pass":
                    case "userpassword":
                    case "userpwd":
                        hasPassword = true;
                        builder.Append(string.Format("{0}={1};", part.Split('=')[0].Trim(), module.dbuserpass));
                        break;
                    default:
                        builder.Append(part + ";");
                        break;
                }
            }
            if (!hasDatabase) builder.Append(string.Format("database={0};", module.dbname));
            if (!hasUser) builder.Append(string.Format("uid={0};", module.dbuserlogin));
            if (!hasPassword) builder.Append(string.Format("pwd={0};", module.dbuserpass));
            // Only trailing semicolons are removed.
            return builder.ToString().TrimEnd(';');
        }

        /// <summary>The settings file of an object (PublicAccess\{moduleid}\{idobject}.json under work).</summary>
        static Hashtable internal_GetPublicAccessFile(Hashtable data, out string file) {
            file = null;
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            Guid idObject = Utils.IsNullGuid(data["idobject"], Guid.Empty);
            // moduleid becomes a folder name, so it may hold no invalid file-name characters and
            // may not be only dots; for example, '..' is refused.
            if (string.IsNullOrWhiteSpace(moduleId) || moduleId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || moduleId.Trim('.').Length == 0 || idObject == Guid.Empty) {
                return internal_Error(1001, "invalid parameters");
            }
            string workDir = Utils.IsNullString(QueryToServer.GetPath()["work"], "");
            if (string.IsNullOrWhiteSpace(workDir)) return internal_Error(1010, "plugin query error");
            // For example, work\PublicAccess\crm\{idobject}.json, with the Guid in its default
            // dashed form.
            file = Path.Combine(workDir, string.Format("PublicAccess\\{0}\\{1}.json", moduleId, idObject));
            return null;
        }

        static Hashtable internal_ReadPublicAccess(string file) {
            // JSON that is not an object also reads as empty.
            return File.Exists(file) ? ParserJSON.Parse(FileOperator.ReadTextFileUTF8(file)) as Hashtable ?? new Hashtable() : new Hashtable();
        }

        static string internal_HashPassword(string password, byte[] salt) {
            // Derives 32 bytes with 10000 iterations and returns them as Base64; the same password
            // and salt always give the same string, which PublicAccessLogin compares.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000)) {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        static string internal_SessionCookieName(string moduleId) {
            return "wo_pa_" + moduleId;
        }

        /// <summary>A cookie's value from the Cookie lines of HTTP headers; null when absent.</summary>
        static string internal_GetCookie(string headers, string name) {
            // Splitting on CR and LF separately leaves empty lines, which have no colon and are
            // skipped.
            foreach (string line in headers.Split('\r', '\n')) {
                int colon = line.IndexOf(':');
                // The header name is matched without regard to case; cookie names must match
                // exactly once trimmed.
                if (colon < 0 || !line.Substring(0, colon).Trim().Equals("Cookie", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string cookie in line.Substring(colon + 1).Split(';')) {
                    int eq = cookie.IndexOf('=');
                    // The first match wins, and eq > 0 skips entries with no name; 'Cookie: a=1;
                    // wo_pa_crm=abc' gives abc for wo_pa_crm.
                    if (eq > 0 && cookie.Substring(0, eq).Trim() == name) return cookie.Substring(eq + 1).Trim();
                }
            }
            return null;
        }
    }
}
