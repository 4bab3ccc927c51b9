/*
 * Tests public access to one hello object. The object's settings are kept under
 * work/PublicAccess/hello without the plain password. objectlogin over HTTP returns a module-named
 * cookie, after which execmoduledbproc runs hello's procedures for anonymous HTTP calls. The same
 * calls are also checked for a logged-in user, along with the checks on procedure and parameter
 * names. Object is the moduleid/idobject pair, and Greet calls the Greet procedure with a name and
 * a number.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>setobjectpublicaccess, getobjectpublicaccess, objectlogin and execmoduledbproc.</summary>
    public class PublicAccessTests : IDisposable
    {
        const string Object = "\"moduleid\":\"hello\",\"idobject\":\"11111111-2222-3333-4444-555555555555\"";
        const string Greet = "{\"moduleid\":\"hello\",\"proc\":\"Greet\",\"params\":{\"name\":\"Ann\",\"n\":2}}";
        readonly TestHost m_Host = new TestHost();

        public PublicAccessTests()
        {
            Assertions.Ok(m_Host.InstallHello());
        }

        public void Dispose()
        {
            m_Host.Dispose();
        }

        [Fact]
        public void SettingsKeepOnlyAPasswordHash()
        {
            Assertions.Ok(m_Host.Call("setobjectpublicaccess", "{" + Object + ",\"settings\":{\"enabled\":true,\"password\":\"s3cret\"}}"));
            Hashtable settings = (Hashtable)Assertions.Ok(m_Host.Call("getobjectpublicaccess", "{" + Object + "}"))["settings"];
            Assert.Equal(true, settings["enabled"]);
            // Only "enabled" comes back; the password is not returned.
            Assert.Single(settings);
            // The settings file written for the module must not contain the plain password.
            string stored = File.ReadAllText(Directory.GetFiles(Path.Combine(m_Host.Work, "PublicAccess", "hello"))[0]);
            Assert.DoesNotContain("s3cret", stored);
            // a set without a password keeps the old one
            Assertions.Ok(m_Host.Call("setobjectpublicaccess", "{" + Object + ",\"settings\":{\"enabled\":true}}"));
            // The login still takes the old password after a set that gave none.
            Assertions.Ok(m_Host.Http("objectlogin", "{" + Object + ",\"password\":\"s3cret\"}"));
            Assertions.Ok(m_Host.Call("setobjectpublicaccess", "{" + Object + ",\"settings\":{\"enabled\":false}}"));
            // Once access is disabled, the right password gives 1121.
            Assertions.Error(1121, m_Host.Http("objectlogin", "{" + Object + ",\"password\":\"s3cret\"}"));
            // A moduleid holding path segments gives 1001.
            Assertions.Error(1001, m_Host.Call("getobjectpublicaccess", "{\"moduleid\":\"../x\",\"idobject\":\"11111111-2222-3333-4444-555555555555\"}"));
        }

        [Fact]
        public void LoginGivesASessionForTheModulesProcedures()
        {
            // Before any settings exist login gives 1121; after they are set, an HTTP call without
            // a login and a wrong password both give 1121.
            Assertions.Error(1121, m_Host.Http("objectlogin", "{" + Object + ",\"password\":\"s3cret\"}"));
            Assertions.Ok(m_Host.Call("setobjectpublicaccess", "{" + Object + ",\"settings\":{\"enabled\":true,\"password\":\"s3cret\"}}"));
            Assertions.Error(1121, m_Host.Http("execmoduledbproc", Greet));
            Assertions.Error(1121, m_Host.Http("objectlogin", "{" + Object + ",\"password\":\"wrong\"}"));

            Hashtable login = Assertions.Ok(m_Host.Http("objectlogin", "{" + Object + ",\"password\":\"s3cret\"}"));
            // The cookie is named after the module, and the internal header key is removed from
            // the result.
            Assert.StartsWith("Set-Cookie: wo_pa_hello=", (string)login["httpheaders"]);
            Assert.False(login.ContainsKey("internal_OutHttpHeadersRN"));

            ArrayList tables = Assertions.List(m_Host.Http("execmoduledbproc", Greet), "tables");
            // One table with one row, echoing both params with their JSON types.
            Hashtable row = (Hashtable)Assert.Single((ArrayList)Assert.Single(tables));
            Assert.Equal("Ann", row["name"]);
            Assert.Equal(2, row["n"]);
            // The procedure runs on the module's own database with the module's user, as the
            // logged connection string shows.
            Assert.Contains("Initial Catalog=WO_Module_hello;User ID=WO_ModuleUser_hello;", m_Host.SqlLog());
            // the session is the module's own
            Assertions.Error(1121, m_Host.Http("execmoduledbproc", Greet.Replace("hello", "other")));
            // A cookie value the server did not issue gives 1121.
            Assertions.Error(1121, m_Host.Server.Call("execmoduledbproc", Greet, null, true, "Cookie: wo_pa_hello=forged", ""));
        }

        [Fact]
        public void ProceduresForAUser()
        {
            // A logged-in user may run the procedure; a non-HTTP call with no login gives 1121.
            Assertions.List(m_Host.Call("execmoduledbproc", Greet, "operator"), "tables");
            Assertions.Error(1121, m_Host.Call("execmoduledbproc", Greet, null));
            // Extra text in the procedure name or in a parameter name gives 1001; an uninstalled
            // module gives 1004.
            Assertions.Error(1001, m_Host.Call("execmoduledbproc", Greet.Replace("Greet", "Greet; drop table CATEGORY")));
            Assertions.Error(1001, m_Host.Call("execmoduledbproc", Greet.Replace("\"n\"", "\"n = 1; --\"")));
            Assertions.Error(1004, m_Host.Call("execmoduledbproc", Greet.Replace("hello", "absent")));
        }
    }
}
