using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lanvaria.Classes;
using lanvaria.Objects;
using lanvaria.Tcp;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>The rules the calls rest on: JSON, the XML mapper, conversions, versions and web requests.</summary>
    public class LibraryTests
    {
        [Fact]
        public void JsonParsing()
        {
            Hashtable ht = (Hashtable)ParserJSON.Parse("{\"a\":[1,2.5,\"x\",true,null,{}],\"big\":12345678901,\"date\":\"2020-01-02T03:04:05\"}");
            ArrayList a = (ArrayList)ht["a"];
            Assert.Equal(new object[] { 1, 2.5, "x", true, null }, a.GetRange(0, 5).ToArray());
            Assert.IsType<Hashtable>(a[5]);
            Assert.Equal(12345678901L, ht["big"]);
            Assert.Equal("2020-01-02T03:04:05", ht["date"]);
            Assert.Equal("x", ParserJSON.Parse("\"x\""));
            Assert.ThrowsAny<Exception>(() => ParserJSON.Parse("{\"a\":"));
            Assert.ThrowsAny<Exception>(() => ParserJSON.Parse("{} trailing"));
            Assert.ThrowsAny<Exception>(() => ParserJSON.Parse(""));

            Hashtable output = new Hashtable { { "text", "Привет \"q\"" }, { "list", new ArrayList { 1, Guid.Empty } } };
            Hashtable back = (Hashtable)ParserJSON.Parse(ParserJSON.GetString(output));
            Assert.Equal("Привет \"q\"", back["text"]);
            Assert.Equal(Guid.Empty.ToString(), ((ArrayList)back["list"])[1]);
            ParserJSON.UseUnicodeEscape = true;
            try
            {
                Assert.Equal("\"\\u041f\"", ParserJSON.GetString("П"));
            }
            finally
            {
                ParserJSON.UseUnicodeEscape = false;
            }
        }

        [Fact]
        public void XmlMapperRoundTrip()
        {
            CMapperXmlItemSetCollection collection = new CMapperXmlItemSetCollection("forms");
            CMapperXmlItemSet set = new CMapperXmlItemSet();
            set.Name = "parameter";
            set.IdName = "users";
            set.Add(CMapperXmlItem.GetItem("paramkey", "a < b & \"c\""));
            set.Add(CMapperXmlItem.GetItem("paramtype", 6, "tablequery"));
            set.Add(CMapperXmlItem.GetItem("empty", ""));
            set.SubSets.Name = "query";
            CMapperXmlItemSet sub = new CMapperXmlItemSet();
            sub.Add(CMapperXmlItem.GetItem("connectiontype", "1", "sql"));
            set.SubSets.Add(sub);
            collection.Add(set);
            collection.Add(new CMapperXmlItemSet());

            CMapperXmlItemSetCollection back = CMapperXmlItemSetCollection.FromXml(collection.WriteToXml("availableforms"));
            Assert.Equal("forms", back.Name);
            Assert.Equal(2, back.Count);
            Assert.Equal("parameter", back[0].Name);
            Assert.Equal("users", back[0].IdName);
            Assert.Equal("a < b & \"c\"", CMapperXmlItem.GetValueName(back[0][0]));
            Assert.Equal(new[] { "paramtype", "6", "tablequery" }, new[] { back[0][1].Key, back[0][1].Id, CMapperXmlItem.GetValueName(back[0][1]) });
            Assert.Null(back[0][2].Id);
            Assert.Equal("", CMapperXmlItem.GetValueName(back[0][2]));
            Assert.Equal("query", back[0].SubSets.Name);
            Assert.Equal("1", back[0].SubSets[0][0].Id);
            Assert.Null(back[1].Name);
            Assert.Null(CMapperXmlItemSetCollection.FromXml(null));
            Assert.Null(CMapperXmlItemSetCollection.FromXml(""));
            Assert.Null(CMapperXmlItemSetCollection.FromXml("<a><set>"));
        }

        [Fact]
        public void Conversions()
        {
            Assert.True(Utils.IsNullBool((int)1, false));
            Assert.True(Utils.IsNullBool(2.5, false));
            Assert.False(Utils.IsNullBool((uint)0, true));
            Assert.True(Utils.IsNullBool("True", false));
            Assert.False(Utils.IsNullBool("0", true));
            Assert.True(Utils.IsNullBool("maybe", true));
            Assert.Equal(7, Utils.IsNullInt("7", 0));
            Assert.Equal(7, Utils.IsNullInt(7L, 0));
            Assert.Equal(-1, Utils.IsNullInt("seven", -1));
            Assert.Equal(-1, Utils.IsNullInt(1e12, -1));
            Assert.Equal(0.5, Utils.IsNullDouble("0.5", 0));
            Guid id = Guid.NewGuid();
            Assert.Equal(id, Utils.IsNullGuid(id.ToString().ToUpper(), Guid.Empty));
            Assert.Equal(Guid.Empty, Utils.IsNullGuid("no", Guid.Empty));
            Assert.Equal("d", Utils.IsNullString(DBNull.Value, "d"));
            Assert.Equal("1.5", Utils.IsNullString(1.5, ""));
            Assert.Equal("", Utils.IsNullStringStrict(new Hashtable { { "en", "x" } }, ""));
            Assert.Equal(Encoding.UTF8, Utils.DefineCharset("text/html; charset=utf-8", 11, Encoding.ASCII));
            Assert.Equal(Encoding.ASCII, Utils.DefineCharset("no-such-charset", -1, Encoding.ASCII));
        }

        [Fact]
        public void SemanticVersions()
        {
            Func<string, string, int> compare = (a, b) => new SemanticVersion(a).CompareTo(new SemanticVersion(b));
            Assert.Equal(1, compare("1.10.0", "1.9.0"));
            Assert.Equal(-1, compare("1.0.0-beta.2", "1.0.0"));
            Assert.Equal(-1, compare("1.0.0-beta.2", "1.0.0-beta.10"));
            Assert.Equal(-1, compare("1.0.0-2", "1.0.0-alpha"));
            Assert.Equal(0, compare("1.2", "1.2.0+build.5"));
            Assert.Equal(1, compare("2.0.0", "1.99.99"));
            Assert.Throws<FormatException>(() => new SemanticVersion("1.x"));
            Assert.Throws<FormatException>(() => new SemanticVersion(""));
        }

        [Fact]
        public void WebRequestResults()
        {
            using (TestHost host = new TestHost())
            {
                WaitObject wait;
                Assert.Equal(EWebResult.HttpError, Service.internal_MakeWebRequest(host.Store.Url + "/api/v1/modules/absent", 5000, Encoding.UTF8, out wait));
                Assert.Equal(404, wait.ResponseErrorCode);
                Assert.Equal(EWebResult.HttpTimeout, Service.internal_MakeWebRequest(host.Store.Url + "/test/slow?ms=3000", 300, Encoding.UTF8, out wait));
                Assert.Equal(EWebResult.HttpUndefined, Service.internal_MakeWebRequest("http://127.0.0.1:" + FreePort() + "/", 5000, Encoding.UTF8, out wait));

                byte[] bytes = new byte[256];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)i;
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(host.StoreDir, "all.zip"), bytes);
                Assert.Equal(EWebResult.Success, Service.internal_MakeWebRequest(host.Store.Url + "/packages/all.zip", 5000, Encoding.Default, out wait));
                Assert.Equal(bytes, Encoding.Default.GetBytes(wait.ResponseContent));
            }
        }

        [Fact]
        public void WebRequestPostRedirectsAndCookies()
        {
            using (TestHost host = new TestHost())
            {
                Hashtable post = Request(host.Store.Url + "/test/echo", "POST", "a=1&b=Привет", null);
                Assert.Equal("a=1&b=Привет", Crypt.FromB64((string)post["responsecontent"]));

                Hashtable set = Request(host.Store.Url + "/test/cookie?name=sid&value=abc", "GET", null, null);
                Assert.Equal(0, set["resultcode"]);
                Hashtable echo = Request(host.Store.Url + "/test/redirect?to=/test/echo-cookies", "GET", null, (Hashtable)set["cookies"]);
                Assert.Equal(0, echo["resultcode"]);
                string cookies = Crypt.FromB64((string)echo["responsecontent"]);
                Assert.Contains("sid=abc", cookies);
                Assert.Contains("LanvariaRegistrationCode=TEST", cookies);
                // cookies belong to the domain that set them
                Hashtable other = new Hashtable { { "http://localhost:1", ((Hashtable)set["cookies"])[host.Store.Url] } };
                Assert.DoesNotContain("sid=abc", Crypt.FromB64((string)Request(host.Store.Url + "/test/echo-cookies", "GET", null, other)["responsecontent"]));
            }
        }

        static Hashtable Request(string url, string method, string content, Hashtable cookies)
        {
            Hashtable result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            Hashtable data = new Hashtable { { "id", Guid.NewGuid() }, { "url", url }, { "method", method }, { "requestcontent", content },
                { "cookies", cookies }, { "regserial", "TEST" }, { "timeoutms", 5000 }, { "waittype", 2 } };
            new CWebRequest().Start(data, r => { result = r; done.Set(); });
            Assert.True(done.WaitOne(10000));
            return result;
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
