/*
 * Tests two building blocks directly: SemanticVersion ordering and the web request code, which is
 * checked against the store server of a TestHost created inside each test. Request fills a data
 * Hashtable, starts CWebRequest and blocks on a ManualResetEvent until the callback stores the
 * result, failing if that takes more than ten seconds. FreePort supplies a loopback port with
 * nothing listening, so a connection to it is refused.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using lanvaria.Objects;
using lanvaria.Tcp;
using Xunit;

namespace WebClientPlugin.Tests
{
    /// <summary>The rules the calls rest on: versions and web requests.</summary>
    public class LibraryTests
    {
        [Fact]
        public void SemanticVersions()
        {
            Func<string, string, int> compare = (a, b) => new SemanticVersion(a).CompareTo(new SemanticVersion(b));
            // Parts are compared as numbers (10 > 9). A prerelease sorts before its release, and
            // numeric prerelease parts compare as numbers (2 < 10) and sort before alphanumeric
            // ones. A missing patch counts as 0, and build metadata after "+" is ignored.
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
                // A 404 answer is reported as HttpError, and the status code is kept in
                // wait.ResponseErrorCode.
                Assert.Equal(EWebResult.HttpError, Service.internal_MakeWebRequest(host.Store.Url + "/api/v1/modules/absent", 5000, Encoding.UTF8, out wait));
                Assert.Equal(404, wait.ResponseErrorCode);
                // The server waits 3000 ms while the request allows only 300 ms, so the result is
                // HttpTimeout. A refused connection gives HttpUndefined.
                Assert.Equal(EWebResult.HttpTimeout, Service.internal_MakeWebRequest(host.Store.Url + "/test/slow?ms=3000", 300, Encoding.UTF8, out wait));
                Assert.Equal(EWebResult.HttpUndefined, Service.internal_MakeWebRequest("http://127.0.0.1:" + FreePort() + "/", 5000, Encoding.UTF8, out wait));

                // The file holds every byte value from 0 to 255. ISO-8859-1 maps each byte to
                // exactly one character and back, so an exact round trip shows the response body
                // was not altered in decoding.
                byte[] bytes = new byte[256];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)i;
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(host.StoreDir, "all.zip"), bytes);
                Assert.Equal(EWebResult.Success, Service.internal_MakeWebRequest(host.Store.Url + "/packages/all.zip", 5000, Encoding.GetEncoding("iso-8859-1"), out wait));
                Assert.Equal(bytes, Encoding.GetEncoding("iso-8859-1").GetBytes(wait.ResponseContent));
            }
        }

        [Fact]
        public void WebRequestPostRedirectsAndCookies()
        {
            using (TestHost host = new TestHost())
            {
                // responsecontent comes back as base64 and is decoded with Crypt.FromB64. The
                // Cyrillic text must survive the round trip.
                Hashtable post = Request(host.Store.Url + "/test/echo", "POST", "a=1&b=Привет", null);
                Assert.Equal("a=1&b=Привет", Crypt.FromB64((string)post["responsecontent"]));

                Hashtable set = Request(host.Store.Url + "/test/cookie?name=sid&value=YWJj=", "GET", null, null);
                Assert.Equal(0, set["resultcode"]);
                // The cookies set by the first response and the extra cookie string are sent on to
                // the redirect target. The regserial value also arrives there as the
                // LanvariaRegistrationCode cookie.
                Hashtable echo = Request(host.Store.Url + "/test/redirect?to=/test/echo-cookies", "GET", null, (Hashtable)set["cookies"], "extra=ZGVm=");
                Assert.Equal(0, echo["resultcode"]);
                string cookies = Crypt.FromB64((string)echo["responsecontent"]);
                Assert.Contains("sid=YWJj=", cookies);
                Assert.Contains("extra=ZGVm=", cookies);
                Assert.Contains("LanvariaRegistrationCode=TEST", cookies);
                // cookies belong to the domain that set them
                Hashtable other = new Hashtable { { "http://localhost:1", ((Hashtable)set["cookies"])[host.Store.Url] } };
                Assert.DoesNotContain("sid=", Crypt.FromB64((string)Request(host.Store.Url + "/test/echo-cookies", "GET", null, other)["responsecontent"]));
                // a query value that is already encoded is sent as it is
                Assert.Equal(0, Request(host.Store.Url + "/test/redirect?to=%2Ftest%2Fecho-cookies", "GET", null, null)["resultcode"]);
                // a POST answered with 302 goes on with GET
                Assert.Equal(0, Request(host.Store.Url + "/test/redirect?to=/test/echo-cookies", "POST", "a=1", null)["resultcode"]);
            }
        }

        static Hashtable Request(string url, string method, string content, Hashtable cookies, string additionalCookies = null)
        {
            Hashtable result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            Hashtable data = new Hashtable { { "id", Guid.NewGuid() }, { "url", url }, { "method", method }, { "requestcontent", content },
                { "cookies", cookies }, { "additionalcookies", additionalCookies }, { "regserial", "TEST" }, { "timeoutms", 5000 }, { "waittype", 2 } };
            new CWebRequest().Start(data, r => { result = r; done.Set(); });
            Assert.True(done.WaitOne(10000));
            return result;
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped right away, so
            // nothing answers on that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
