/*
 * Tests of the module list, removal and module privilege calls, each run against a host that
 * already holds two installed modules. The constructor installs "hello" from the store by id and
 * "bye" from a zip written into the host's temp folder, and Dispose tears the host down after
 * every test. ListAndRemove checks the listing fields, removes modules, and reads sql.log and
 * db.json to see what removal left behind. ModulePrivileges checks module-relative privilege codes
 * against the rights that settings.json gives the admin and operator logins.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>getinstalledmodules, removemodule, checkmoduleprivilege, getmoduleprivileges.</summary>
    public class ModuleCallsTests : IDisposable
    {
        readonly TestHost m_Host = new TestHost();

        public ModuleCallsTests()
        {
            Assertions.Ok(m_Host.InstallHello());
            // The "bye" manifest names only a www folder and declares no privileges, so
            // getmoduleprivileges later returns an empty list for it.
            TestHost.Zip(Path.Combine(m_Host.Temp, "bye.zip"), "{\"id\":\"bye\",\"version\":\"VERSION\",\"wwwDir\":\"www\"}", "2.0.0", "www/bye.txt", "bye");
            // The path is only the file name; the zip was written into m_Host.Temp on the line
            // above.
            Assertions.Ok(m_Host.Call("installmodule", "{\"path\":\"bye.zip\"}"));
        }

        public void Dispose()
        {
            m_Host.Dispose();
        }

        [Fact]
        public void ListAndRemove()
        {
            ArrayList modules = Assertions.List(m_Host.Call("getinstalledmodules", "{}", "operator"), "modules");
            // Values sorts ordinally, so the expected order is alphabetical and not install order.
            Assert.Equal(new[] { "bye", "hello" }, Assertions.Values(modules, "code"));
            Hashtable hello = modules.Cast<Hashtable>().Single(m => (string)m["code"] == "hello");
            Assert.Equal("1.0.0", hello["version"]);
            Assert.Equal("3.0.0", hello["appversion"]);
            Assert.Equal("hello", ((Hashtable)hello["manifest"])["id"]);
            // The listing must not carry the module's database login fields.
            Assert.False(hello.ContainsKey("dbuserpass") || hello.ContainsKey("dbuserlogin"));

            Assertions.Ok(m_Host.Call("removemodule", "{\"moduleid\":\"hello\"}"));
            Assert.False(Directory.Exists(Path.Combine(m_Host.Www, "Modules", "hello")));
            Assert.True(Directory.Exists(Path.Combine(m_Host.Www, "Modules", "bye")));
            // Removal passes the module's database name to its SQL, seen as a parameter comment in
            // the log.
            Assert.Contains("-- @moduledbname = 'WO_Module_hello'", m_Host.SqlLog());
            Hashtable db = m_Host.Db();
            Assert.DoesNotContain("WO_Module_hello", Assertions.Values((ArrayList)db["databases"], "name"));
            Assert.DoesNotContain("wo.hello.r", Assertions.Values((ArrayList)db["rights"], "code"));
            // Only "hello" declared an object type ("greeting"), so removing it leaves the list
            // empty.
            Assert.Empty((ArrayList)db["objecttypes"]);
            Assert.Equal(new[] { "bye" }, Assertions.Values(Assertions.List(m_Host.Call("getinstalledmodules", "{}"), "modules"), "code"));

            // Removing "hello" a second time gives 1004; the operator, whose only right is
            // wo.hello.r.view, gets 1014; a body without moduleid gives 1001.
            Assertions.Error(1004, m_Host.Call("removemodule", "{\"moduleid\":\"hello\"}"));
            Assertions.Error(1014, m_Host.Call("removemodule", "{\"moduleid\":\"bye\"}", "operator"));
            Assertions.Error(1001, m_Host.Call("removemodule", "{}"));
            // the module's busy flag is cleared after every outcome
            Assertions.Ok(m_Host.Call("removemodule", "{\"moduleid\":\"bye\"}"));
        }

        [Fact]
        public void ModulePrivileges()
        {
            const string view = "{\"moduleid\":\"hello\",\"privilege\":\"view\"}";
            const string edit = "{\"moduleid\":\"hello\",\"privilege\":\"view.edit\"}";
            // The privilege is given without prefix; the operator holds wo.hello.r.view in
            // settings.json but not wo.hello.r.view.edit.
            Assert.True((bool)Assertions.Ok(m_Host.Call("checkmoduleprivilege", view, "operator"))["privilegeprovided"]);
            Assert.False((bool)Assertions.Ok(m_Host.Call("checkmoduleprivilege", edit, "operator"))["privilegeprovided"]);
            // a general right's code is not taken as the module's own
            Assert.False((bool)Assertions.Ok(m_Host.Call("checkmoduleprivilege", "{\"moduleid\":\"hello\",\"privilege\":\"wo_general.installModule\"}"))["privilegeprovided"]);
            Assertions.Error(1001, m_Host.Call("checkmoduleprivilege", "{\"privilege\":\"view\"}"));

            ArrayList privileges = Assertions.List(m_Host.Call("getmoduleprivileges", "{\"moduleid\":\"hello\"}", "operator"), "privileges");
            Assert.Equal(new[] { "wo.hello.r.view", "wo.hello.r.view.edit" }, Assertions.Values(privileges, "code"));
            // "Edit" comes from the en entry of a localized name object, "View" from a plain
            // string; both are sorted ordinally.
            Assert.Equal(new[] { "Edit", "View" }, Assertions.Values(privileges, "name"));
            Assert.Empty(Assertions.List(m_Host.Call("getmoduleprivileges", "{\"moduleid\":\"bye\"}"), "privileges"));
        }
    }
}
