/*
 * Implements a plugin object that a host queries for descriptive metadata (id, versions, name,
 * database update script, forms and parameter schemas), all returned as XML built with the
 * CMapperXml types. The main work happens in PrepareShow: it reads the host's XML request, takes a
 * method name and a Base64 UTF-8 JSON argument object, adds caller identity and HTTP details, and
 * dispatches to a static Service method. It then wraps the resulting Hashtable back into Base64
 * JSON inside an "output" XML block. The constructor hands this instance to Service and
 * QueryToServer and sets the global JSON formatting flags before any request is handled. DoQuery
 * runs installer checks on one particular host notification, and GenerateOnQuery sends XML queries
 * back to the host through the OnQuery event.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Text;
using lanvaria.Objects;
using lanvaria.Classes;

namespace WebClientPlugin
{
    [Serializable]
    public class GeneralClass
	{
        /// <summary>
        /// Passes this instance to Service and QueryToServer, which may later call back into it
        /// (for example through GenerateOnQuery). The ParserJSON flags are static, so they affect
        /// every JSON string the process produces, including the compact, non-escaped output that
        /// PrepareShow Base64-encodes.
        /// </summary>
        public GeneralClass()
        {
            // The handler is created here but nothing uses it.
            h_PluginQuery = new PluginQueryInvoker(control_OnQuery);

            Service.Init(this);
            QueryToServer.Init(this);

            lanvaria.Objects.ParserJSON.UseIndents = false;
            lanvaria.Objects.ParserJSON.UseUnicodeEscape = false;
        }

        /// <summary>
        /// The host subscribes here; control_OnQuery and GenerateOnQuery forward XML to it, and
        /// with several subscribers the string from the last one invoked is the one returned.
        /// </summary>
        public event PluginQueryInvoker OnQuery;

        /// <summary>
        /// Returns a fixed Guid, so every instance reports the same identity.
        /// </summary>
        public Guid GetId()
		{
			return new Guid ("C71615EA-8088-440B-AF71-ED5EBFF395D8");
		}

		/// <summary>
		/// Returns the same constant whatever lastknownversion is passed.
		/// </summary>
		public int GetInterfaceVersion(int lastknownversion)
		{
			return 81022;
		}

		public string GetModuleVersion()
		{
			return "1.0.2";
		}

		public string GetModuleName()
		{
			return "WebClient service plugin";
		}

        /// <summary>
        /// Delegates to DbUpdate; this class adds nothing to the update string.
        /// </summary>
        public string GetDBUpdate()
        {
            return DbUpdate.GetPluginDbUpdateString();
        }

        /// <summary>
        /// Describes a single form entry, whose id is the value that callers of GetInputParams and
        /// GetOutputParams pass back as idform.
        /// </summary>
        public string GetForms()
        {
            CMapperXmlItemSetCollection xmlcol = new CMapperXmlItemSetCollection("forms");

            CMapperXmlItemSet itemset;
            itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
            itemset.Add(CMapperXmlItem.GetItem("id", "9E37F832-5429-49FA-8353-9E6C4FFA805E"));
            itemset.Add(CMapperXmlItem.GetItem("name", "Dynamic method"));
            itemset.Add(CMapperXmlItem.GetItem("description", "Provides service functions of webclient"));
            // The three-argument GetItem overload pairs a numeric code with a type name, here for
            // the control type and the module kind.
            itemset.Add(CMapperXmlItem.GetItem("controltype", 2, "none"));
            itemset.Add(CMapperXmlItem.GetItem("module", 2, "scriptcomponent"));

            return xmlcol.WriteToXml("availableforms");
        }

        /// <summary>
        /// Returns one of two schemas: the default set of parameters when the request has no usable
        /// idform, or the two special parameters method and inputdata that PrepareShow reads when
        /// it does.
        /// </summary>
        public string GetInputParams(string xml)
        {
            CMapperXmlItemSetCollection xmlcol = new CMapperXmlItemSetCollection("inputparams");

            bool show_default_params = true;
            // A null result from FromXml, for example on input that cannot be parsed, falls back
            // to the default parameters.
            CMapperXmlItemSetCollection xmlinput = CMapperXmlItemSetCollection.FromXml(xml);
            if (xmlinput == null) show_default_params = true; else
            {
                Guid idform = Guid.Empty;
                // Only the first item set is inspected for idform; any later sets are ignored
                // here.
                CMapperXmlItemSet item = xmlinput[0];
                for (int i = 0; i < item.Count; i++)
                {
                    CMapperXmlItem mi = item[i];
                    switch (mi.Key.ToLower())
                    {
                        case "idform":
                            // The Guid constructor throws on a malformed string; the empty catch
                            // leaves idform as Guid.Empty, which then selects the default
                            // parameters just like a missing key.
                            string s_guid = CMapperXmlItem.GetValueName(mi);
                            try
                            { idform = new Guid(s_guid); }
                            catch { }
                            break;
                    }
                }

                // Any non-empty Guid selects the special parameters, not only the id published by
                // GetForms; for example idform "9E37F832-5429-49FA-8353-9E6C4FFA805E" yields
                // method and inputdata.
                if (idform == Guid.Empty) show_default_params = true;
                else show_default_params = false;
            }

            if (show_default_params)
            {
                CMapperXmlItemSet itemset;

                // Each parameter is its own item set carrying paramkey, paramtype (numeric code
                // plus type name), a display name and a description; the order of the Add calls is
                // the order the parameters are listed in the XML.
                itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "operator"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 1, "string"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Оператор"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Имя текущего оператора"));

                itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "clientid"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 2, "int"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Код клиента"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Код обрабатываемого клиента"));

                itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "clientname"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 1, "string"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Имя клиента"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Имя обрабатываемого клиента"));

                itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "products"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 5, "table"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Товары"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Набор товаров (Id, Name, Set)"));

                itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "arbitraryarg"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 4, "argument"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Какой нибудь аргумент"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Будет отображен на форме в заголовке просто"));

                itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "users"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 6, "tablequery"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Пользователи"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Пользователи (Id, Name)"));
                // A table-query parameter carries its query definition in a sub-collection named
                // "query" holding a connection type, a connection string and the SQL text.
                itemset.SubSets.Name = "query";
                CMapperXmlItemSet squery;
                squery = new CMapperXmlItemSet(); itemset.SubSets.Add(squery);
                squery.Name = "query";
                squery.Add(CMapperXmlItem.GetItem("connectiontype", "1", "sql"));
                squery.Add(CMapperXmlItem.GetItem("connectionstring", ""));
                squery.Add(CMapperXmlItem.GetItem("sqltext", "Select Id, Name From A_Users"));

                itemset = new CMapperXmlItemSet(); xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "categories"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 7, "fixedlist"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Варианты"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Категории"));
                // A fixed-list parameter lists its choices as sub-sets named "category", each with
                // an IdName equal to its id item, here ids 0 and 1.
                itemset.SubSets.Name = "categories";
                CMapperXmlItemSet scategories;
                scategories = new CMapperXmlItemSet(); itemset.SubSets.Add(scategories);
                scategories.Name = "category"; scategories.IdName = "0";
                scategories.Add(CMapperXmlItem.GetItem("id", "0"));
                scategories.Add(CMapperXmlItem.GetItem("name", "Товары"));
                scategories = new CMapperXmlItemSet(); itemset.SubSets.Add(scategories);
                scategories.Name = "category"; scategories.IdName = "1";
                scategories.Add(CMapperXmlItem.GetItem("id", "1"));
                scategories.Add(CMapperXmlItem.GetItem("name", "Услуги"));

                // The default branch returns here, so the special parameters below are produced
                // only when an idform Guid was found.
                return xmlcol.WriteToXml("input");
            }

            // special parameters
            CMapperXmlItemSet item2;

            // These two keys are the ones PrepareShow looks for as IdName values of the sub-sets
            // under the "input" set; inputdata must be Base64 of UTF-8 JSON.
            item2 = new CMapperXmlItemSet(); xmlcol.Add(item2);
            item2.Add(CMapperXmlItem.GetItem("paramkey", "method"));
            item2.Add(CMapperXmlItem.GetItem("paramtype", 1, "string"));
            item2.Add(CMapperXmlItem.GetItem("paramname", "1. Method"));
            item2.Add(CMapperXmlItem.GetItem("paramdescription", "Method string parameter"));

            item2 = new CMapperXmlItemSet(); xmlcol.Add(item2);
            item2.Add(CMapperXmlItem.GetItem("paramkey", "inputdata"));
            item2.Add(CMapperXmlItem.GetItem("paramtype", 1, "string"));
            item2.Add(CMapperXmlItem.GetItem("paramname", "2. Input data"));
            item2.Add(CMapperXmlItem.GetItem("paramdescription", "Base64 over Utf-8 encoded json parameter object"));

            return xmlcol.WriteToXml("input");
        }

        /// <summary>
        /// Uses the same idform test as GetInputParams: without a usable idform it lists three demo
        /// outputs, and with one it lists the single outputdata parameter that PrepareShow fills.
        /// </summary>
        public string GetOutputParams(string xml)
        {
            CMapperXmlItemSetCollection xmlcol = new CMapperXmlItemSetCollection("outputparams");

            bool show_default_params = true;
            CMapperXmlItemSetCollection xmlinput = CMapperXmlItemSetCollection.FromXml(xml);
            if (xmlinput == null) show_default_params = true; else
            {
                Guid idform = Guid.Empty;
                // As in GetInputParams, only the first item set is scanned, and a malformed Guid
                // is treated as absent.
                CMapperXmlItemSet item = xmlinput[0];
                for (int i = 0; i < item.Count; i++)
                {
                    CMapperXmlItem mi = item[i];
                    switch (mi.Key.ToLower())
                    {
                        case "idform":
                            string s_guid = CMapperXmlItem.GetValueName(mi);
                            try
                            { idform = new Guid(s_guid); }
                            catch { }
                            break;
                    }
                }

                if (idform == Guid.Empty) show_default_params = true;
                else show_default_params = false;
            }

            if (show_default_params)
            {
                CMapperXmlItemSet itemset;

                itemset = new CMapperXmlItemSet();
                xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "selectedproduct"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 2, "int"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Выбранный товар"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Код (id) выбранного товара"));

                itemset = new CMapperXmlItemSet();
                xmlcol.Add(itemset); // -------------------------------------------------------------
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "info"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 4, "variable"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Какое нибудь значение"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "Чтобы в сценарии всплыло как уведомление следующим компонентом после завершения работы с формой"));

                itemset = new CMapperXmlItemSet();
                xmlcol.Add(itemset); // -------------------------------------------------------------
                // The datetimeformat item tells the consumer how to read the value;
                // GetControlResult writes dt in the same "dd.MM.yyyy HH:mm:ss" pattern.
                itemset.Add(CMapperXmlItem.GetItem("paramkey", "dt"));
                itemset.Add(CMapperXmlItem.GetItem("paramtype", 3, "datetime"));
                itemset.Add(CMapperXmlItem.GetItem("datetimeformat", "dd.MM.yyyy HH:mm:ss"));
                itemset.Add(CMapperXmlItem.GetItem("paramname", "Время показа"));
                itemset.Add(CMapperXmlItem.GetItem("paramdescription", "дата время тест"));

                return xmlcol.WriteToXml("output");
            }

            //special output parameters
            CMapperXmlItemSet item2;

            item2 = new CMapperXmlItemSet();
            xmlcol.Add(item2); // -------------------------------------------------------------
            // This key matches the IdName that PrepareShow gives its result parameter, so the
            // schema and the actual output line up.
            item2.Add(CMapperXmlItem.GetItem("paramkey", "outputdata"));
            item2.Add(CMapperXmlItem.GetItem("paramtype", 1, "string"));
            item2.Add(CMapperXmlItem.GetItem("paramname", "1. Output data"));
            item2.Add(CMapperXmlItem.GetItem("paramdescription", "Base64 over Utf-8 encoded json result object"));

            return xmlcol.WriteToXml("output");
        }

        /// <summary>
        /// No design-time UI; always returns an empty string.
        /// </summary>
        public string ShowDesign(string xml)
        {
            return "";
        }

        /// <summary>
        /// Executes one service call. It collects request values from the XML, decodes the JSON
        /// argument object, applies the HTTP method gate, dispatches on the method name, normalizes
        /// the result into the result/error/errormsg shape and returns it as Base64 JSON wrapped in
        /// XML.
        /// </summary>
        public string PrepareShow(string xml)
        {
            Guid idform = Guid.Empty;
            
            Guid userid = Guid.Empty;
            string userlogin = "";
            bool httpaccess = false;
            string httpheaders = "";
            string httpremoteaddress = "";
            string outhttpheaders = "";
            string method = "";
            // Stays null when no inputdata value is present, which leaves the argument table null
            // as well.
            string input = null;

            // Unlike GetInputParams, every item set is scanned. Keys are compared in lower case,
            // and when a key repeats, the value read last overwrites earlier ones.
            CMapperXmlItemSetCollection xmlinput = CMapperXmlItemSetCollection.FromXml(xml);
            if (xmlinput != null)
            {
                for (int i = 0; i < xmlinput.Count; i++)
                {
                    CMapperXmlItemSet item = xmlinput[i];
                    for (int j = 0; j < item.Count; j++)
                    {
                        CMapperXmlItem mi = item[j];
                        switch (mi.Key.ToLower())
                        {
                            case "idform":
                                string s_guid = CMapperXmlItem.GetValueName(mi);
                                try
                                { idform = new Guid(s_guid); }
                                catch { }
                                break;
                            case "userid":
                                // The Utils.IsNull* helpers supply the given fallback (Guid.Empty,
                                // "", false) for the value read from the item.
                                userid = Utils.IsNullGuid(CMapperXmlItem.GetValueName(mi), Guid.Empty);
                                break;
                            case "userlogin":
                                userlogin = Utils.IsNullString(CMapperXmlItem.GetValueName(mi), "");
                                break;
                            case "httpaccess":
                                httpaccess = Utils.IsNullBool(CMapperXmlItem.GetValueName(mi), false);
                                break;
                            case "httpheaders":
                                httpheaders = Utils.IsNullString(CMapperXmlItem.GetValueName(mi), "");
                                break;
                            case "httpremoteaddress":
                                httpremoteaddress = Utils.IsNullString(CMapperXmlItem.GetValueName(mi), "");
                                break;
                        }
                    }

                    // The method name and argument object are not plain items: they sit in
                    // sub-sets of the set named "input", each identified by IdName, and only their
                    // paramvalue item is taken.
                    if (item.Name != null && item.Name.ToLower() == "input")
                        if (item.SubSets != null)
                            for (int j = 0; j < item.SubSets.Count; j++)
                            {
                                CMapperXmlItemSet tmp = item.SubSets[j];
                                if (tmp.IdName != null)
                                    switch (tmp.IdName.ToLower())
                                    {
                                        case "method":
                                            for (int k = 0; k < tmp.Count; k++)
                                            {
                                                CMapperXmlItem mi = tmp[k];
                                                switch (mi.Key.ToLower())
                                                {
                                                    case "paramvalue":
                                                        method = CMapperXmlItem.GetValueName(mi);
                                                        break;
                                                }
                                            }
                                            break;
                                        case "inputdata":
                                            for (int k = 0; k < tmp.Count; k++)
                                            {
                                                CMapperXmlItem mi = tmp[k];
                                                switch (mi.Key.ToLower())
                                                {
                                                    case "paramvalue":
                                                        input = CMapperXmlItem.GetValueName(mi);
                                                        break;
                                                }
                                            }
                                            break;
                                    }
                            }
                }
            }

            Hashtable ht_output = null;
            Hashtable ht = null;
            bool parse_error = false;
            // Empty or whitespace input skips decoding; ht stays null and the Service method later
            // receives null rather than an empty table.
            if (!string.IsNullOrWhiteSpace(input))
                try
                {
                    // Two decoding steps can throw here: Base64 to bytes, then JSON parsing of the
                    // UTF-8 text. Either one becomes error 101, and parse_error skips dispatch
                    // entirely. Valid JSON that is not an object (an array, for instance) leaves
                    // ht null without any error.
                    string input_dec = Encoding.UTF8.GetString(Convert.FromBase64String(input));
                    object obj = ParserJSON.Parse(input_dec);
                    ht = obj as Hashtable;
                }
                catch (Exception e2)
                {
                    parse_error = true;
                    ht_output = new Hashtable();
                    ht_output["result"] = 0;
                    ht_output["error"] = 101;
                    ht_output["errormsg"] = "parsing error: " + e2.Message;
                }

            // add user params
            if (ht != null)
            {
                // userlogin is added only together with a non-empty userid; a login without an id
                // is dropped.
                if (userid != Guid.Empty)
                {
                    ht["userid"] = userid;
                    ht["userlogin"] = userlogin;
                }
                if (httpaccess)
                {
                    ht["httpaccess"] = httpaccess;
                    ht["httpheaders"] = httpheaders;
                    ht["httpremoteaddress"] = httpremoteaddress;
                }
            }

            if (!parse_error)
            {
                try
                {
                    bool success = true;
                    // For HTTP callers only two methods pass this gate; any other name, including
                    // an empty one, gets error 106 and success stays false, so the main dispatch
                    // below does not run.
                    if (httpaccess)
                        switch (method)
                        {
                            case "objectlogin":
                            case "execmoduledbproc":
                                success = true;
                                break;
                            default:
                                success = false;
                                ht_output = new Hashtable();
                                ht_output["result"] = 0;
                                ht_output["error"] = 106;
                                ht_output["errormsg"] = "undefined or unknown method";
                                break;
                        }

                    if (success)
                        switch (method)
                        {
                            // Each case passes the argument table to one Service method and keeps
                            // its Hashtable as the response. Several aliases, such as getsubjects,
                            // getobjecttypesubjects and getmoduleobjectprivilegesubjects, map to
                            // the same call.
                            case "updateapplication":
                                ht_output = Service.UpdateApplication(ht);
                                break;
                            case "installmodule":
                                ht_output = Service.InstallModule(ht);
                                break;
                            case "updatemodule":
                                ht_output = Service.UpdateModule(ht);
                                break;
                            case "removemodule":
                                ht_output = Service.RemoveModule(ht);
                                break;
                            case "getinstalledmodules":
                                ht_output = Service.GetInstalledModules(ht);
                                break;
                            case "reloadlicense":
                                ht_output = Service.ReloadLicense(ht);
                                break;

                            case "checkroleprivilege":
                                ht_output = Service.CheckRolePrivilege(ht);
                                break;
                            case "checkmoduleprivilege":
                                ht_output = Service.CheckModulePrivilege(ht);
                                break;
                            case "getmoduleprivileges":
                                ht_output = Service.GetModulePrivileges(ht);
                                break;
                            case "getsubjects":
                            case "getobjecttypesubjects":
                            case "getmoduleobjectprivilegesubjects":
                                ht_output = Service.GetPrivilegeSubjects(ht);
                                break;
                            case "getprivileges":
                            case "getobjecttypeprivileges":
                            case "getmoduleobjectprivileges":
                                ht_output = Service.GetObjectTypePrivileges(ht);
                                break;
                            case "getobjectprivilegesforuser":
                                ht_output = Service.GetObjectPrivilegesForUser(ht);
                                break;
                            case "getsettings":
                            case "getobjectprivilegesettings":
                            case "getmoduleobjectprivilegesettings":
                                ht_output = Service.GetObjectPrivileges(ht);
                                break;
                            case "setsettings":
                            case "setobjectprivilegesettings":
                            case "setmoduleobjectprivilegesettings":
                                ht_output = Service.SetObjectPrivilege(ht);
                                break;

                            case "getobjectpublicaccess":
                                ht_output = Service.GetObjectPublicAccessSettings(ht);
                                break;
                            case "setobjectpublicaccess":
                                ht_output = Service.SetObjectPublicAccessSettings(ht);
                                break;
                            // Only for HTTP callers, the Service result's
                            // internal_OutHttpHeadersRN entry is moved into outhttpheaders and
                            // removed, so it is returned as XML headers and not as part of the
                            // JSON body. If Service returns null here, the indexer throws and the
                            // catch below reports error 103.
                            case "objectlogin":
                                ht_output = Service.PublicAccessLogin(ht);
                                if (httpaccess)
                                {
                                    outhttpheaders = Utils.IsNullString(ht_output["internal_OutHttpHeadersRN"], "");
                                    ht_output.Remove("internal_OutHttpHeadersRN");
                                }
                                break;
                            case "execmoduledbproc":
                                ht_output = Service.ExecModuleDbProc(ht);
                                if (httpaccess)
                                {
                                    outhttpheaders = Utils.IsNullString(ht_output["internal_OutHttpHeadersRN"], "");
                                    ht_output.Remove("internal_OutHttpHeadersRN");
                                }
                                break;

                            case "getlicense":
                                ht_output = Service.GetLicense(ht);
                                break;

                            // A name outside this list, or an empty name from a non-HTTP caller,
                            // gets error 102.
                            default:
                                ht_output = new Hashtable();
                                ht_output["result"] = 0;
                                ht_output["error"] = 102;
                                ht_output["errormsg"] = "undefined or unknown method";
                                break;
                        }
                }
                catch (Exception e1)
                {
                    // The log call has its own empty catch so that a logging failure cannot stop
                    // the error response from being built.
                    try
                    {
                        QueryToServer.Log(0, e1.ToString());
                    }
                    catch { }
                    ht_output = new Hashtable();
                    ht_output["result"] = 0;
                    ht_output["error"] = 103;
                    ht_output["errormsg"] = "error executing method: " + e1.Message;
                }
            }

            // Final normalization decides the reported status. Null becomes error 104 and an empty
            // table becomes 105. A table without an "error" key is marked successful with result
            // 1, error 0 and an empty errormsg; for example {"items": []} becomes {"items": [],
            // "result": 1, "error": 0, "errormsg": ""}. A table that already has "error" passes
            // through unchanged, even without a "result" key.
            if (ht_output == null)
            {
                ht_output = new Hashtable();
                ht_output["result"] = 0;
                ht_output["error"] = 104;
                ht_output["errormsg"] = "error executing method";
            }
            else if (ht_output.Count == 0)
            {
                ht_output["result"] = 0;
                ht_output["error"] = 105;
                ht_output["errormsg"] = "error executing method";
            }
            else
            if (!ht_output.Contains("error"))
            {
                ht_output["result"] = 1;
                ht_output["error"] = 0;
                ht_output["errormsg"] = "";
            }


            // The response XML is a set named "output" holding one "parameter" sub-set with IdName
            // outputdata, matching the schema from GetOutputParams.
            CMapperXmlItemSetCollection xmlout = new CMapperXmlItemSetCollection();

            CMapperXmlItemSet xmloutput = new CMapperXmlItemSet();
            xmloutput.Name = "output";
            xmlout.Add(xmloutput);
            
            CMapperXmlItemSet xmlparameter = new CMapperXmlItemSet();
            xmloutput.SubSets.Add(xmlparameter);//--------------------------------------
            xmlparameter.Name = "parameter";
            xmlparameter.IdName = "outputdata";

            // Mirrors the input decoding in reverse: JSON text, then UTF-8 bytes, then Base64. The
            // global flags from the constructor make the JSON compact and leave non-ASCII
            // characters unescaped.
            string return_string = Convert.ToBase64String(Encoding.UTF8.GetBytes(ParserJSON.GetString(ht_output)));

            xmlparameter.Add(CMapperXmlItem.GetItem("paramkey", "outputdata"));
            xmlparameter.Add(CMapperXmlItem.GetItem("paramvalue", return_string));
            xmlparameter.Add(CMapperXmlItem.GetItem("paramtype", 1, "string"));
            xmlparameter.Add(CMapperXmlItem.GetItem("paramdisposition", "base64"));
            xmlparameter.Add(CMapperXmlItem.GetItem("paramformat", "json"));

            // HTTP callers always get a "common" set, even when it ends up empty; the httpheaders
            // item appears only if objectlogin or execmoduledbproc supplied headers.
            if (httpaccess)
            {
                CMapperXmlItemSet xmlcommon = new CMapperXmlItemSet();
                xmlcommon.Name = "common";
                xmlout.Add(xmlcommon);
                if (!string.IsNullOrEmpty(outhttpheaders))
                    xmlcommon.Add(CMapperXmlItem.GetItem("httpheaders", outhttpheaders));
            }

            return CMapperXmlItemSetCollection.ToXml("result", xmlout);
		}

		/// <summary>
		/// Returns an empty collection under the currentfillinfo root; the xml argument is not
		/// read.
		/// </summary>
		public string GetCurrentFillInfo(string xml)
		{
			CMapperXmlItemSetCollection xmlresult = new CMapperXmlItemSetCollection("currentfillinfo");
			return xmlresult.WriteToXml("currentfillinfo");
		}

		public string StopShow(string xml)
		{
			return "";
		}

		/// <summary>
		/// The plugin has no visual control, so null is returned.
		/// </summary>
		public Control CreateControl(string xml)
		{
			return null;
		}

		/// <summary>
		/// Builds a fixed output block for the three default output parameters: a constant product
		/// id, a constant text and the current local time. The xml argument is not read.
		/// </summary>
		public string GetControlResult(string xml)
		{
			CMapperXmlItemSetCollection xmlresult = new CMapperXmlItemSetCollection();

			CMapperXmlItemSet xmlitemset1;
			CMapperXmlItemSet xmlitemset2;

			xmlitemset1 = new CMapperXmlItemSet(); xmlresult.Add(xmlitemset1);
			xmlitemset1.Name = "output";

			xmlitemset2 = new CMapperXmlItemSet(); xmlitemset1.SubSets.Add(xmlitemset2);
			xmlitemset2.Name = "parameter"; xmlitemset2.IdName = "selectedproduct";
			xmlitemset2.Add(CMapperXmlItem.GetItem("paramkey", "selectedproduct"));
			xmlitemset2.Add(CMapperXmlItem.GetItem("paramtype", 2, "int"));
			xmlitemset2.Add(CMapperXmlItem.GetItem("paramvalue", "12345555"));

            xmlitemset2 = new CMapperXmlItemSet(); xmlitemset1.SubSets.Add(xmlitemset2);
            xmlitemset2.Name = "parameter"; xmlitemset2.IdName = "info";
            xmlitemset2.Add(CMapperXmlItem.GetItem("paramkey", "info"));
            xmlitemset2.Add(CMapperXmlItem.GetItem("paramtype", 4, "variable"));
            xmlitemset2.Add(CMapperXmlItem.GetItem("paramvalue", "ляляля выход выход!!!"));

            xmlitemset2 = new CMapperXmlItemSet(); xmlitemset1.SubSets.Add(xmlitemset2);
            xmlitemset2.Name = "parameter"; xmlitemset2.IdName = "dt";
            xmlitemset2.Add(CMapperXmlItem.GetItem("paramkey", "dt"));
            xmlitemset2.Add(CMapperXmlItem.GetItem("paramtype", 3, "datetime"));
            xmlitemset2.Add(CMapperXmlItem.GetItem("datetimeformat", "dd.MM.yyyy HH:mm:ss"));
            // Uses the same format string as the datetimeformat item above, so the value can be
            // parsed back with that pattern.
            xmlitemset2.Add(CMapperXmlItem.GetItem("paramvalue", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")));

            return CMapperXmlItemSetCollection.ToXml("output", xmlresult);
        }

		/// <summary>
		/// Scans the host's queries by exact IdName match. Queries 20401 and 20403 are skipped, and
		/// 20402 triggers the installer steps. The method always returns an empty string.
		/// </summary>
		public string DoQuery(string xml)
		{
            CMapperXmlItemSetCollection xmlqueries = CMapperXmlItemSetCollection.FromXml(xml);

            if (xmlqueries != null)
                for (int i = 0; i < xmlqueries.Count; i++)
                {
                    CMapperXmlItemSet xmlq = xmlqueries[i];
                    switch (xmlq.IdName)
                    {
                        case "20401":
                            continue;
                        case "20403":
                            continue;
                        case "20402":
                            {
                                // The flag makes the installer steps run once per instance: a
                                // second 20402 returns at once, which also stops processing of any
                                // queries after it in the same call.
                                if (m_PluginStartedHandled) return "";
                                m_PluginStartedHandled = true;
                                // The install configuration is checked before SetTrustworthyToDB
                                // is called, in this fixed order each time the block runs.
                                Installer.CheckInstallConfig();
                                Installer.SetTrustworthyToDB();
                            }
                            break;
                    }
                }

            return "";
		}

        #region Private Members

        /// <summary>
        /// Holds a delegate bound to control_OnQuery.
        /// </summary>
        private PluginQueryInvoker h_PluginQuery;

        /// <summary>
        /// Forwards a query to the host's OnQuery subscribers, or returns an empty string when none
        /// are attached.
        /// </summary>
        private string control_OnQuery(string xml)
        {
            if (OnQuery != null) return OnQuery(xml);
            return "";
        }

        /// <summary>
        /// Serializes the collection under a "queries" root, sends it to the host through OnQuery
        /// and parses the reply back into a collection. It returns null when no handler is
        /// attached.
        /// </summary>
        public CMapperXmlItemSetCollection GenerateOnQuery(CMapperXmlItemSetCollection xmlquery)
        {
            if (OnQuery == null) return null;
            string sSend = CMapperXmlItemSetCollection.ToXml("queries", xmlquery);

            string sReceive = OnQuery(sSend);
            return CMapperXmlItemSetCollection.FromXml(sReceive);
        }
        #endregion
        /// <summary>
        /// Set by DoQuery when it first handles query 20402; volatile makes the most recent write
        /// visible to other threads that read it.
        /// </summary>
        volatile bool m_PluginStartedHandled;
    }
}
