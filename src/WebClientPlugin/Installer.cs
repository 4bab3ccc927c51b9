using System;
using System.Collections;
using System.Data;
using System.IO;
using lanvaria.Objects;

namespace WebClientPlugin
{
    /// <summary>
    /// The plug-in's own set-up on the server: its folders and the database settings it needs.
    /// </summary>
    static class Installer
    {
        /// <summary>
        /// Creates the temp, www and work folders and www\Modules where they are missing; logs
        /// what it cannot find or make.
        /// </summary>
        public static void CheckInstallConfig()
        {
            Hashtable paths = QueryToServer.GetPath();
            if (paths.Count == 0)
            {
                QueryToServer.Log(0, "install check: the server gave no web client folders");
                return;
            }
            string www = Utils.IsNullString(paths["www"], "");
            string[] dirs = { Utils.IsNullString(paths["temp"], ""), www, Utils.IsNullString(paths["work"], ""),
                string.IsNullOrWhiteSpace(www) ? "" : Path.Combine(www, "Modules") };
            foreach (string dir in dirs)
            {
                if (string.IsNullOrWhiteSpace(dir))
                {
                    QueryToServer.Log(0, "install check: a web client folder is not configured");
                    continue;
                }
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    QueryToServer.Log(0, string.Format("install check: cannot create '{0}': {1}", dir, ex.Message));
                }
            }
        }

        /// <summary>Marks the server's databases trustworthy for the procedures that run as self.</summary>
        public static void SetTrustworthyToDB()
        {
            foreach (string dbName in GetServerDbNames())
            {
                Hashtable parameters = new Hashtable();
                parameters["@dbname"] = dbName;
                DataSet ds;
                QueryToServer.ExecDbProcSelf("exec dbo.WO_Database_SetTRUSTWORTHY @dbname = @dbname", parameters, out ds);
            }
        }

        /// <summary>The configured names of the server's main, CC and settings databases.</summary>
        public static string[] GetServerDbNames()
        {
            return new[] {
                Utils.IsNullString(QueryToServer.GetConfigurationValue("DBName"), "lanvaria"),
                Utils.IsNullString(QueryToServer.GetConfigurationValue("DBNameCC"), "lanvaria_cc_temp"),
                Utils.IsNullString(QueryToServer.GetConfigurationValue("DBNameSettings"), "lanvaria_settings") };
        }
    }
}
