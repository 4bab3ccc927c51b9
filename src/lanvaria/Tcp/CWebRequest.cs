/*
 * Sends one HTTP request built from a Hashtable of settings, follows redirects by hand, keeps
 * cookies per domain, and hands the decoded body and status to a callback as a result Hashtable.
 * Start posts a message to a ThreadedQueue, and CheckInterrupt handles each message: it runs
 * Prepare to build and begin the HttpWebRequest, and the network callbacks RespCallback and
 * ReadCallBack then either post a restart for a redirect or gather the body until the end of the
 * stream posts a message that makes AfterRead decode it on the queue. Finish builds and delivers
 * the result once the run is over. The attempt in flight lives in m_CR, whose id lets callbacks of
 * a replaced attempt recognise themselves, and the volatile flags m_IsAlreadyExited,
 * m_IsRequestAborted and m_IsTimeout let timers, Abort and callbacks agree on how the run ends.
 * The waittype setting decides whether the result comes after the body is read, at once, or when a
 * timeout fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Net.Cache;
using System.Security.Cryptography.X509Certificates;
using lanvaria.Objects;
using lanvaria.Service;
using lanvaria.LogServer;

namespace lanvaria.Tcp
{
    /// <summary>
    /// Work after Start runs on the message queue, in network callbacks or in timer callbacks, and
    /// these hand work to each other through the fields below and queued message strings.
    /// </summary>
    public class CWebRequest
    {
        /// <summary>
        /// Settings read by Prepare on every attempt; RespCallback writes "method" back into this
        /// table after a 302 or 303, so the next Prepare sees it and the caller's table is changed
        /// as well.
        /// </summary>
        Hashtable m_Data;
        /// <summary>
        /// Prepare replaces this with the "id" setting; the value names the connection group of
        /// non-legacy requests and is returned as "id".
        /// </summary>
        Guid m_Id = Guid.NewGuid();        
        /// <summary>
        /// Receives the message strings posted by the Generate_ methods and passes each to
        /// OnQueueMessage, so Prepare, AfterRead and the close-down cases of CheckInterrupt run
        /// from the queue rather than from network callbacks.
        /// </summary>
        ThreadedQueue m_Queue;

        /// <summary>
        /// Gates both directions of cookie handling: building the Cookie header in Prepare and
        /// storing Set-Cookie values in RespCallback.
        /// </summary>
        bool m_SaveUseCookies = true;
        /// <summary>
        /// Size of each read chunk; ReadCallBack keeps a completely filled chunk as it is and
        /// copies shorter reads into arrays of exact length.
        /// </summary>
        int m_BufferSize = 65535;

        /// <summary>
        /// Domain of the first attempt; credentials are added only while the current domain equals
        /// it case-insensitively, so a redirect to another host is sent without them.
        /// </summary>
        string m_StartDomainURL = "";
        string m_DomainURL = "";
        /// <summary>
        /// Reset from "maxredirectcount" on every Prepare; RespCallback follows a Location only
        /// while the attempt count is at most this, so the default 20 lets 20 redirects be
        /// followed.
        /// </summary>
        int m_MaxRedirs = 20;

        /// <summary>
        /// Carries the address between attempts: Prepare sets it to the current address without its
        /// query string, and RespCallback overwrites it with the resolved Location before the
        /// restart.
        /// </summary>
        string m_RedirectAddress = "";

        /// <summary>
        /// Bundle for the attempt in flight; callbacks compare their state id with its id so those
        /// of a closed attempt do nothing, and it is set to null once the attempt is closed.
        /// </summary>
        CombinedRequest m_CR;

        /// <summary>
        /// Tracks whether a timer is registered with GlobalTimer for this instance; public Abort
        /// checks it before stopping the timer.
        /// </summary>
        volatile bool b_TimerStarted;
        /// <summary>
        /// Set by Prepare when the attempt has already ended (bad URL, body write failure,
        /// exception, or wait type 1); CheckInterrupt returns it so OnQueueMessage calls Finish.
        /// </summary>
        bool m_ShouldReturn;

        /// <summary>
        /// Maps a domain string to an IList of two-item lists holding a cookie name and its raw
        /// Set-Cookie text; it is the caller's "cookies" table when one was given, and Finish
        /// returns it as "cookies".
        /// </summary>
        Hashtable m_CookieDictionary;
        /// <summary>
        /// Counts attempts: 1 for the first request and one more per followed redirect; the
        /// wait-type handling and the start-domain snapshot apply only when it is 1.
        /// </summary>
        volatile int m_RedirectIteration;

        /// <summary>
        /// Set by either timer; Finish then reports result code 1 whatever the error code is.
        /// </summary>
        volatile bool m_IsTimeout;
        /// <summary>
        /// True once the outcome has been or is being reported; AfterRead then skips decoding, and
        /// Prepare's finally block does not call Finish itself.
        /// </summary>
        volatile bool m_IsAlreadyExited;
        /// <summary>
        /// True when the request was cancelled; the callbacks then return without posting errors,
        /// so exceptions caused by the abort stay silent.
        /// </summary>
        volatile bool m_IsRequestAborted;

        /// <summary>
        /// Exception texts, WebException messages and script-facing messages; Finish returns all
        /// three lists.
        /// </summary>
        List<string> m_ExcLog = new List<string>();
        List<string> m_ComponentLog = new List<string>();
        List<string> m_ScriptLog = new List<string>();

        /// <summary>
        /// 0 means success; 1 marks a generic failure, 661 to 668 mark the internal failure points
        /// set below, and an HTTP status code is stored when a WebException carries a response.
        /// </summary>
        int m_ErrorCode;
        /// <summary>
        /// Computed by Finish: 0 success, 1 timeout, 2 error.
        /// </summary>
        int m_ResultCode;
        string m_ResponseContent = "";
        /// <summary>
        /// Receives the result Hashtable from Finish; cleared after a successful call and by public
        /// Abort, so nothing is delivered after an Abort.
        /// </summary>
        MethodInvokerHash m_ResultInvoker;

        /// <summary>
        /// Process-wide guard so the ServicePointManager settings are applied by a single
        /// constructor call.
        /// </summary>
        static int m_IsServicePointManagerIsInited = 0;        

        /// <summary>
        /// Applies the global network settings on first use and creates the message queue; no
        /// request is sent until Start is called.
        /// </summary>
        public CWebRequest()
        {
            internal_InitWebRequestServicePointManager();
            m_Queue = new ThreadedQueue(OnQueueMessage);           
        }

        private void internal_InitWebRequestServicePointManager()
        {
            // The plain read lets later constructions return without touching the counter;
            // Interlocked.Increment makes exactly one caller see 1 and apply the settings even
            // when two constructors race. These settings are process-wide and affect every
            // HttpWebRequest in the process.
            if (m_IsServicePointManagerIsInited > 0)
            {
                return;
            }

            if (Interlocked.Increment(ref m_IsServicePointManagerIsInited) > 1)
            {
                return;
            }

            // 0 removes the limit on the number of ServicePoint objects; idle connections are
            // dropped after 1000 ms.
            ServicePointManager.MaxServicePoints = 0;

            ServicePointManager.MaxServicePointIdleTime = 1000;
            ServicePointManager.UseNagleAlgorithm = true;
            // Without the Expect: 100-continue handshake, a request body is sent straight after
            // the headers instead of after a 100 reply.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.CheckCertificateRevocationList = true;
            ServicePointManager.DefaultConnectionLimit = 10;
            // Together with the revocation-list check above, the callback accepts a server
            // certificate only when no SSL policy error was reported; DefaultConnectionLimit
            // allows 10 connections per endpoint.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, policyErrors) => policyErrors == SslPolicyErrors.None;
        }

        ///////////////////////////////////////////////////////////////////////////////
        //public - start

        public bool Start(Hashtable data)
        {
            // The request runs asynchronously: the posted restart message makes the queue call
            // Prepare, and this returns true at once without knowing the outcome.
            m_Data = data;
            Generate_Restart();
            return true;
        }

        public bool Start(Hashtable data, MethodInvokerHash invoker)
        {
            // The callback is stored before the first message is queued, so Finish can hand the
            // result Hashtable to it.
            m_ResultInvoker = invoker;
            return Start(data);
        }

        ///////////////////////////////////////////////////////////////////////////////
        //timer

        void StartTimer(double intervalms, Delegate handler)
        {
            // The flag is set before registering; StopTimer passes the same instance to
            // GlobalTimer to cancel it.
            b_TimerStarted = true;
            GlobalTimer.StartTimer(this, intervalms, handler);
        }

        void StopTimer()
        {
            // Called from Finish and from the early error exits of the callbacks, so a pending
            // timeout is cancelled once the outcome is known.
            b_TimerStarted = false;
            GlobalTimer.StopTimer(this);
        }

        void TimerRequestAbort_Elapsed()
        {
            // Wait type 2 timeout. The flags are set before Abort so that the failing
            // EndGetResponse or read is ignored by the callbacks; the queued Abort message then
            // closes the attempt and makes CheckInterrupt return true, and Finish reports result
            // code 1. Exceptions here are swallowed.
            b_TimerStarted = false;

            try
            {
                m_IsTimeout = true;
                m_IsAlreadyExited = true;
                m_IsRequestAborted = true;
                if (m_CR != null && m_CR.request != null) m_CR.request.Abort();
                Generate_Abort();
            }
            catch
            {
            }
        }

        void TimerRequestExit_Elapsed()
        {
            // Wait type 3 timeout: the request is not cancelled, but ComponentExit marks the run
            // as exited, so Finish reports result code 1 now, and the later AfterRead skips
            // decoding and only closes the attempt.
            b_TimerStarted = false;
            m_IsTimeout = true;
            Generate_Exit();
        }

        ///////////////////////////////////////////////////////////////////////////////
        // определение кодировки по содержимому

        Encoding GetCharset(string text, Encoding defenc)
        {
            // Looks for a charset in an HTML meta content attribute and for an encoding in an XML
            // declaration; each regex captures the name in group 1.
            string charset = "";
            Match metamatch = Regex.Match(text, "<meta(?:\\s+|\\s+.*['\\;\\s\"])content\\s*=\\s*['\"].*charset\\s*=\\s*['\"]?([^'\"]+)['\"]?['\"].*>", RegexOptions.IgnoreCase);
            Match xmlmatch = Regex.Match(text, "<\\?xml(?:\\s+|\\s+.*['\\;\\s\"])encoding\\s*=\\s*\"([^\"]+)\".*\\?>", RegexOptions.IgnoreCase);

            // When both are found, the name whose text appears first in the document wins. IndexOf
            // searches for the captured name rather than the match position, so with a meta
            // charset utf-8 ahead of an XML encoding ISO-8859-1 the result is UTF-8.
            if (metamatch.Success && xmlmatch.Success)
            {
                if (text.IndexOf(metamatch.Groups[1].Value) < text.IndexOf(xmlmatch.Groups[1].Value))
                {
                    charset = metamatch.Groups[1].Value.ToUpper();
                }
                else
                {
                    charset = xmlmatch.Groups[1].Value.ToUpper();
                }
            }
            else if (metamatch.Success)
            {
                charset = metamatch.Groups[1].Value.ToUpper();
            }
            else if (xmlmatch.Success)
            {
                charset = xmlmatch.Groups[1].Value.ToUpper();
            }

            // The upper-cased name, empty when nothing matched, goes to Utils.DefineCharset with
            // position -1 and the fallback; AfterRead recognises that no charset was found when it
            // gets its fallback object back.
            return Utils.DefineCharset(charset, -1, defenc);
        }

        /////////////////////////////////////////////////////////////////////////////
        // обработчики

        void Generate_Error()
        {
            // Each Generate_ method only posts a message string; the matching work runs later in
            // CheckInterrupt on the queue, so the caller returns at once.
            RegisterMessage("XMLRequest_Error");
        }
        void Generate_Restart()
        {
            RegisterMessage("XMLRequest_RestartPrepare");
        }
        void Generate_ReadFinished()
        {
            RegisterMessage("XMLRequest_ReadFinished");
        }
        void Generate_Abort()
        {
            RegisterMessage("XMLRequest_Abort");
        }

        void Generate_Done()
        {
            RegisterMessage("XMLRequest_Done");
        }
        void Generate_Exit()
        {
            RegisterMessage("XMLRequest_ComponentExit");
        }

        ///////////////////////////////////////////////////////////////////////////////
        // обработка сообщений

        void RegisterMessage(object message)
        {
            m_Queue.RegisterMessage(message);
        }
        void OnQueueMessage(object message)
        {
            // Finish runs when CheckInterrupt reports that the run has ended; messages that only
            // move the work forward return false.
            if (CheckInterrupt(message)) Finish();
        }

        ///////////////////////////////////////////////////////////////////////////////
        // подготовка и запуск споединения

        void Prepare()
        {
            // Builds and starts one HTTP attempt from m_Data, both for the first request and for
            // every redirect. It ends either by calling BeginGetResponse, with RespCallback
            // continuing the work, or by setting m_ShouldReturn so the run is reported.
            try
            {
                // Cleared at the start of each attempt so a redirect does not inherit a pending
                // finish.
                m_ShouldReturn = false;

                //id
                m_Id = Utils.IsNullGuid(m_Data["id"], Guid.Empty);
                //max redir count
                int maxredirs = Utils.IsNullInt(m_Data["maxredirectcount"], 20);
                //addit cookies
                string additional_cookies = Utils.IsNullString(m_Data["additionalcookies"], "");
                //addit headers
                string additional_headers = Utils.IsNullString(m_Data["additionalheaders"], "");
                //url
                string url = Utils.IsNullString(m_Data["url"], "");
                //user agent
                string useragent = Utils.IsNullString(m_Data["useragent"], "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)");
                //http method
                string method = Utils.IsNullString(m_Data["method"], "GET").ToUpper();
                //http web request old properties
                bool http_request_old = Utils.IsNullBool(m_Data["HttpWebRequestOldProperties"], false);
                //http web request keepalive
                bool http_request_keepalive = Utils.IsNullBool(m_Data["HttpWebRequestKeepAlive"], true);
                //требуется ли авторизация?
                bool useauths = Utils.IsNullBool(m_Data["useauth"], false);
                //логин
                string authlogin = Utils.IsNullString(m_Data["authlogin"], "");
                //пароль
                string authpass = Utils.IsNullString(m_Data["authpass"], "");
                //требуется ли предварительная авторизация?
                bool preauthenticate = Utils.IsNullBool(m_Data["preauthenticate"], false);
                //требуется ли прокси-сервер?
                bool useproxys = Utils.IsNullBool(m_Data["useproxy"], false);
                //адрес прокси-сервера
                string proxyaddr = Utils.IsNullString(m_Data["proxyaddr"], "");
                //порт прокси-сервера
                int proxyport = Utils.IsNullInt(m_Data["proxyport"], 0);
                //логин прокси 
                string proxylogin = Utils.IsNullString(m_Data["proxylogin"], "");
                //пароль прокси
                string proxypass = Utils.IsNullString(m_Data["proxypass"], "");
                //регистрационный серийный номер
                string regserial = Utils.IsNullString(m_Data["regserial"], "0");
                //cookies
                Hashtable cookies = m_Data["cookies"] as Hashtable;
                // Taken from the settings on every attempt, so the table the caller supplied is
                // the one cookies are read from here and written to by RespCallback.
                m_CookieDictionary = cookies;
                //запрашиваемый тип контента
                string contenttype = Utils.IsNullString(m_Data["contenttype"], "");
                //контент, посылаемый на сервер
                string requestcontent = Utils.IsNullString(m_Data["requestcontent"], "");
                //кодировка контента, посылаемого на сервер
                string encoding = Utils.IsNullString(m_Data["requestcontentencoding"], Encoding.UTF8.HeaderName);
                //время ожидания
                double timeout = Utils.IsNullDouble(m_Data["timeoutms"], 0.0);
                //на какой момент считаем, что работа выполнена
                int waittype = Utils.IsNullInt(m_Data["waittype"], 0);

                //регистрируем итерацию перенаправлений
                m_RedirectIteration++;

                //сохраняем значение максимального количества перенаправлений по умолчанию
                m_MaxRedirs = maxredirs;

                //получение url запроса
                if (String.IsNullOrEmpty(url)) { m_ScriptLog.Add("URL is undefined"); m_ShouldReturn = true; return; }

                //если это перенаправление, то переходим на новый адрес
                string addr = "";
                // The first attempt uses the "url" setting; later attempts use the Location that
                // RespCallback resolved.
                if (m_RedirectIteration <= 1)
                {
                    addr = url;
                }
                else
                {
                    addr = m_RedirectAddress;
                }

                //теперь m_RedirectAddress - это адрес, который мы должны высветить при ошибке
                m_RedirectAddress = addr;

                //экранизация url-строки
                int pos = addr.IndexOf("?");
                // Each query value is decoded and then re-encoded as UTF-8, so raw and already
                // encoded values end up in one form, while names and '=' are kept. A fragment
                // without '=' gives pos -1, so the whole fragment is treated as a value.
                // m_RedirectAddress keeps the part before '?', and relative redirects are resolved
                // against it.
                if (pos >= 0)
                {
                    m_RedirectAddress = addr.Substring(0, pos);
                    string split = addr.Remove(0, pos + 1);
                    addr = addr.Substring(0, pos + 1);
                    var fragments = split.Split('&');
                    for (var fragindex = 0; fragindex < fragments.Length; fragindex++)
                    {
                        var frag = fragments[fragindex];
                        if (fragindex > 0) addr += "&";
                        pos = frag.IndexOf("=");
                        addr += frag.Substring(0, pos + 1);
                        string param = frag.Remove(0, pos + 1);
                        addr += lanvaria.Objects.Crypt.ToUrlEncodeUTF8(lanvaria.Objects.Crypt.FromUrlEncodeUTF8(param));
                    }
                }
                // Checked after re-encoding because the address text has just been rebuilt.
                if (String.IsNullOrEmpty(addr)) { m_ScriptLog.Add("URL is empty"); m_ShouldReturn = true; return; }

                //составление домена
                int pos1 = addr.IndexOf("/", 8);
                int pos2 = addr.IndexOf("?", 8);
                if (pos2 == -1) pos2 = pos1;
                if (pos1 == -1) pos1 = pos2;
                int min = Math.Min(pos1, pos2);
                if (min < 0)
                {
                    m_DomainURL = addr;
                }
                else
                {
                    m_DomainURL = addr.Substring(0, min);
                }

                // Recorded only on the first attempt so that later redirects can be compared with
                // it before credentials are added.
                if (m_RedirectIteration <= 1)
                {
                    m_StartDomainURL = m_DomainURL;
                }

                //формирование запроса
                try
                {
                    //аутентификация: алгоритмы Basic и Digest
                    //при недостаточ. правах доступа высылает 401 Unauthorized - запрошенный ресурс недоступен
                    //при пред. Authenticate высылает 403 Forbidden - недостаточно прав для доступа к запрошенному ресурсу
                    //без пред. Authenticate при Credentials.IsDefaultCredentials==true   высылает 401 Unauthorized
                    //без пред. Authenticate при Credentials.IsDefaultCredentials==false  высылает 401 Unauthorized, но уже два раза!?!?
                    //PreAuthenticate работает только при Basic аутентификации
                    //получается, что запрос будет верным только с PreAuthenticate
                    //вообще, если знаешь тип, то PreAuthenticate всегда зачем-то нужна, а так AuthorizationUI будет
                    //PreAuthenticate может еще и ошибку 400 вернуть, если тип аутентификации не basic

                    System.Net.HttpWebRequest request = WebRequest.Create(addr) as HttpWebRequest;
                    
                    request.UserAgent = useragent;
                    request.Method = method;
                    // Automatic redirects are off so RespCallback receives the redirect response
                    // itself, stores its cookies and counts the hop against m_MaxRedirs.
                    request.AllowAutoRedirect = false;

                    // Legacy mode sets only KeepAlive. The other mode asks for gzip decompression,
                    // bypasses the cache, sends no chunked body, closes the connection after use
                    // and places the request in a connection group named after m_Id, which
                    // CloseObjects closes afterwards.
                    if (http_request_old)
                    {
                        request.KeepAlive = http_request_keepalive;
                    }
                    else
                    {
                        request.AutomaticDecompression = DecompressionMethods.GZip;
                        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                        request.SendChunked = false;
                        request.KeepAlive = false;
                        request.Pipelined = false;
                        request.ConnectionGroupName = m_Id.ToString();
                    }

                    //аутентификация (только для домена исходного запроса)
                    if (useauths && String.Equals(m_DomainURL, m_StartDomainURL, StringComparison.OrdinalIgnoreCase))
                    {
                        // PreAuthenticate follows the "preauthenticate" setting in both branches
                        // below.
                        request.PreAuthenticate = preauthenticate;

                        //Pre-Authentication

                        if (preauthenticate)
                        {
                            // Pre-authentication also adds an explicit Basic header, so the first
                            // request already carries the login; login u with password p gives
                            // Authorization: Basic dTpw.
                            request.Credentials = new NetworkCredential(authlogin, authpass);
                            bool isproxy = false;
                            string authinfo = String.Format("{0}:{1}", authlogin, authpass);
                            authinfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(authinfo));
                            string headervalue = String.Format("{0}: Basic {1}", isproxy ? "Proxy-Authorization" : "Authorization", authinfo);
                            request.Headers.Add(headervalue);
                        }
                        else
                        {
                            //Pre-Authentication Работает только для Basic аутентификации
                            //Поэтому нужно задавать несколько разных типов аутентификации
                            CredentialCache mycache = new CredentialCache();

                            // Without pre-authentication the credentials are offered only after a
                            // server challenge, registered for both Basic and Digest on the domain
                            // URI; the Digest entry uses the domain string as its credential
                            // domain.
                            mycache.Add(new Uri(m_DomainURL), "Basic", new NetworkCredential(authlogin, authpass));
                            mycache.Add(new Uri(m_DomainURL), "Digest", new NetworkCredential(authlogin, authpass, m_DomainURL));


                            request.Credentials = mycache;
                        }
                    }

                    // Setting Proxy to null makes the request connect directly instead of through
                    // the system default proxy.
                    if (!useproxys)
                    {
                        request.Proxy = null;
                    }
                    else
                    {
                        //proxy
                        WebProxy proxy = new WebProxy(proxyaddr, proxyport);

                        // With both proxy login and password empty, the process's default
                        // credentials are sent to the proxy.
                        if (proxylogin == "" && proxypass == "")
                            proxy.Credentials = CredentialCache.DefaultCredentials;
                        else
                            proxy.Credentials = new NetworkCredential(proxylogin, proxypass);
                        request.Proxy = proxy;
                    }

                    // Builds one Cookie header by hand: the registration cookie first, then the
                    // stored cookies for this domain, then the additional cookies, with each name
                    // used once. The CookieCollection only keeps their order; paths and other
                    // attributes are not sent.
                    if (m_SaveUseCookies)
                    {
                        IList temp_cookies = null;
                        if (m_CookieDictionary != null)
                        {
                            temp_cookies = m_CookieDictionary[m_DomainURL] as IList;
                        }

                        var cookiecollection = new CookieCollection();
                        var cookiesREGset = new Hashtable();

                        //при регистрации системы берем из первого входящего соединения regserial
                        string name = "LanvariaRegistrationCode";

                        // The registration cookie is always added first, and its name is reserved,
                        // so stored or additional cookies with the same name are dropped.
                        var cookieREG = new Cookie(name, regserial, "/");
                        cookiecollection.Add(cookieREG);
                        cookiesREGset[name] = cookieREG;
                        
                        
                        if (temp_cookies != null)
                        {
                            for (var i = 0; i < temp_cookies.Count; i++)
                            {
                                // Each stored entry is a name and the raw Set-Cookie text; the
                                // name is read again from the first segment of that text. For
                                // "sid=abc; path=/app" the name is sid, the value abc, and the
                                // second segment becomes the attribute pair " path" and "/app".
                                IList temp = temp_cookies[i] as IList;
                                string tcookie = Utils.IsNullString(temp[1], "");
                                var c_frags = tcookie.Split(';');
                                var c_name = "";
                                var c_value = "";
                                if (c_frags.Length > 0)
                                {
                                    var c_item = c_frags[0].Split(new[] { '=' }, 2);
                                    c_name = c_item[0];
                                    if (c_item.Length > 1) c_value = c_item[1];
                                }


                                if (cookiesREGset.Contains(c_name) == false && c_name != name)
                                {
                                    // Up to three attributes after the value are parsed; any
                                    // further segments are ignored.
                                    var attributes = new string[3, 2];


                                    if (c_frags.Length > 1)
                                    {
                                        var item = c_frags[1].Split('=');
                                        attributes[0, 0] = item[0];
                                        if (item.Length > 1) attributes[0, 1] = item[1];
                                    }



                                    if (c_frags.Length > 2)
                                    {
                                        var item = c_frags[2].Split('=');
                                        attributes[1, 0] = item[0];
                                        if (item.Length > 1) attributes[1, 1] = item[1];
                                    }



                                    if (c_frags.Length > 3)
                                    {
                                        var item = c_frags[3].Split('=');
                                        attributes[2, 0] = item[0];
                                        if (item.Length > 1) attributes[2, 1] = item[1];
                                    }

                                    string c_path = "";

                                    // Only path is used; attribute names are lower-cased and
                                    // trimmed before matching, while values are taken as they are.
                                    for (var j = 0; j < 3; j++)
                                    {
                                        var attributeName = attributes[j, 0];
                                        var attributeValue = attributes[j, 1];

                                        if (attributeName != null && attributeValue != null)
                                        {
                                            switch (attributeName.ToLower().Trim())
                                            {
                                                case "path":
                                                    c_path = attributeValue;
                                                    break;
                                                case "domain":
                                                    //просто не учитываем - оно нам не надо
                                                    break;
                                                case "expires":
                                                    //просто не учитываем - оно нам не надо
                                                    break;
                                            }
                                        }
                                    }

                                    var cookieTemp = new Cookie(c_name, c_value, c_path);



                                    cookiecollection.Add(cookieTemp);
                                    cookiesREGset[c_name] = cookieTemp;
                                }
                            }
                        }

                        // Additional cookies are split on line breaks, commas and semicolons, so
                        // "a=1; b=2" adds a and b; pieces without '=' are skipped, and the value
                        // keeps everything after the first '=', so x=a=b gives name x and value
                        // a=b.
                        if (additional_cookies != "")
                        {
                            foreach (var fragi in additional_cookies.Split(new[] { '\r', '\n', ',', ';' }))
                            {
                                string frag = fragi.Trim(new[] { ' ', '\t', '\r', '\n', ';', ',' });
                                if (frag == "") continue;
                                if (frag.IndexOf("=") < 0) continue;
                                var frags = frag.Split(new[] { '=' }, 2);
                                string name1 = frags[0];
                                string value1 = frags[1];
                                if (cookiesREGset.Contains(name1)) continue;
                                if (name1 == name) continue;
                                var cookie1 = new Cookie(name1, value1, "/");
                                cookiecollection.Add(cookie1);
                                cookiesREGset[name1] = cookie1;
                            }
                        }

                        // Written as a raw header so the values go out exactly as stored, joined
                        // by "; "; with nothing stored or added, only the registration cookie is
                        // sent, with value 0 when regserial is unset.
                        var cookieasstring = new StringBuilder();
                        cookieasstring.Append("Cookie: ");
                        for (var j = 0; j < cookiecollection.Count; j++)
                        {
                            if (j > 0) cookieasstring.Append("; ");
                            cookieasstring.Append(String.Format("{0}={1}", cookiecollection[j].Name, cookiecollection[j].Value));
                        }
                        request.Headers.Add(cookieasstring.ToString());
                    }

                    //content type headers
                    request.ContentType = "application/x-www-form-urlencoded";

                    // Content type precedence: form-urlencoded by default, then the "contenttype"
                    // setting, then a Content-Type line among the additional headers, which is
                    // applied last.
                    if (String.IsNullOrEmpty(contenttype) == false)
                    {
                        request.ContentType = contenttype;
                    }
                    // Each non-empty line must look like Name: value, with a non-empty name and
                    // something after the colon; other lines are skipped. Headers that
                    // HttpWebRequest controls through properties are mapped to them,
                    // Content-Length is dropped because it is set from the body, and the rest go
                    // into Headers. A failure on one header is logged and the loop continues.
                    foreach (var headerline in additional_headers.Split(new[] { '\r', '\n' }))
                    {
                        var header = headerline.Trim(new[] { '\r', '\n', '\t', ' ' });
                        if (header == "") continue;
                        int posheader = header.IndexOf(":");
                        if (posheader <= 0) continue;
                        if (posheader == header.Length - 1) continue;
                        var headername = header.Substring(0, posheader).Trim();
                        var headervalue = header.Remove(0, posheader + 1).Trim();

                        try
                        {
                            switch (headername.ToLower())
                            {
                                case "accept":
                                    request.Accept = headervalue;
                                    break;
                                case "connection":
                                    // KeepAlive is first set from whichever of the two tokens the
                                    // value contains; an exact keep-alive or close value stops
                                    // there, and any other value is passed on to Connection.
                                    var lowervalue = headervalue.ToLower().Trim();
                                    if (lowervalue.IndexOf("keep-alive") >= 0)
                                    {
                                        request.KeepAlive = true;
                                    }
                                    else if (lowervalue.IndexOf("close") >= 0)
                                    {
                                        request.KeepAlive = false;
                                    }
                                    if (lowervalue.Equals("keep-alive") || lowervalue.Equals("close")) break;
                                    request.Connection = headervalue;
                                    break;
                                case "content-type":
                                    request.ContentType = headervalue;
                                    break;
                                case "content-length":
                                    break;
                                case "expect":
                                    request.Expect = headervalue;
                                    break;
                                case "transfer-encoding":
                                    request.TransferEncoding = headervalue;
                                    break;
                                case "user-agent":
                                    request.UserAgent = headervalue;
                                    break;
                                case "keep-alive":
                                    headervalue.ToLower();
                                    // KeepAlive becomes true only for the exact values 1 or true;
                                    // any other value turns it off.
                                    request.KeepAlive = (headervalue == "1" || headervalue == "true");
                                    break;
                                default:
                                    request.Headers.Add(header);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            m_ExcLog.Add(ex.ToString());
                        }
                    }

                    byte[] postdata = null;

                    // Every method except GET gets a body: the "requestcontent" text encoded with
                    // the "requestcontentencoding" name (UTF-8 by default), with ContentLength set
                    // to its byte count even when that is 0. An unknown encoding name throws, and
                    // the attempt ends with error code 1.
                    switch (method)
                    {
                        case "GET":
                            break;
                        default:
                            {
                                postdata = Encoding.GetEncoding(encoding).GetBytes(requestcontent);
                                request.ContentLength = postdata.Length;
                                break;
                            }
                    }

                    // A fresh id for every attempt lets callbacks of a replaced attempt recognise
                    // that they are stale.
                    m_CR = new CombinedRequest();
                    m_CR.id = Guid.NewGuid();
                    m_CR.request = request;

                    // Writing the body waits at most 10 seconds for the stream and another 10 for
                    // the write. Each failure sets its own code (661 stream wait, 662 no stream,
                    // 663 write wait, 664 write error), marks the run exited and aborted, and
                    // returns with m_ShouldReturn set so that CheckInterrupt reports it. An empty
                    // body skips all of this.
                    if (postdata != null && postdata.Length > 0)
                    {
                        IAsyncResult begingetrequeststream_result = request.BeginGetRequestStream(null, null);
                        if (begingetrequeststream_result.IsCompleted == false && 
                            begingetrequeststream_result.AsyncWaitHandle.WaitOne(10 * 1000, false) == false)
                        {
                            m_IsAlreadyExited = true;
                            m_IsRequestAborted = true;
                            m_ShouldReturn = true;
                            m_ErrorCode = 661;
                            return;
                        }

                        Stream requeststream = request.EndGetRequestStream(begingetrequeststream_result);
                        if (requeststream == null)
                        {
                            m_IsAlreadyExited = true;
                            m_IsRequestAborted = true;
                            m_ShouldReturn = true;
                            m_ErrorCode = 662;
                            return;
                        }

                        begingetrequeststream_result = requeststream.BeginWrite(postdata, 0, postdata.Length, null, null);
                        if (begingetrequeststream_result.IsCompleted == false && 
                            begingetrequeststream_result.AsyncWaitHandle.WaitOne(10 * 1000, false) == false)
                        {
                            m_IsAlreadyExited = true;
                            m_IsRequestAborted = true;
                            m_ShouldReturn = true;
                            requeststream.Close();
                            m_ErrorCode = 663;
                            return;
                        }
                        try
                        {
                            requeststream.EndWrite(begingetrequeststream_result);
                        }
                        catch
                        {
                            m_IsAlreadyExited = true;
                            m_IsRequestAborted = true;
                            m_ShouldReturn = true;
                            m_ErrorCode = 664;
                            return;
                        }
                        finally
                        {
                            // The request stream is closed whether EndWrite succeeds or throws.
                            requeststream.Close();
                        }
                    }

                    // Wait types apply only to the first attempt; redirect attempts just start the
                    // response, and a timer started by the first attempt keeps running across
                    // them.
                    if (m_RedirectIteration <= 1)
                    {
                        switch (waittype)
                        {
                            // Wait type 0: the result is reported once the body has been read and
                            // decoded.
                            case 0:
                                {
                                    m_CR.request.BeginGetResponse(RespCallback, m_CR);
                                    break;
                                }
                            case 1:
                                {
                                    // Wait type 1 reports at once: m_ShouldReturn makes
                                    // CheckInterrupt return true, so Finish runs with empty
                                    // content, and m_IsAlreadyExited keeps the finally block below
                                    // from calling Finish itself. The response, with automatic
                                    // redirects on, is still read, and AfterRead then only closes
                                    // it.
                                    m_ShouldReturn = true;
                                    m_IsAlreadyExited = true;
                                    m_IsRequestAborted = false;
                                    request.AllowAutoRedirect = true;
                                    m_CR.request.BeginGetResponse(RespCallback, m_CR);
                                    break;
                                }
                            case 2:
                                {
                                    // Wait type 2: after timeout ms the abort timer cancels the
                                    // request and result code 1 is reported; a timeout of 0 or
                                    // less starts no timer.
                                    m_CR.request.BeginGetResponse(RespCallback, m_CR);

                                    if (timeout > 0)
                                    {
                                        request.Timeout = (int)timeout;
                                        StartTimer(timeout, new MethodInvokerSimple(TimerRequestAbort_Elapsed));
                                    }

                                    break;
                                }
                            case 3:
                                {
                                    // Wait type 3: after timeout ms the run is reported as timed
                                    // out, but the request is left running.
                                    m_CR.request.BeginGetResponse(RespCallback, m_CR);

                                    if (timeout > 0)
                                    {
                                        request.Timeout = (int)timeout;
                                        StartTimer(timeout, new MethodInvokerSimple(TimerRequestExit_Elapsed));
                                    }

                                    break;
                                }
                        }
                    }
                    else
                    {
                        m_CR.request.BeginGetResponse(RespCallback, m_CR);
                    }
                    return;
                }
                catch (System.Threading.ThreadAbortException)
                {
                }
                catch (Exception exception)
                {
                    // Any other failure while building or starting the request is logged with
                    // error code 1.
                    m_ExcLog.Add("--- Web Request. " + exception.ToString());
                    m_ErrorCode = 1;
                }
                // Reached only after a caught exception, because every path through the try block
                // returns first.
                m_ShouldReturn = true;
            }
            finally
            {
                // Early endings such as a missing URL are reported here directly; endings that set
                // m_IsAlreadyExited are left to CheckInterrupt, which returns m_ShouldReturn to
                // OnQueueMessage.
                if (m_ShouldReturn && !m_IsAlreadyExited)
                {
                    Finish();
                }
            }
        }

        void RespCallback(IAsyncResult asyncResult)
        {
            // Completes the response on a network callback thread. Failures are posted as
            // XMLRequest_Error instead of being handled here, a Set-Cookie header is merged into
            // the cookie table, a Location header restarts Prepare on the queue, and otherwise the
            // body read begins.
            try
            {
                var state = asyncResult.AsyncState as CombinedRequest;
                // Codes 665 and 666 mark a callback without a usable state; the timer is stopped
                // before the error is posted.
                if (state == null) { StopTimer(); m_ErrorCode = 665; Generate_Error(); return; }
                // A callback from a replaced or closed attempt is ignored without touching any
                // shared state.
                if (m_CR == null || state.id != m_CR.id) return;
                var request = state.request;
                if (request == null) { StopTimer(); m_ErrorCode = 666; Generate_Error(); return; }

                HttpWebResponse response = null;
                try
                {
                    response = request.EndGetResponse(asyncResult) as HttpWebResponse;
                    m_CR.response = response;
                }
                catch (Exception ex)
                {
                    // After an abort the expected failure of EndGetResponse is dropped; otherwise
                    // the exception goes on to the catch blocks below.
                    if (m_IsRequestAborted) return;
                    throw ex;
                }

                if (request.HaveResponse == true)
                {
                    //считаем cookies отдельно и сохраняем в словаре хеш-таблиц
                    if (m_SaveUseCookies && response.Headers.HasKeys())
                    {
                        // Several Set-Cookie headers arrive joined by commas, and a single cookie
                        // can also contain commas, so the text is split on ',' and a piece whose
                        // part before ';' has no '=' is appended back onto the previous cookie.
                        string saveCookie = response.Headers["Set-Cookie"];
                        if (saveCookie != null)
                        {
                            // newcookies indexes this domain's stored entries by name, so a
                            // repeated name updates its entry in place instead of adding another.
                            var newcookies = new Hashtable();
                            IList cookietable = null;
                            if (m_CookieDictionary != null)
                            {
                                cookietable = m_CookieDictionary[m_DomainURL] as IList;
                            }
                            if (cookietable == null)
                            {
                                cookietable = new List<IList>();
                            }
                            else
                            {
                                for (var i = 0; i < cookietable.Count; i++)
                                {
                                    var data = cookietable[i] as IList;
                                    var skey = data[0] as string;
                                    newcookies[skey] = data;
                                }
                            }

                            var namelive = "";
                            foreach (var cookie in saveCookie.Split(','))
                            {
                                var name = cookie;
                                int posPartner = name.IndexOf(";");
                                if (posPartner >= 0)
                                {
                                    name = name.Substring(0, posPartner);
                                }
                                int pos = name.IndexOf("=");
                                // For "a=1; v=p, q; path=/, b=2" the pieces are "a=1; v=p", " q;
                                // path=/" and " b=2"; the middle piece has no '=' before ';', so
                                // a's entry becomes "a=1; v=p, q; path=/", and b then gets an
                                // entry of its own.
                                if (pos < 0)
                                {
                                    //если нет "=", то это не имя cookie, а его неполноценное значение, и относится к предыдущему cookie
                                    var cookie_old = newcookies[namelive] as IList;
                                    // With no earlier name in this header, the last stored entry
                                    // for the domain is extended instead.
                                    if (cookie_old == null)
                                    {
                                        cookie_old = cookietable[cookietable.Count - 1] as IList;
                                    }
                                    var name_old = cookie_old[0];
                                    var val_old = cookie_old[1] as string;
                                    val_old = val_old + "," + cookie;
                                    cookie_old[1] = val_old;
                                    continue;
                                }
                                var namestr = name.Substring(0, pos).Trim();
                                namelive = namestr;

                                // An entry keeps the whole raw text, attributes included; Prepare
                                // takes the value and path back out of it for the next request.
                                if (newcookies[namestr] is IList)
                                {
                                    var cookie_old = newcookies[namestr] as IList;
                                    cookie_old[1] = cookie;
                                }
                                else
                                {
                                    var cookie_new = new List<string>();
                                    cookie_new.Add(namestr);
                                    cookie_new.Add(cookie);
                                    cookietable.Add(cookie_new);
                                    newcookies[namestr] = cookie_new;
                                }
                            }
                            if (m_CookieDictionary == null)
                            {
                                m_CookieDictionary = new Hashtable();
                            }
                            // Stored under the current domain, which is the key Prepare looks up
                            // for the next request.
                            m_CookieDictionary[m_DomainURL] = cookietable;
                        }
                    }

                    //если нужно сделать перенаправление
                    var redir = response.Headers["Location"];
                    // A non-empty Location is followed while the attempt count is within
                    // m_MaxRedirs; past the limit the response body is read like any other.
                    if (redir != null
                        && redir != ""
                        && m_RedirectIteration <= m_MaxRedirs)
                    {
                        var backup_path = m_RedirectAddress;
                        var backup_domain = m_DomainURL;
                        redir = redir.Trim();
                        // A "://" within the first 8 characters marks an absolute address, which
                        // is used as it is.
                        int poslink = redir.IndexOf("://");

                        //для случаев, типа: http://localhost/...
                        if (poslink > -1 && poslink < 8)
                        {
                            m_RedirectAddress = redir;
                        }
                        else
                        {
                            //для случаев, типа: "../../admin/auth" или "./../admin/auth"
                            if (redir.StartsWith("/"))
                            {
                                redir = redir.TrimStart(new[] { '/' });
                                m_RedirectAddress = backup_domain + "/" + redir;
                            }
                            else
                            {
                                var level = 0;
                                while (redir.StartsWith("../"))
                                {
                                    redir = redir.Remove(0, 3);
                                    level++;
                                }
                                for (; redir.StartsWith("./"); redir = redir.Remove(0, 2)) { }
                                redir = redir.TrimStart(new[] { '/' });
                                var paths = backup_path.Split('/');
                                backup_path = "";
                                for (var i = 0; i < paths.Length - level - 1; i++) backup_path += paths[i] + "/";
                                m_RedirectAddress = backup_path + redir;
                            }
                        }
                        //after a 302 or 303 the new address is asked for with GET, without the request body
                        if ((response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.SeeOther) && request.Method != "HEAD") m_Data["method"] = "GET";
                        // The attempt is closed without abort and m_CR is cleared before the
                        // restart message, so late callbacks of this attempt find no match;
                        // Prepare then runs again on the queue with the new address.
                        CloseObjects(m_CR, false);
                        m_CR = null;
                        Generate_Restart();
                        return;
                    }

                    // No redirect: reading starts with one buffer of m_BufferSize bytes, and
                    // ReadCallBack continues it until the stream ends.
                    m_CR.responsestream = m_CR.response.GetResponseStream();
                    m_CR.buffer = new byte[m_BufferSize];
                    m_CR.responsestream.BeginRead(m_CR.buffer, 0, m_BufferSize, ReadCallBack, m_CR);
                }
            }
            catch (WebException expt)
            {
                try
                {
                    // An HTTP error response sets the error code to its status, e.g. 404; without
                    // a response the code stays as it is, and CheckInterrupt turns 0 into 1. The
                    // message goes to the component log.
                    var response = expt.Response as HttpWebResponse;
                    if (response != null)
                    {
                        m_ErrorCode = (int)response.StatusCode;
                    }

                    m_ComponentLog.Add(expt.Message);

                    Generate_Error();
                }
                catch
                {
                }
            }
            catch (Exception expt)
            {
                // Other exceptions are logged with their full text and posted as an error; a
                // failure while posting is logged as well.
                m_ExcLog.Add("--- Web Request. Response. " + expt.ToString());
                try
                {
                    Generate_Error();
                }
                catch (Exception exception)
                {
                    m_ExcLog.Add("--- Web Request. Response. " + exception.ToString());
                }
            }
        }

        void ReadCallBack(IAsyncResult asyncResult)
        {
            // Collects the body chunk by chunk on network callback threads: each completed read
            // stores its bytes and starts the next read, and a read of 0 bytes marks the end,
            // which is handed to AfterRead on the queue through XMLRequest_ReadFinished. Once the
            // request is aborted it returns quietly.
            if (m_IsRequestAborted) return;

            try
            {
                var state = asyncResult.AsyncState as CombinedRequest;
                // Codes 667 and 668 mark a read callback with no usable state, or one whose
                // request objects were already released.
                if (state == null) { StopTimer(); m_ErrorCode = 667; Generate_Error(); return; }
                if (m_CR == null || state.id != m_CR.id) return;
                if (m_CR.request == null || m_CR.response == null || m_CR.responsestream == null) { StopTimer(); m_ErrorCode = 668; Generate_Error(); return; }

                int read = m_CR.responsestream.EndRead(asyncResult);

                // Checked again after EndRead because an abort or close can happen while the read
                // is pending.
                if (m_IsRequestAborted || m_CR == null) return;

                if (read > 0)
                {
                    // A full read stores the buffer object itself, and a new buffer is allocated
                    // below for the next read so the stored bytes are not overwritten; a short
                    // read is copied into an array of exactly read bytes, so 100 bytes give a
                    // 100-byte array.
                    if (read == m_BufferSize)
                    {
                        m_CR.buffers.Add(m_CR.buffer);
                    }
                    else
                    {
                        var buffer_correct = new byte[read];
                        Array.Copy(m_CR.buffer, 0, buffer_correct, 0, read);
                        m_CR.buffers.Add(buffer_correct);
                    }

                    m_CR.buffer = new byte[m_BufferSize];
                    m_CR.responsestream.BeginRead(m_CR.buffer, 0, m_BufferSize, ReadCallBack, m_CR);
                }
                else
                {
                    //передаем управление поз-ю записи
                    try
                    {
                        Generate_ReadFinished();
                    }
                    catch (Exception exception)
                    {
                        m_ExcLog.Add("--- Web Request" + exception.ToString());
                    }
                }
            }
            catch (Exception exception)
            {
                m_ExcLog.Add("--- Web Request. Read. " + exception.ToString());
                try
                {
                    Generate_Error();
                }
                catch (Exception exception2)
                {
                    m_ExcLog.Add("--- Web Request. Read. " + exception2.ToString());
                }
            }
        }

        void AfterRead()
        {
            // Runs on the queue after the last read: joins the chunks, un-gzips when the response
            // says gzip, picks an encoding, decodes into m_ResponseContent and posts
            // XMLRequest_Done. When the run has already been reported (wait type 1 or 3) it only
            // releases the attempt.
            if (m_IsRequestAborted) return;

            //обработка и сохранение
            try
            {
                MemoryStream strm = null;
                StreamReader reader = null;

                if (!m_IsAlreadyExited)
                {
                    int length = (int)m_CR.response.ContentLength;
                    if (length <= 0) length = 1000000;
                    int totalLength = 0;
                    // Two passes: the first sums the chunk lengths and the second copies each
                    // chunk at its offset, so chunks of 65535 and 100 bytes give a 65635-byte
                    // array with the second chunk starting at offset 65535.
                    for (var i = 0; i < m_CR.buffers.Count; i++)
                    {
                        var buffer = (byte[])m_CR.buffers[i];
                        totalLength += buffer.Length;
                    }
                    var content = new byte[totalLength];
                    int beginpos = 0;
                    for (var i = 0; i < m_CR.buffers.Count; i++)
                    {
                        var buffer = (byte[])m_CR.buffers[i];
                        Array.Copy(buffer, 0, content, beginpos, buffer.Length);
                        beginpos += buffer.Length;
                    }

                    // Decompressed here when the Content-Encoding header of the response reads
                    // gzip.
                    if (m_CR.response.ContentEncoding.ToLower() == "gzip")
                    {
                        content = ZipLib.UnGZipBytes(content);
                    }

                    // Header charset: UTF-8 unless the Content-Type names a charset that
                    // Utils.DefineCharset resolves; BigEndianUnicode serves as the not-found
                    // marker and is compared by reference with the returned object.
                    var headerEncoding = System.Text.Encoding.UTF8;
                    int posencoding = m_CR.response.ContentType.ToLower().IndexOf("charset");
                    if (posencoding >= 0)
                    {
                        var charsetEncoding = Utils.DefineCharset(m_CR.response.ContentType, posencoding, Encoding.BigEndianUnicode);
                        if (charsetEncoding != Encoding.BigEndianUnicode)
                        {
                            headerEncoding = charsetEncoding;
                        }
                    }
                    // The "responseencoding" setting: "autoheaders" uses the header charset;
                    // "auto" looks for a meta or XML declaration in the body read as UTF-8 and
                    // falls back to the header charset; any other value is an encoding name for
                    // Encoding.GetEncoding, UTF-8 by default. An unknown name throws, and the
                    // catch below logs it with error code 1.
                    var tmpencoding = Utils.IsNullString(m_Data["responseencoding"], Encoding.UTF8.HeaderName);
                    System.Text.Encoding responseEncoding = Encoding.UTF8;

                    switch (tmpencoding)
                    {
                        case "autoheaders":
                            responseEncoding = headerEncoding;
                            break;
                        case "auto":
                            var declaredEncoding = GetCharset(Encoding.UTF8.GetString(content, 0, content.Length), Encoding.BigEndianUnicode);
                            if (declaredEncoding != Encoding.BigEndianUnicode)
                            {
                                responseEncoding = declaredEncoding;
                                break;
                            }
                            responseEncoding = headerEncoding;
                            break;
                        default:
                            responseEncoding = Encoding.GetEncoding(tmpencoding);
                            break;
                    }

                    strm = new System.IO.MemoryStream(content);
                    // The StreamReader also honours a byte order mark at the start of the content.
                    reader = new System.IO.StreamReader(strm, responseEncoding);
                    m_ResponseContent = reader.ReadToEnd();

                    //передаем управление поз-ю записи
                    try
                    {
                        // Done is only queued; CheckInterrupt handles it later and returns true,
                        // so Finish reports the content.
                        Generate_Done();
                    }
                    catch (Exception exception)
                    {
                        m_ExcLog.Add("--- Web Request. " + exception.ToString());
                    }
                }

                // Released whether or not content was decoded, which ends the attempt's use of its
                // connection.
                CloseObjects(m_CR, false);
                m_CR = null;

                if (reader != null) reader.Close();
                if (strm != null) strm.Close();
            }
            catch (Exception expt)
            {
                m_ExcLog.Add("--- Web Request. Save. " + expt.ToString());
                m_ErrorCode = 1;
            }
        }

        void CloseObjects(CombinedRequest cr, bool abort)
        {
            // Releases one attempt's request, response stream, response and buffers; each step is
            // guarded so that a failure is logged and the remaining steps still run. abort is true
            // for error and abort endings, which cancel the request before its connection group is
            // closed.
            if (cr != null)
            {
                if (cr.request != null)
                {
                    try
                    {
                        var request = cr.request;
                        // The field is cleared first, so the request is dropped from the bundle
                        // even if Abort or the group close throws.
                        cr.request = null;
                        if(abort)
                        {
                            request.Abort();
                        }
                        
                        // Closing the group named by ConnectionGroupName drops the pooled
                        // connections of that group; in non-legacy mode the name is m_Id.
                        request.ServicePoint.CloseConnectionGroup(request.ConnectionGroupName);
                    }
                    catch (Exception expt)
                    {
                        m_ExcLog.Add(expt.ToString());
                    }
                }
                if (cr.responsestream != null)
                {
                    try
                    {
                        cr.responsestream.Close();
                        cr.responsestream = null;
                    }
                    catch (Exception expt)
                    {
                        m_ExcLog.Add(expt.ToString());
                    }
                }
                if (cr.response != null)
                {
                    try
                    {
                        cr.response.Close();
                        cr.response = null;
                    }
                    catch (Exception expt)
                    {
                        m_ExcLog.Add(expt.ToString());
                    }
                }
                if (cr.buffers != null)
                {
                    cr.buffers.Clear();
                    cr.buffers = null;
                }
                cr.buffer = null;
            }
        }

        bool CheckInterrupt(object message)
        {
            // Handles one queued message and returns true when the run has ended and Finish must
            // report it. Restart runs Prepare, and ReadFinished runs AfterRead and continues;
            // Error, Done, ComponentExit and Abort set the exit flags, and all of them except
            // ComponentExit close the current attempt, with cancellation for Error and Abort.
            // Unknown strings and non-string messages return false.
            if (message is string)
            {
                switch ((string)message)
                {
                    case "XMLRequest_RestartPrepare":
                        try
                        {
                            Prepare();
                            // Prepare returns once the async request is started, so false here
                            // means the run continues in RespCallback.
                            return m_ShouldReturn;
                        }
                        catch (Exception exception)
                        {
                            // An exception escaping Prepare is logged and turned into an error
                            // message, and true is returned so Finish reports at once.
                            m_ExcLog.Add("--- Web Request. RePrepare. " + exception.ToString());
                            try
                            {
                                Generate_Error();
                            }
                            catch (Exception exception2)
                            {
                                m_ExcLog.Add("--- Web Request. Response. " + exception2.ToString());
                            }
                        }
                        return true;
                    case "XMLRequest_Error":
                        // An error posted without a specific code, such as a WebException with no
                        // response, is reported as 1.
                        if (m_ErrorCode <= 0) m_ErrorCode = 1;
                        m_IsAlreadyExited = true;
                        m_IsRequestAborted = true;
                        CloseObjects(m_CR, true);
                        m_CR = null;
                        break;
                    case "XMLRequest_ReadFinished":
                        AfterRead();
                        return false;
                    case "XMLRequest_Done":
                        m_IsAlreadyExited = true;
                        m_IsRequestAborted = false;
                        CloseObjects(m_CR, false);
                        m_CR = null;
                        break;
                    case "XMLRequest_ComponentExit":
                        // The request is left running; its later AfterRead sees the exit flag and
                        // only closes the attempt.
                        m_IsAlreadyExited = true;
                        m_IsRequestAborted = false;
                        break;
                    case "XMLRequest_Abort":
                        m_IsAlreadyExited = true;
                        m_IsRequestAborted = true;
                        CloseObjects(m_CR, true);
                        m_CR = null;
                        break;
                    default:
                        return false;
                }
                return true;
            }
            return false;
        }

        void Finish()
        {
            // Builds the result Hashtable and hands it to the invoker. A timeout outranks errors,
            // so a timed-out run with error code 404 still gets result code 1. The content goes
            // through Crypt.ToB64, the cookie table is the same object the request used, and the
            // invoker is cleared after a successful call so later calls deliver nothing.
            StopTimer();

            if (m_IsTimeout)
            {
                m_ResultCode = 1;
            }
            else if (m_ErrorCode == 0)
            {
                m_ResultCode = 0;
            }
            else
            {
                m_ResultCode = 2;
            }

            var returnresult = new Hashtable();

            returnresult["domain"] = m_DomainURL;
            returnresult["id"] = m_Id;
            returnresult["errorcode"] = m_ErrorCode;
            returnresult["resultcode"] = m_ResultCode;
            returnresult["responsecontent"] = lanvaria.Objects.Crypt.ToB64(m_ResponseContent);
            // returnprepare tells the caller whether the run ended inside Prepare, as with a
            // missing URL, a body write failure or wait type 1.
            returnresult["returnprepare"] = m_ShouldReturn;
            returnresult["cookies"] = m_CookieDictionary;
            returnresult["exclog"] = m_ExcLog;
            returnresult["scriptlog"] = m_ScriptLog;
            returnresult["componentlog"] = m_ComponentLog;

            try
            {
                if (m_ResultInvoker != null)
                {
                    m_ResultInvoker.Invoke(returnresult);
                }
                m_ResultInvoker = null;
            }
            catch (Exception expt) { Log.Write(expt.ToString()); }
        }

        public void Abort()
        {
            // Cancels from outside: stops the timer and clears the invoker, so no result is
            // delivered. For wait types 0 and 2 the queued Abort message closes the attempt with
            // cancellation; for types 1 and 3 nothing is posted and a running request continues.
            if (b_TimerStarted)
                StopTimer();

            m_ResultInvoker = null;

            int waittype = Utils.IsNullInt(m_Data["waittype"], 0);

            switch (waittype)
            {
                case 0:
                    Generate_Abort();
                    break;
                case 1:
                    break;
                case 2:
                    Generate_Abort();
                    break;
                case 3:
                    break;
            }
        }



        /// <summary>
        /// Implements ICertificatePolicy by returning true for every service point, certificate and
        /// problem code.
        /// </summary>
        public class CertPolicyAllTrust : ICertificatePolicy
        {
            public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest request, int problem)
            {
                return true;
            }
        }

        /// <summary>
        /// State of one attempt shared by Prepare and the callbacks: id tells current callbacks
        /// from stale ones, buffer is the chunk being read, and buffers holds the completed chunks
        /// in order.
        /// </summary>
        public class CombinedRequest
        {
            public Guid id = Guid.Empty;
            public HttpWebRequest request;
            public Stream requeststream;
            public HttpWebResponse response;
            public Stream responsestream;
            public byte[] buffer;
            public ArrayList buffers = new ArrayList();
        }
    }
}
