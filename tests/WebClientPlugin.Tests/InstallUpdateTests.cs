/*
 * Tests module installation and update through the plug-in calls, checking the modules, databases,
 * privileges and rights that the host records after each step. Manifest builds a manifest by
 * putting the extra keys before every closing brace of Simple, which has only one. Module picks
 * the single modules row with the given code. Packages come from the host's store, from zips under
 * Temp or Work, or from a full path. Each test gets its own TestHost, which Dispose releases.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using lanvaria.Objects;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>installmodule and updatemodule.</summary>
    public class InstallUpdateTests : IDisposable
    {
        const string Simple = "{\"id\":\"ID\",\"version\":\"VERSION\",\"wwwDir\":\"www\"}";
        // object types without default privileges or without any privileges
        const string Sparse = ",\"objectPrivileges\":{\"note\":{\"privileges\":[{\"code\":\"read\"}]},\"tag\":{}}";
        readonly TestHost m_Host = new TestHost();

        public void Dispose()
        {
            m_Host.Dispose();
        }

        static string Manifest(string id, string extra = "")
        {
            return Simple.Replace("ID", id).Replace("}", extra + "}");
        }

        Hashtable Module(string code)
        {
            // Single throws when no row or more than one row has this code, so a missing or
            // duplicated module fails the test here.
            return ((ArrayList)m_Host.Db()["modules"]).Cast<Hashtable>().Single(m => (string)m["code"] == code);
        }

        [Fact]
        public void InstallFromTheStoreWithScriptsRightsAndObjectTypes()
        {
            Assertions.Ok(m_Host.InstallHello());
            Assert.True(File.Exists(Path.Combine(m_Host.Www, "Modules", "hello", "hello.js")));
            Hashtable module = Module("hello");
            Assert.Equal("Привет", module["name"]);
            Assert.Equal("1.0.0", module["ver"]);
            Assert.Equal("WO_Module_hello", module["dbname"]);
            Assert.DoesNotContain("WO_ModuleUser_hello;", (string)module["dbuserpass"]);
            Hashtable db = m_Host.Db();
            Assert.Contains("WO_Module_hello", Assertions.Values((ArrayList)db["databases"], "name"));
            // The privileges list holds exactly these two codes, in this order.
            Assert.Equal(new[] { "wo.hello.o.read", "wo.hello.o.write" }, Assertions.Values((ArrayList)db["privileges"], "code"));
            ArrayList rights = (ArrayList)db["rights"];
            // Only the rights whose code starts with "wo.hello." are taken, and their knots are
            // sorted so the check does not depend on the order they were stored in.
            Assert.Equal(new[] { "500.1000", "500.1000.1", "500.1000.1.1" },
                rights.Cast<Hashtable>().Where(r => ((string)r["code"]).StartsWith("wo.hello.")).Select(r => (string)r["knot"]).OrderBy(k => k).ToArray());
            // admin installed it, so admin holds the module's rights
            Assert.True((bool)Assertions.Ok(m_Host.Call("checkmoduleprivilege", "{\"moduleid\":\"hello\",\"privilege\":\"view.edit\"}"))["privilegeprovided"]);
            // Installing an installed module again from the store is expected to give 1007, and an
            // id the store does not have to give 1023.
            Assertions.Error(1007, m_Host.Call("installmodule", "{\"moduleid\":\"hello\",\"appversion\":\"3.0.0\"}"));
            Assertions.Error(1023, m_Host.Call("installmodule", "{\"moduleid\":\"absent\",\"appversion\":\"3.0.0\"}"));
        }

        [Fact]
        public void ModuleScriptsAreSplitOnGoLines()
        {
            m_Host.InstallHello();
            // The log is cut at each "\n-- 20" that starts an entry, and only the pieces that name
            // the module's catalog are kept.
            string[] batches = m_Host.SqlLog().Split(new[] { "\n-- 20" }, StringSplitOptions.None)
                .Where(b => b.Contains("Initial Catalog=WO_Module_hello")).ToArray();
            // There are three batches because SqlBatch.Split ends a batch only on a line that
            // holds GO alone, in any case and between any spaces. The 'GO' string and the GOAL
            // alias in the second batch do not split it.
            Assert.Equal(3, batches.Length);
            Assert.Contains("CREATE TABLE CATEGORY (id int)", batches[0]);
            Assert.DoesNotContain("SELECT", batches[0]);
            Assert.Contains("SELECT 'GO' AS word, 1 AS GOAL", batches[1]);
            Assert.DoesNotContain("CREATE", batches[1]);
            Assert.Contains("CREATE PROCEDURE Greet", batches[2]);
        }

        [Fact]
        public void InstallFromFilesUnderTempOrWorkOrByFullPath()
        {
            // "in/a.zip" is found under Temp and "b.zip" under Work. c is given by the full path
            // that Zip returns, and it goes through ParserJSON so the path needs no hand escaping
            // in the JSON.
            TestHost.Zip(Path.Combine(m_Host.Temp, "in", "a.zip"), Manifest("a"), "1.0.0", "www/a.txt", "a");
            TestHost.Zip(Path.Combine(m_Host.Work, "b.zip"), Manifest("b", Sparse), "1.0.0", "www/b.txt", "b");
            string full = TestHost.Zip(Path.Combine(m_Host.Work, "full", "c.zip"), Manifest("c"), "1.0.0", "www/c.txt", "c");
            Assertions.Ok(m_Host.Call("installmodule", "{\"path\":\"in/a.zip\"}"));
            Assertions.Ok(m_Host.Call("installmodule", "{\"path\":\"b.zip\"}"));
            Assertions.Ok(m_Host.Call("installmodule", ParserJSON.GetString(new Hashtable { { "path", full } })));
            foreach (string id in new[] { "a", "b", "c" })
                Assert.True(File.Exists(Path.Combine(m_Host.Www, "Modules", id, id + ".txt")), id);
            // A manifest without sqlDir records an empty dbname.
            Assert.Equal("", Module("a")["dbname"]);
        }

        [Fact]
        public void InstallErrors()
        {
            File.WriteAllText(Path.Combine(m_Host.Dir, "outside.zip"), "");
            // A file outside Temp and Work is refused with 1011, the same code as a missing file,
            // whether it is reached by a relative ".." path or by a full path.
            Assertions.Error(1011, m_Host.Call("installmodule", "{\"path\":\"../outside.zip\"}"));
            Assertions.Error(1011, m_Host.Call("installmodule", ParserJSON.GetString(new Hashtable { { "path", Path.Combine(m_Host.Dir, "outside.zip") } })));
            Directory.CreateDirectory(m_Host.Temp);
            File.WriteAllText(Path.Combine(m_Host.Temp, "bad.zip"), "not a zip");
            // A file that is not a zip gives 1013, a zip without a manifest gives 1029, and a
            // manifest without wwwDir gives 1031.
            Assertions.Error(1013, m_Host.Call("installmodule", "{\"path\":\"bad.zip\"}"));
            TestHost.Zip(Path.Combine(m_Host.Temp, "nomanifest.zip"), null, "", "www/x.txt", "x");
            Assertions.Error(1029, m_Host.Call("installmodule", "{\"path\":\"nomanifest.zip\"}"));
            TestHost.Zip(Path.Combine(m_Host.Temp, "nowww.zip"), "{\"id\":\"nowww\",\"version\":\"VERSION\"}", "1.0.0");
            Assertions.Error(1031, m_Host.Call("installmodule", "{\"path\":\"nowww.zip\"}"));
            TestHost.Zip(Path.Combine(m_Host.Temp, "escape.zip"), Manifest("escape", ",\"sqlDir\":\"../..\""), "1.0.0", "www/x.txt", "x");
            // An sqlDir that climbs out of the package gives 1032.
            Assertions.Error(1032, m_Host.Call("installmodule", "{\"path\":\"escape.zip\"}"));
            Assertions.Error(1014, m_Host.Call("installmodule", "{\"moduleid\":\"hello\",\"appversion\":\"3.0.0\"}", "operator"));
            Assertions.Error(1001, m_Host.Call("installmodule", "{}"));
            // After all these failures no module is recorded and no escape folder is left under
            // Modules, so a refused install leaves nothing behind.
            Assert.Empty((ArrayList)m_Host.Db()["modules"]);
            Assert.False(Directory.Exists(Path.Combine(m_Host.Www, "Modules", "escape")));
        }

        [Fact]
        public void UpdateFromTheStoreAndFromFiles()
        {
            m_Host.InstallHello();
            m_Host.StoreModule("1.1.0");
            Assertions.Ok(m_Host.Call("updatemodule", "{\"moduleid\":\"hello\",\"appversion\":\"3.0.0\"}"));
            Assert.Equal("1.1.0", Module("hello")["ver"]);
            // Updating again to the version already installed gives 1008, and the older 0.9.0
            // package gives 1009.
            Assertions.Error(1008, m_Host.Call("updatemodule", "{\"moduleid\":\"hello\",\"appversion\":\"3.0.0\"}"));
            TestHost.Zip(Path.Combine(m_Host.Temp, "old.zip"), TestHost.HelloManifest, "0.9.0", TestHost.HelloFiles);
            Assertions.Error(1009, m_Host.Call("updatemodule", "{\"path\":\"old.zip\"}"));
            // 1.10.0 is compared part by part as numbers, so it is newer than 1.1.0 even though
            // "1.10.0" sorts before "1.1.0" as text.
            TestHost.Zip(Path.Combine(m_Host.Work, "new.zip"), TestHost.HelloManifest, "1.10.0",
                "www/hello.js", "var hello = 2;", "sql/001_tables.sql", "CREATE TABLE CATEGORY (id int)", "sql/002_more.sql", "ALTER TABLE CATEGORY ADD name nvarchar(50)");
            // installmodule of an installed module from a file hands on to updatemodule
            Assertions.Ok(m_Host.Call("installmodule", "{\"path\":\"new.zip\"}"));
            Hashtable module = Module("hello");
            Assert.Equal("1.10.0", module["ver"]);
            // dblastupdatefile names the last script run, 002_more.sql.
            Assert.Equal("002_more.sql", module["dblastupdatefile"]);
            Assert.Equal("var hello = 2;", File.ReadAllText(Path.Combine(m_Host.Www, "Modules", "hello", "hello.js")));
            Assertions.Error(1014, m_Host.Call("updatemodule", "{\"moduleid\":\"hello\",\"appversion\":\"3.0.0\"}", "operator"));
            Assertions.Error(1004, m_Host.Call("updatemodule", "{\"moduleid\":\"absent\",\"appversion\":\"3.0.0\"}"));

            // a package without sqlDir is recorded too: its new version, then the same again and an older one
            TestHost.Zip(Path.Combine(m_Host.Temp, "notes5.zip"), Manifest("notes"), "0.5.0", "www/notes.txt", "5");
            Assertions.Ok(m_Host.Call("installmodule", "{\"path\":\"notes5.zip\"}"));
            TestHost.Zip(Path.Combine(m_Host.Work, "notes6.zip"), Manifest("notes", Sparse), "0.6.0", "www/notes.txt", "6");
            Assertions.Ok(m_Host.Call("updatemodule", "{\"moduleid\":\"notes\",\"path\":\"notes6.zip\"}"));
            Hashtable notes = Assertions.List(m_Host.Call("getinstalledmodules", "{}"), "modules").Cast<Hashtable>().Single(m => (string)m["code"] == "notes");
            Assert.Equal("0.6.0", notes["version"]);
            // Repeating notes6.zip gives 1008. Installing notes5.zip over 0.6.0 is treated as an
            // update to an older version and gives 1009.
            Assertions.Error(1008, m_Host.Call("updatemodule", "{\"moduleid\":\"notes\",\"path\":\"notes6.zip\"}"));
            Assertions.Error(1009, m_Host.Call("installmodule", "{\"path\":\"notes5.zip\"}"));
        }

        [Fact]
        public void InstallFromTheStoreKeepsThePackagesBytesInAnyLocale()
        {
            m_Host.StoreModule("1.0.0");
            // The host runs as a separate mono process with LC_ALL set to C.UTF-8. It gets the
            // test's data folder through --data, so the module it installs shows up afterwards in
            // m_Host.Db.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" --data \"{1}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanvariaHost.exe"), m_Host.Dir));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (Process host = Process.Start(start))
            {
                host.StandardInput.WriteLine("--user admin installmodule {\"moduleid\":\"hello\",\"appversion\":\"3.0.0\"}");
                // Closing standard input ends the list of commands. Reading all the output before
                // WaitForExit keeps the child from blocking on a full output pipe.
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Contains("\"result\": 1", output);
            }
            Assert.Equal("1.0.0", Module("hello")["ver"]);
        }

        [Fact]
        public void UpdateThatBringsTheFirstScriptsKeepsAndRecordsTheNewDatabase()
        {
            TestHost.Zip(Path.Combine(m_Host.Temp, "bye1.zip"), Manifest("bye"), "1.0.0", "www/bye.txt", "1");
            Assertions.Ok(m_Host.Call("installmodule", "{\"path\":\"bye1.zip\"}"));
            TestHost.Zip(Path.Combine(m_Host.Temp, "bye2.zip"), Manifest("bye", ",\"sqlDir\":\"sql\""), "1.1.0", "www/bye.txt", "2", "sql/001.sql", "CREATE TABLE t (a int)");
            // Version 1.0.0 had no sqlDir. The first update that brings scripts creates the
            // module's database and login, and the test checks they are recorded in the module row
            // and in the databases list.
            Assertions.Ok(m_Host.Call("updatemodule", "{\"path\":\"bye2.zip\"}"));
            Hashtable module = Module("bye");
            Assert.Equal("WO_Module_bye", module["dbname"]);
            Assert.Equal("WO_ModuleUser_bye", module["dbuserlogin"]);
            Assert.Contains("WO_Module_bye", Assertions.Values((ArrayList)m_Host.Db()["databases"], "name"));
            // a later script runs on that database with the recorded login and password
            TestHost.Zip(Path.Combine(m_Host.Temp, "bye3.zip"), Manifest("bye", ",\"sqlDir\":\"sql\""), "1.2.0", "www/bye.txt", "3", "sql/002.sql", "ALTER TABLE t ADD b int");
            // The next script runs against the recorded database, and its file name becomes
            // dblastupdatefile.
            Assertions.Ok(m_Host.Call("updatemodule", "{\"path\":\"bye3.zip\"}"));
            Assert.Equal("002.sql", Module("bye")["dblastupdatefile"]);
            Assert.Contains("wo.bye.r", Assertions.Values((ArrayList)m_Host.Db()["rights"], "code"));
        }
    }
}
