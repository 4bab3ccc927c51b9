/*
 * Runs the application update and licence calls against a fresh TestHost for each test; Dispose
 * releases it. Package writes a zip whose manifest version, index.html and js/app.js all carry the
 * given version, so Text, which reads files under the host's Www folder, shows which package was
 * unpacked last. The package also holds Modules/hello/hello.js with the text "packaged", which
 * lets the test see whether an update overwrites an installed module's files.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>updateapplication, getlicense and reloadlicense.</summary>
    public class ApplicationTests : IDisposable
    {
        readonly TestHost m_Host = new TestHost();

        public void Dispose()
        {
            m_Host.Dispose();
        }

        static string Package(string path, string version)
        {
            return TestHost.Zip(path, "{\"version\":\"VERSION\"}", version,
                "index.html", "<html>" + version + "</html>", "js/app.js", "var v = '" + version + "';", "Modules/hello/hello.js", "packaged");
        }

        string Text(params string[] path)
        {
            return File.ReadAllText(Path.Combine(m_Host.Www, Path.Combine(path)));
        }

        [Fact]
        public void UpdateFromTheStoreAndFromAFile()
        {
            Package(Path.Combine(m_Host.StoreDir, "application", "webclient-3.1.0.zip"), "3.1.0");
            Package(Path.Combine(m_Host.StoreDir, "application", "webclient-3.0.5.zip"), "3.0.5");
            Assertions.Ok(m_Host.InstallHello());
            // With 3.1.0 and 3.0.5 in the store and appversion 3.0.0, the call returns 3.1.0, the
            // higher of the two store versions.
            Assert.Equal("3.1.0", Assertions.Ok(m_Host.Call("updateapplication", "{\"appversion\":\"3.0.0\"}"))["version"]);
            Assert.Equal("<html>3.1.0</html>", Text("index.html"));
            Assert.Equal("var v = '3.1.0';", Text("js", "app.js"));
            // The file still holds the installed module's text and not the package's "packaged",
            // so the update left the module's folder as it was.
            Assert.Equal("var hello = 1;", Text("Modules", "hello", "hello.js"));
            // The expected code is 1008 when the best store version equals appversion and 1009
            // when it is older, as 3.1.0 is against 4.0.0.
            Assertions.Error(1008, m_Host.Call("updateapplication", "{\"appversion\":\"3.1.0\"}"));
            Assertions.Error(1009, m_Host.Call("updateapplication", "{\"appversion\":\"4.0.0\"}"));

            Package(Path.Combine(m_Host.Temp, "webclient.zip"), "3.2.0-beta.1");
            // The prerelease 3.2.0-beta.1 is newer than 3.1.0, but the next call gives 1009
            // against 3.2.0 because a prerelease sorts before its release.
            Assert.Equal("3.2.0-beta.1", Assertions.Ok(m_Host.Call("updateapplication", "{\"appversion\":\"3.1.0\",\"path\":\"webclient.zip\"}"))["version"]);
            Assert.Equal("<html>3.2.0-beta.1</html>", Text("index.html"));
            Assertions.Error(1009, m_Host.Call("updateapplication", "{\"appversion\":\"3.2.0\",\"path\":\"webclient.zip\"}"));
            Assertions.Error(1036, m_Host.Call("updateapplication", "{\"appversion\":\"three\",\"path\":\"webclient.zip\"}"));
            Assertions.Error(1011, m_Host.Call("updateapplication", "{\"appversion\":\"3.1.0\",\"path\":\"none.zip\"}"));
            Assertions.Error(1014, m_Host.Call("updateapplication", "{\"appversion\":\"3.0.0\"}", "operator"));
            Assertions.Error(1003, m_Host.Call("updateapplication", "{}"));
            // a finished update leaves module operations free
            Assertions.Ok(m_Host.Call("removemodule", "{\"moduleid\":\"hello\"}"));
        }

        [Fact]
        public void TheLicenceRefusalComesBackAsAnError()
        {
            // The refusal comes back as an error result whose errormsg field carries the text.
            Hashtable license = Assertions.Error(1040, m_Host.Call("getlicense", "{}"));
            Assert.Contains("no license", (string)license["errormsg"]);
            Assertions.Error(1040, m_Host.Call("reloadlicense", "{}"));
        }
    }
}
