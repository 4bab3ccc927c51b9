/*
 * Builds a throwaway environment for each test. This is a random folder under the system temp
 * path, a ModuleStore started inside it, and a settings.json with an admin user, an operator and
 * an Operators group. The admin holds the general module rights; the operator holds only
 * wo.hello.r.view and is the group's one member. Server is created lazily on first access; Call
 * sends a logged-in non-HTTP call, and Http sends an anonymous HTTP call from 127.0.0.1. SqlLog
 * and Db read sql.log and db.json from the folder so tests can see the effects. Zip, StoreModule
 * and InstallHello package and install the hello module, and Assertions checks the error/result
 * pair of every answer.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LanvariaHost;
using lanvaria.Objects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebClientPlugin.Tests
{
    /// <summary>
    /// A data folder with settings.json, the module store on a free port and the server stand-in
    /// that loads the plug-in, as the README's start command joins them.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public const string AdminId = "0b7f4a1e-3c2d-4e5f-8a9b-1c2d3e4f5a01";
        public const string OperatorId = "0b7f4a1e-3c2d-4e5f-8a9b-1c2d3e4f5a02";
        public const string OperatorsGroup = "0b7f4a1e-3c2d-4e5f-8a9b-1c2d3e4f5a10";

        /// <summary>
        /// Eight hex digits of a new GUID keep each host's folder apart from the others.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wcp-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string StoreDir;
        public readonly ModuleStore Store;
        Server m_Server;

        public TestHost(string shopDomain = null)
        {
            StoreDir = Path.Combine(Dir, "store");
            // Creating the application folder also creates Dir and StoreDir.
            Directory.CreateDirectory(Path.Combine(StoreDir, "application"));
            Store = new ModuleStore(StoreDir, 0);
            Store.Start();
            // WebClientShopDomain is the store's URL unless a domain is passed, so installs by
            // module id fetch zips from this store.
            File.WriteAllText(Path.Combine(Dir, "settings.json"), @"{
  ""version"": ""2.8.4"", ""serial"": ""TEST-0001"", ""language"": ""ru"",
  ""configuration"": { ""WebClientShopDomain"": """ + (shopDomain ?? Store.Url) + @""", ""DBName"": ""lanvaria"",
    ""DBConnectionString"": ""Data Source=localhost;Initial Catalog=lanvaria;User ID=sa;Password=x"" },
  ""users"": [
    { ""id"": """ + AdminId + @""", ""login"": ""admin"", ""rights"": [ ""wo_general.installModule"", ""wo_general.updateModule"",
      ""wo_general.removeModule"", ""wo_general.installFromFile"", ""wo_general.updateApplication"" ] },
    { ""id"": """ + OperatorId + @""", ""login"": ""operator"", ""rights"": [ ""wo.hello.r.view"" ] } ],
  ""subjects"": [ { ""type"": 1, ""id"": """ + AdminId + @""", ""name"": ""admin"" },
    { ""type"": 2, ""id"": """ + OperatorsGroup + @""", ""name"": ""Operators"", ""users"": [ """ + OperatorId + @""" ] } ]
}");
        }

        /// <summary>The server stand-in, started on first use (setup script, then DoQuery 20402).</summary>
        public Server Server
        {
            // The first access builds the Server, which starts the plug-in; later accesses reuse
            // it.
            get { return m_Server ?? (m_Server = new Server(Dir)); }
        }

        public string Temp { get { return Path.Combine(Dir, "temp"); } }
        public string Www { get { return Path.Combine(Dir, "www"); } }
        public string Work { get { return Path.Combine(Dir, "work"); } }

        public Hashtable Call(string method, string json, string login = "admin")
        {
            // The login defaults to "admin"; passing null sends the call with no user.
            return Server.Call(method, json, login, false, null, null);
        }

        public Hashtable Http(string method, string json, string headers = null)
        {
            return Server.Call(method, json, null, true, headers, "127.0.0.1");
        }

        public string SqlLog()
        {
            return File.ReadAllText(Path.Combine(Dir, "sql.log"));
        }

        public Hashtable Db()
        {
            return (Hashtable)ParserJSON.Parse(File.ReadAllText(Path.Combine(Dir, "db.json")));
        }

        /// <summary>
        /// Writes a zip with manifest.json and the given files (path -> text); the manifest's
        /// "VERSION" is replaced by the version.
        /// </summary>
        public static string Zip(string path, string manifest, string version, params string[] files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (manifest != null) Write(zip, "manifest.json", manifest.Replace("VERSION", version));
                // Files come as name/text pairs; an unpaired last entry is ignored.
                for (int i = 0; i + 1 < files.Length; i += 2) Write(zip, files[i], files[i + 1]);
            }
            return path;
        }

        static void Write(ZipArchive zip, string name, string text)
        {
            // UTF8Encoding(false) writes no byte-order mark, so each entry starts with its first
            // character.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(text);
            }
        }

        /// <summary>The "hello" module: www, two SQL scripts, rights and an object type.</summary>
        public const string HelloManifest = @"{ ""id"": ""hello"", ""version"": ""VERSION"", ""appVersion"": ""3.0.0"", ""wwwDir"": ""www"", ""sqlDir"": ""sql"",
  ""name"": { ""en"": ""Hello"", ""ru"": ""Привет"" },
  ""privileges"": [ { ""code"": ""view"", ""name"": ""View"" }, { ""code"": ""view.edit"", ""name"": { ""en"": ""Edit"" } } ],
  ""objectPrivileges"": { ""greeting"": { ""inProject"": false,
    ""privileges"": [ { ""code"": ""read"", ""name"": ""Read"", ""level"": 1 }, { ""code"": ""write"", ""name"": ""Write"", ""level"": 2 } ],
    ""defaultPrivileges"": [ { ""subject"": { ""type"": 1, ""id"": """ + AdminId + @""" }, ""privilegeCode"": ""write"" } ] } } }";

        public static readonly string[] HelloFiles = {
            "www/hello.js", "var hello = 1;",
            "sql/001_tables.sql", "CREATE TABLE CATEGORY (id int)\r\nGO\r\nSELECT 'GO' AS word, 1 AS GOAL\r\n  GO  \r\nCREATE PROCEDURE Greet @name nvarchar(50) AS SELECT @name AS name\r\nGO\r\n" };

        public string StoreModule(string version)
        {
            // Stores the zip as hello-<version>.zip in the store folder, with the version put into
            // the manifest.
            return Zip(Path.Combine(StoreDir, "hello-" + version + ".zip"), HelloManifest, version, HelloFiles);
        }

        public Hashtable InstallHello()
        {
            StoreModule("1.0.0");
            return Call("installmodule", "{\"moduleid\":\"hello\",\"appversion\":\"3.0.0\"}");
        }

        public void Dispose()
        {
            // The store is disposed before the folder is deleted; an IOException from the delete
            // is swallowed so it cannot fail the test.
            Store.Dispose();
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    static class Assertions
    {
        /// <summary>Asserts the call's error code (0 for success with result 1).</summary>
        public static Hashtable Error(int expected, Hashtable result)
        {
            // A missing "error" counts as -1 and so never matches, and the message shows the whole
            // result as JSON.
            Assert.True(expected == Utils.IsNullInt(result["error"], -1), ParserJSON.GetString(result));
            // "result" must be true exactly when the expected code is 0.
            Assert.Equal(expected == 0, Utils.IsNullBool(result["result"], false));
            return result;
        }

        public static Hashtable Ok(Hashtable result)
        {
            return Error(0, result);
        }

        public static ArrayList List(Hashtable result, string key)
        {
            return (ArrayList)Ok(result)[key];
        }

        public static string[] Values(ArrayList rows, string key)
        {
            // Missing values become "", and the values are sorted ordinally so tests can compare
            // fixed arrays.
            return rows.Cast<Hashtable>().Select(r => Utils.IsNullString(r[key], "")).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }
    }
}
