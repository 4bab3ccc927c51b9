/*
 * Tests object-type policy calls for the "greeting" type that hello's manifest declares. The
 * constructor installs hello before each test. One test looks up subjects and privileges by type
 * code and by type number; the other stores a privilege setting for one object and checks which
 * logins see that object. Greeting is the moduleid/objecttypecode pair spliced into the JSON
 * bodies, and ObjectId is the object the settings are stored for.
 */
using System;
using System.Collections;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>getsubjects, getprivileges, setsettings, getsettings, getobjectprivilegesforuser.</summary>
    public class PolicyTests : IDisposable
    {
        const string Greeting = "\"moduleid\":\"hello\",\"objecttypecode\":\"greeting\"";
        const string ObjectId = "11111111-2222-3333-4444-555555555555";
        readonly TestHost m_Host = new TestHost();

        public PolicyTests()
        {
            Assertions.Ok(m_Host.InstallHello());
        }

        public void Dispose()
        {
            m_Host.Dispose();
        }

        [Fact]
        public void SubjectsAndPrivilegesOfATypeByCodeAndByNumber()
        {
            ArrayList subjects = Assertions.List(m_Host.Call("getsubjects", "{" + Greeting + "}"), "subjects");
            // The subjects are the two from settings.json; ordinal sorting puts upper-case
            // "Operators" before "admin".
            Assert.Equal(new[] { "Operators", "admin" }, Assertions.Values(subjects, "name"));
            ArrayList privileges = Assertions.List(m_Host.Call("getobjecttypeprivileges", "{" + Greeting + "}"), "privileges");
            // Object privilege codes come back with the "wo.hello.o." prefix, where module
            // privileges carry "wo.hello.r.".
            Assert.Equal(new[] { "wo.hello.o.read", "wo.hello.o.write" }, Assertions.Values(privileges, "code"));
            // The numeric objtype taken from the listing is used to ask for the same privileges by
            // number.
            string number = Assertions.Values(privileges, "objtype")[0];
            Assert.Equal(privileges.Count, Assertions.List(m_Host.Call("getprivileges", "{\"moduleid\":\"hello\",\"objecttype\":" + number + "}"), "privileges").Count);
            Assert.Equal(2, Assertions.List(m_Host.Call("getmoduleobjectprivilegesubjects", "{\"moduleid\":\"hello\",\"objecttype\":" + number + "}"), "subjects").Count);

            // An unknown type code or number gives 1119; a body without objecttype gives 1001.
            Assertions.Error(1119, m_Host.Call("getsubjects", "{\"moduleid\":\"hello\",\"objecttypecode\":\"nothing\"}"));
            Assertions.Error(1119, m_Host.Call("getprivileges", "{\"moduleid\":\"hello\",\"objecttype\":9999}"));
            Assertions.Error(1001, m_Host.Call("getprivileges", "{\"moduleid\":\"hello\"}"));
        }

        [Fact]
        public void SettingsOfAnObjectAndItsUsers()
        {
            // Grants "read" with value 1 to the Operators group (subject type 2) for ObjectId and
            // names the object "Morning".
            string set = "{" + Greeting + ",\"idobject\":\"" + ObjectId + "\",\"name\":\"Morning\",\"settings\":[{\"subject\":{\"type\":2,\"id\":\""
                + TestHost.OperatorsGroup + "\"},\"privilegecode\":\"read\",\"value\":1}]}";
            Assertions.Ok(m_Host.Call("setsettings", set));
            ArrayList settings = Assertions.List(m_Host.Call("getobjectprivilegesettings", "{\"moduleid\":\"hello\",\"idobject\":\"" + ObjectId + "\"}"), "settings");
            Hashtable setting = (Hashtable)Assert.Single(settings);
            Assert.Equal("read", setting["privilegecode"]);
            Assert.Equal(1, setting["value"]);
            Assert.Equal(TestHost.OperatorsGroup, ((Hashtable)setting["subject"])["id"]);

            string forUser = "{" + Greeting + ",\"privilegecode\":\"read\"}";
            // The operator is a member of the Operators group, so it sees the object; admin is not
            // in that group and sees none, and no one was granted "write".
            ArrayList objects = Assertions.List(m_Host.Call("getobjectprivilegesforuser", forUser, "operator"), "objects");
            Assert.Equal("Morning", ((Hashtable)Assert.Single(objects))["name"]);
            Assert.Empty(Assertions.List(m_Host.Call("getobjectprivilegesforuser", forUser, "admin"), "objects"));
            Assert.Empty(Assertions.List(m_Host.Call("getobjectprivilegesforuser", "{" + Greeting + ",\"privilegecode\":\"write\"}", "operator"), "objects"));

            // An unknown privilege code gives 1120 in both calls, an unknown type code gives 1119,
            // and a body without idobject and name and with an empty settings list gives 1001.
            Assertions.Error(1120, m_Host.Call("getobjectprivilegesforuser", "{" + Greeting + ",\"privilegecode\":\"fly\"}", "operator"));
            Assertions.Error(1120, m_Host.Call("setsettings", set.Replace("\"read\"", "\"fly\"")));
            Assertions.Error(1119, m_Host.Call("setsettings", set.Replace("greeting", "farewell")));
            Assertions.Error(1001, m_Host.Call("setsettings", "{" + Greeting + ",\"settings\":[]}"));
        }
    }
}
