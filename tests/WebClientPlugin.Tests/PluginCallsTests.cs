/*
 * Tests the plug-in's own entry points: identity values, start-up side effects, form and parameter
 * XML, the stub control calls, DoQuery's handling of start queries, and PrepareShow's decoding and
 * dispatch rules. Most tests use m_Host.Server, which is built on first access and runs the setup
 * script. The DoQuery test instead builds a bare GeneralClass whose OnQuery handler records each
 * query id and answers with result 1 and folder paths. StartQueries and Call build the XML input;
 * Decode turns PrepareShow's XML output back into a Hashtable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using lanvaria.Classes;
using lanvaria.Objects;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>The calls the server makes besides PrepareShow's methods, and PrepareShow's own rules.</summary>
    public class PluginCallsTests : IDisposable
    {
        readonly TestHost m_Host = new TestHost();

        public void Dispose()
        {
            m_Host.Dispose();
        }

        [Fact]
        public void Identity()
        {
            GeneralClass plugin = m_Host.Server.Plugin;
            Assert.Equal(new Guid("C71615EA-8088-440B-AF71-ED5EBFF395D8"), plugin.GetId());
            Assert.Equal(81022, plugin.GetInterfaceVersion(0));
            Assert.Equal("1.0.2", plugin.GetModuleVersion());
            Assert.Equal("WebClient service plugin", plugin.GetModuleName());
        }

        [Fact]
        public void StartHandsTheSetupScriptToTheDatabaseAndRunsTheInstallCheck()
        {
            // Reading Server builds it, and the assertions below check the start-up effects in
            // sql.log and on disk.
            Assert.NotNull(m_Host.Server);
            string log = m_Host.SqlLog();
            Assert.Contains("Create procedure dbo.WO_InstalledModules_Get", log);
            Assert.Contains("CREATE PROCEDURE [dbo].[WO_UserRoles_CheckModulePrivilege]", log);
            // The settings database name reaches the setup script as a parameter, logged as a
            // comment line.
            Assert.Contains("-- @dbname = 'lanvaria_settings'", log);
            Assert.True(Directory.Exists(Path.Combine(m_Host.Www, "Modules")));
            Assert.True(Directory.Exists(m_Host.Temp) && Directory.Exists(m_Host.Work));
        }

        [Fact]
        public void FormsParametersAndControlCalls()
        {
            GeneralClass plugin = m_Host.Server.Plugin;
            // The first item of the only form set carries the id that GetInputParams and
            // GetOutputParams accept below.
            CMapperXmlItemSet form = CMapperXmlItemSetCollection.FromXml(plugin.GetForms())[0];
            Assert.Equal("9E37F832-5429-49FA-8353-9E6C4FFA805E", CMapperXmlItem.GetValueName(form[0]));

            // With null input the default list has seven sets; set 5's first subset holds a user
            // query in its third item, and set 6's second subset has id "1".
            CMapperXmlItemSetCollection defaults = CMapperXmlItemSetCollection.FromXml(plugin.GetInputParams(null));
            Assert.Equal(7, defaults.Count);
            Assert.Equal("Select Id, Name From A_Users", CMapperXmlItem.GetValueName(defaults[5].SubSets[0][2]));
            Assert.Equal("1", defaults[6].SubSets[1].IdName);

            CMapperXmlItemSetCollection idform = new CMapperXmlItemSetCollection();
            idform.Add(new CMapperXmlItemSet());
            idform[0].Add(CMapperXmlItem.GetItem("idform", "9E37F832-5429-49FA-8353-9E6C4FFA805E"));
            // Naming the form through an idform item makes GetInputParams return method and
            // inputdata, and GetOutputParams return outputdata, instead of the defaults.
            string xml = idform.WriteToXml("input");
            CMapperXmlItemSetCollection input = CMapperXmlItemSetCollection.FromXml(plugin.GetInputParams(xml));
            Assert.Equal(new[] { "method", "inputdata" }, new[] { CMapperXmlItem.GetValueName(input[0][0]), CMapperXmlItem.GetValueName(input[1][0]) });
            Assert.Equal(3, CMapperXmlItemSetCollection.FromXml(plugin.GetOutputParams(null)).Count);
            Assert.Equal("outputdata", CMapperXmlItem.GetValueName(CMapperXmlItemSetCollection.FromXml(plugin.GetOutputParams(xml))[0][0]));

            CMapperXmlItemSetCollection result = CMapperXmlItemSetCollection.FromXml(plugin.GetControlResult(""));
            // The third subset of the first result set is "dt", whose fourth item is a timestamp;
            // ParseExact throws and fails the test if the format differs.
            CMapperXmlItemSet dt = result[0].SubSets[2];
            Assert.Equal("dt", dt.IdName);
            DateTime.ParseExact(CMapperXmlItem.GetValueName(dt[3]), "dd.MM.yyyy HH:mm:ss", null);

            Assert.Equal("", plugin.ShowDesign(""));
            Assert.Equal("", plugin.StopShow(""));
            Assert.Null(plugin.CreateControl(""));
            Assert.Equal(0, CMapperXmlItemSetCollection.FromXml(plugin.GetCurrentFillInfo("")).Count);
        }

        [Fact]
        public void DoQueryRunsTheInstallCheckOnceOnPluginStarted()
        {
            Directory.CreateDirectory(m_Host.Dir);
            List<string> queries = new List<string>();
            GeneralClass plugin = new GeneralClass();
            // Each query is answered with result 1 and temp, www and work paths under m_Host.Dir,
            // so the plug-in creates its folders where the host's Temp, Www and Work properties
            // point.
            plugin.OnQuery += xml =>
            {
                CMapperXmlItemSet query = CMapperXmlItemSetCollection.FromXml(xml)[0];
                queries.Add(query.IdName);
                CMapperXmlItemSetCollection answer = new CMapperXmlItemSetCollection();
                answer.Add(new CMapperXmlItemSet());
                answer[0].Add(CMapperXmlItem.GetItem("result", "1"));
                foreach (string folder in new[] { "temp", "www", "work" })
                    answer[0].Add(CMapperXmlItem.GetItem(folder, Path.Combine(m_Host.Dir, folder)));
                return answer.WriteToXml("answer");
            };
            // Ids 20401 and 20403 return an empty string and send no queries.
            Assert.Equal("", plugin.DoQuery(StartQueries("20401", "20403")));
            Assert.Empty(queries);
            // 20402 sends seven queries in this order: one 20504, three 20503 and three 20506.
            plugin.DoQuery(StartQueries("20402"));
            Assert.True(Directory.Exists(Path.Combine(m_Host.Www, "Modules")));
            Assert.Equal(new[] { "20504", "20503", "20503", "20503", "20506", "20506", "20506" }, queries);
            // A second 20402 sends none, so the count stays at seven.
            plugin.DoQuery(StartQueries("20402"));
            Assert.Equal(7, queries.Count);
        }

        /// <summary>
        /// One empty item set per id, with only IdName set, written under the "queries" root.
        /// </summary>
        static string StartQueries(params string[] ids)
        {
            CMapperXmlItemSetCollection queries = new CMapperXmlItemSetCollection();
            foreach (string id in ids)
            {
                CMapperXmlItemSet set = new CMapperXmlItemSet();
                set.IdName = id;
                queries.Add(set);
            }
            return queries.WriteToXml("queries");
        }

        [Fact]
        public void PrepareShowRules()
        {
            // Text that is not base64, and base64 of broken JSON, both give 101; PrepareShow is
            // called directly here, so its XML output goes through Decode.
            Assertions.Error(101, Decode(m_Host.Server.Plugin.PrepareShow(Call("installmodule", "not base64!"))));
            Assertions.Error(101, Decode(m_Host.Server.Plugin.PrepareShow(Call("installmodule", Crypt.ToB64("{broken")))));
            Assertions.Error(102, m_Host.Call("nosuchmethod", "{}"));
            // Method names match case-sensitively: "InstallModule" gives 102 like an unknown name.
            Assertions.Error(102, m_Host.Call("InstallModule", "{}"));
            // A null inputdata gives 103, with an errormsg starting "error executing method".
            Hashtable failed = Assertions.Error(103, m_Host.Call("installmodule", null));
            Assert.StartsWith("error executing method", (string)failed["errormsg"]);
            // Anonymous HTTP calls to getinstalledmodules, and to an empty method with null JSON,
            // give 106.
            Assertions.Error(106, m_Host.Http("getinstalledmodules", "{}"));
            Assertions.Error(106, m_Host.Http("", null));
            // the caller's identity from the XML wins over a userid in the JSON
            string json = "{\"privilege\":\"wo_general.installModule\",\"userid\":\"" + TestHost.OperatorId + "\"}";
            Assert.True((bool)Assertions.Ok(m_Host.Call("checkroleprivilege", json, "admin"))["privilegeprovided"]);
            Assert.False((bool)Assertions.Ok(m_Host.Call("checkroleprivilege", json, "operator"))["privilegeprovided"]);
            // With no login and no userid in the JSON the call gives 1001.
            Assertions.Error(1001, m_Host.Call("checkroleprivilege", "{\"privilege\":\"wo_general.installModule\"}", null));
        }

        /// <summary>
        /// Builds an "input" set with two subsets, method and inputdata, each holding its value in
        /// a paramvalue item.
        /// </summary>
        static string Call(string method, string inputdata)
        {
            CMapperXmlItemSetCollection call = new CMapperXmlItemSetCollection();
            CMapperXmlItemSet input = new CMapperXmlItemSet();
            input.Name = "input";
            call.Add(input);
            foreach (string[] parameter in new[] { new[] { "method", method }, new[] { "inputdata", inputdata } })
            {
                CMapperXmlItemSet set = new CMapperXmlItemSet();
                set.IdName = parameter[0];
                set.Add(CMapperXmlItem.GetItem("paramvalue", parameter[1]));
                input.SubSets.Add(set);
            }
            return call.WriteToXml("input");
        }

        static Hashtable Decode(string xml)
        {
            // The answer's second item in the first subset of the first set is base64 text that
            // decodes to the JSON result.
            CMapperXmlItemSet output = CMapperXmlItemSetCollection.FromXml(xml)[0].SubSets[0];
            return (Hashtable)ParserJSON.Parse(Crypt.FromB64(CMapperXmlItem.GetValueName(output[1])));
        }
    }
}
