/*
 * Installs a module, either from an archive already in the temp or work directory or from a
 * package downloaded for a module id. It unpacks the archive and reads manifest.json. For a new
 * install it copies the web files, may create a module database and run its SQL scripts, then
 * registers the module, its object types, its privileges and its role rights through stored
 * procedures. Static state (cached version, serial, domain and language, per-module busy flags,
 * m_UpdateModuleCounter under m_Lock) shared between calls keeps one module from being handled
 * twice at once and blocks installs during an application update. Finally blocks always delete the
 * temp directory, roll back an unfinished new install, and release the busy flag and counter.
 */
namespace WebClientPlugin {
    using System;
    using System.Threading;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Text;
    using System.Data;
    using lanvaria.Objects;

    partial class Service {
        /// <summary>
        /// Reads path, moduleid, userid, userlogin and appversion from data and returns a Hashtable
        /// with result (1 or 0), error (a numeric code) and errormsg. Every failure sets result 0
        /// and returns at once, so the finally blocks below do the cleanup. When the module already
        /// exists and an archive path was given, the final answer comes from UpdateModule(data)
        /// instead of ret.
        /// </summary>
        public static Hashtable InstallModule(Hashtable data) {
            // Starts from success: result 1, error 0 and an empty message. Only the failure
            // branches overwrite these keys.
            Hashtable ret = new Hashtable();
            ret["result"] = 1;
            ret["error"] = (uint)0;
            ret["errormsg"] = "";
            // Forward slashes become backslashes, so a path such as "upload/m.zip" becomes
            // "upload\m.zip" before it is combined with the directories returned by GetPath.
            string path = Utils.IsNullString(data["path"], "").Replace("/", "\\");
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            // At least one source is required: a module id (download mode) or an archive path
            // (file mode). If both are blank, the call fails with 1001 before any server query.
            if (string.IsNullOrWhiteSpace(moduleId) && string.IsNullOrEmpty(path)) {
                ret["result"] = 0;
                ret["error"] = 1001;
                ret["errormsg"] = "invalid parameters";
                return ret;
            }
            // Guid.Empty means the call is not tied to a user. In that case both privilege checks
            // below are skipped, and Guid.Empty is the creator id written at registration.
            Guid userId = Utils.IsNullGuid(data["userid"], Guid.Empty);
            string userLogin = Utils.IsNullString(data["userlogin"], "");
            // обновляем версию Lanvaria
            if (String.IsNullOrEmpty(m_LanvariaVersion)) {
                // The version is fetched only while the static field is empty and is kept for
                // later calls. A failed fetch leaves it empty, so the next call tries again.
                m_LanvariaVersion = Utils.IsNullString(QueryToServer.GetVersion(), "");
            }
            if (String.IsNullOrEmpty(m_LanvariaVersion)) {
                ret["result"] = 0;
                ret["error"] = 1002;
                ret["errormsg"] = "version error";
                return ret;
            }
            string appVersion = Utils.IsNullString(data["appversion"], "");
            string thisDllVersion = FileOperator.GetFileVersion(Assembly.GetExecutingAssembly().Location);
            // appVersion is only needed for the package query in download mode, so it is required
            // only when no archive path was given.
            if (string.IsNullOrWhiteSpace(appVersion) && string.IsNullOrEmpty(path)) {
                ret["result"] = 0;
                ret["error"] = 1003;
                ret["errormsg"] = "version error";
                return ret;
            }
            // обновляем номер регистрации
            if (String.IsNullOrEmpty(m_LanvariaRegSerial)) {
                // The registration serial is cached the same way as the version. Both values are
                // appended to the two download URLs below.
                m_LanvariaRegSerial = Utils.IsNullString(QueryToServer.GetSerial(), "");
            }
            if (String.IsNullOrEmpty(m_LanvariaRegSerial)) {
                ret["result"] = 0;
                ret["error"] = 1039;
                ret["errormsg"] = "registration error";
                return ret;
            }
            // обновляем домен
            if (String.IsNullOrEmpty(m_ServiceDomain)) {
                // The store domain comes from the WebClientShopDomain setting, with a built-in
                // default when the setting is missing. It is cached in a static field after the
                // first call.
                m_ServiceDomain = Utils.IsNullString(QueryToServer.GetConfigurationValue("WebClientShopDomain"), "https://store.example");
            }
            // The installModule privilege is checked only for calls that carry a user id. 1106
            // means the check itself failed, while 1014 means it ran but the user lacks the
            // privilege.
            if (userId != Guid.Empty) {
                // проверим, что юзер имеет право выполнить данную процедуру
                Hashtable dataCheckPrivilege = new Hashtable();
                dataCheckPrivilege["userid"] = userId;
                dataCheckPrivilege["userlogin"] = userLogin;
                dataCheckPrivilege["privilege"] = "wo_general.installModule";
                Hashtable checkPrivilegeInfo = CheckRolePrivilege(dataCheckPrivilege);
                if (!Utils.IsNullBool(checkPrivilegeInfo["result"], false)) {
                    ret["result"] = 0;
                    ret["error"] = 1106;
                    ret["errormsg"] = "check privilege error";
                    return ret;
                }
                if (!Utils.IsNullBool(checkPrivilegeInfo["privilegeprovided"], false)) {
                    ret["result"] = 0;
                    ret["error"] = 1014;
                    ret["errormsg"] = "installModule privilege not provided";
                    return ret;
                }
            }
            // These flags record what this call has claimed, so the outer finally releases only
            // its own busy flag and counter. isModuleInstalledUpdate also selects the UpdateModule
            // hand-off at the end.
            bool isBusyModule = false;
            bool isBusyApp = false;
            bool isModuleInstalledUpdate = false;

            // The outer try/finally covers everything from the first lock onwards, so every later
            // return releases the module flag and the counter.
            try {
                // проверим, что модуль не обрабатывается в данный момент
                if (!isBusyModule && !string.IsNullOrEmpty(moduleId)) {
                bool lockWasTaken = false;
                try {
                    // The Monitor.Enter overload with a ref flag lets the finally call Exit only
                    // when the lock was actually taken.
                    System.Threading.Monitor.Enter((m_ModuleBusyFlags.SyncRoot), ref lockWasTaken);
                    bool isModuleBusy = Utils.IsNullBool(m_ModuleBusyFlags[moduleId], false);
                    // If another call owns the module, isBusyModule stays false, so this call's
                    // finally leaves that owner's flag alone.
                    if (isModuleBusy) {
                        ret["result"] = 0;
                        ret["error"] = 1037;
                        ret["errormsg"] = "module is currently under operation";
                        return ret;
                    } else {
                        m_ModuleBusyFlags[moduleId] = true;
                        isBusyModule = true;
                    }
                } finally {
                    if (lockWasTaken) Monitor.Exit((m_ModuleBusyFlags.SyncRoot));
                }
                }
                // The second gate uses m_Lock: a positive m_UpdateAppCounter refuses the install
                // with 1038. Otherwise m_UpdateModuleCounter is raised, and the outer finally
                // lowers it again.
                bool isBusyAppLockTake = false;
                try {
                    // проверим, что поставщик не обрабатывается в данный момент
                    System.Threading.Monitor.Enter((m_Lock), ref isBusyAppLockTake);
                    if (m_UpdateAppCounter > 0) {
                        ret["result"] = 0;
                        ret["error"] = 1038;
                        ret["errormsg"] = "application is currently under update operation";
                        return ret;
                    } else {
                        System.Threading.Interlocked.Increment(ref m_UpdateModuleCounter);
                        isBusyApp = true;
                    }
                } finally {
                    if (isBusyAppLockTake) Monitor.Exit(m_Lock);
                }
                // запрашиваем пути через плагин
                Hashtable qPath = QueryToServer.GetPath();
                // GetPath must return the temp and www directories. The work directory is read too
                // but is not required here.
                if (qPath == null || qPath.Count == 0) {
                    ret["result"] = 0;
                    ret["error"] = 1010;
                    ret["errormsg"] = "plugin query error";
                    return ret;
                }
                string wwwTempDir = Utils.IsNullString(qPath["temp"], "");
                string wwwDir = Utils.IsNullString(qPath["www"], "");
                string wwwWorkDir = Utils.IsNullString(qPath["work"], "");
                if (string.IsNullOrWhiteSpace(wwwTempDir) || string.IsNullOrWhiteSpace(wwwDir)) {
                    ret["result"] = 0;
                    ret["error"] = 1010;
                    ret["errormsg"] = "plugin query error";
                    return ret;
                }
                // These values are declared outside the inner try because its finally needs them
                // to undo a failed new install. They include the install path and the module
                // database name, login and password.
                bool isNewInstall = false;
                bool isModuleApplyedToDB = false;
                string installPath = "";
                string moduleDBName = "";
                string moduleDBLogin = "";
                string moduleDBPass = "";
                // The configured names of the main, cc and settings databases, with defaults when
                // a setting is missing. They are passed to the database procedures and substituted
                // into module scripts.
                string lanvariaDBName = Utils.IsNullString(QueryToServer.GetConfigurationValue("DBName"), "lanvaria");
                string lanvariaDBNameSettings = Utils.IsNullString(QueryToServer.GetConfigurationValue("DBNameSettings"), "lanvaria_settings");
                string lanvariaDBNameCC = Utils.IsNullString(QueryToServer.GetConfigurationValue("DBNameCC"), "lanvaria_cc_temp");
                DataSet recordset = null;
                // заранее фиксируем свою директорию обработки
                string tempPath = Path.Combine(wwwTempDir, string.Format("Modules\\{0}_{1}", string.IsNullOrWhiteSpace(moduleId)?"unknown":moduleId, Guid.NewGuid().ToString().Substring(0, 8)));
                // подготовим zip архив
                string zipPath = "";
                // Before this try, tempPath is fixed as temp\Modules\<id or "unknown">_<first 8
                // characters of a new Guid>, for example temp\Modules\crm_1a2b3c4d. Because of the
                // random suffix, parallel calls never share a directory, and the finally can
                // delete it on any exit.
                try {
                    if (!string.IsNullOrEmpty(path)) {
                        // используем указанный файл
                        string tempZipPath = Path.GetFullPath(Path.Combine(wwwTempDir, path));
                        string workZipPath = Path.GetFullPath(Path.Combine(wwwWorkDir, path));
                        if (IsPathInside(tempZipPath, wwwTempDir) && File.Exists(tempZipPath)) {
                            zipPath = tempZipPath;
                        }
                        if (IsPathInside(workZipPath, wwwWorkDir) && File.Exists(workZipPath)) {
                            zipPath = workZipPath;
                        }
                        if (File.Exists(path) && (IsPathInside(Path.GetFullPath(path), wwwTempDir) || IsPathInside(Path.GetFullPath(path), wwwWorkDir))) {
                            zipPath = path;
                        }
                        // No candidate both exists and stays inside an allowed directory, so the
                        // call fails with 1011.
                        if (string.IsNullOrEmpty(zipPath)) {
                            ret["result"] = 0;
                            ret["error"] = 1011;
                            ret["errormsg"] = "archive not found";
                            return ret;
                        }
                        // File mode needs the extra installFromFile privilege as well, again only
                        // when a user id was given. The error codes match the first check.
                        if (userId != Guid.Empty) {
                            // проверим, что юзер имеет право устанавливать модуль из файла
                            Hashtable dataCheckFilePrivilege = new Hashtable();
                            dataCheckFilePrivilege["userid"] = userId;
                            dataCheckFilePrivilege["userlogin"] = userLogin;
                            dataCheckFilePrivilege["privilege"] = "wo_general.installFromFile";
                            Hashtable checkFilePrivilegeInfo = CheckRolePrivilege(dataCheckFilePrivilege);
                            if (!Utils.IsNullBool(checkFilePrivilegeInfo["result"], false)) {
                                ret["result"] = 0;
                                ret["error"] = 1106;
                                ret["errormsg"] = "check privilege error";
                                return ret;
                            }
                            if (!Utils.IsNullBool(checkFilePrivilegeInfo["privilegeprovided"], false)) {
                                ret["result"] = 0;
                                ret["error"] = 1014;
                                ret["errormsg"] = "installFromFile privilege not provided";
                                return ret;
                            }
                        }
                    } else {
                        // проверим, что модуль еще не установлен
                        EDbModuleExistsResult existsResult = internal_CheckModuleExistsDB(moduleId);
                        // In download mode an existing module is refused (1007) before anything is
                        // downloaded. A failed lookup gives 1118; any other result continues.
                        switch (existsResult) {
                            case EDbModuleExistsResult.ErrorQuery:
                                ret["result"] = 0;
                                ret["error"] = 1118;
                                ret["errormsg"] = "db error";
                                return ret;
                            case EDbModuleExistsResult.Exists:
                                ret["result"] = 0;
                                ret["error"] = 1007;
                                ret["errormsg"] = "module already installed";
                                return ret;
                        }
                        // запрашиваем подходящий пакет модуля
                        string url = m_ServiceDomain.TrimEnd('/') + "/" + string.Format("api/v1/modules/{0}?filter=suitablePackages&appVersion={1}", Crypt.FromUrlEncodeUTF8(moduleId), Crypt.FromUrlEncodeUTF8(appVersion));
                        url += string.Format("&lanvariaVersion={0}&lanvariaSerial={1}", Crypt.FromUrlEncodeUTF8(m_LanvariaVersion), m_LanvariaRegSerial);
                        WaitObject waitObject = null;
                        // The request is made with the timeout argument 20000 and a UTF-8 response
                        // encoding. The four listed failures map to errors 1022–1024, and any
                        // other result falls through as success.
                        EWebResult webResult = internal_MakeWebRequest(url, 20000, Encoding.UTF8, out waitObject);
                        switch (webResult) {
                            case EWebResult.TimeoutEvent:
                                ret["result"] = 0;
                                ret["error"] = 1022;
                                ret["errormsg"] = "http timeout wait response";
                                return ret;
                            case EWebResult.HttpUndefined:
                                ret["result"] = 0;
                                ret["error"] = 1023;
                                ret["errormsg"] = "http request error detecting module";
                                return ret;
                            case EWebResult.HttpTimeout:
                                ret["result"] = 0;
                                ret["error"] = 1024;
                                ret["errormsg"] = "http timeout detecting module";
                                return ret;
                            case EWebResult.HttpError:
                                ret["result"] = 0;
                                ret["error"] = 1023;
                                // For an HTTP error the code reported in waitObject is added to
                                // the message.
                                ret["errormsg"] = string.Format("http response error detecting module: {0}", waitObject.ResponseErrorCode);
                                return ret;
                        }
                        if (waitObject == null) {
                            ret["result"] = 0;
                            ret["error"] = 1022;
                            ret["errormsg"] = "web request function error";
                            return ret;
                        }
                        // An empty body from the query means the store offered no suitable
                        // package.
                        if (string.IsNullOrWhiteSpace(waitObject.ResponseContent)) {
                            ret["result"] = 0;
                            ret["error"] = 1025;
                            ret["errormsg"] = "appropriate module not found";
                            return ret;
                        }
                        Hashtable packageInfo = null;
                        try {
                            // A parse exception gives 1026. A JSON value that is not an object
                            // becomes null through the "as" cast and gives 1027.
                            object parsed = ParserJSON.Parse(waitObject.ResponseContent);
                            packageInfo = parsed as Hashtable;
                        } catch (Exception) {
                            ret["result"] = 0;
                            ret["error"] = 1026;
                            ret["errormsg"] = "invalid response content";
                            return ret;
                        }
                        if (packageInfo == null) {
                            ret["result"] = 0;
                            ret["error"] = 1027;
                            ret["errormsg"] = "invalid response content";
                            return ret;
                        }
                        // link and version are required, while md5 is optional and, when empty,
                        // skips the integrity check.
                        string packageLink = Utils.IsNullString(packageInfo["link"], "");
                        string packageVersion = Utils.IsNullString(packageInfo["version"], "");
                        string packageHash = Utils.IsNullString(packageInfo["md5"], "");
                        if (string.IsNullOrWhiteSpace(packageLink) || string.IsNullOrWhiteSpace(packageVersion)) {
                            ret["result"] = 0;
                            ret["error"] = 1028;
                            ret["errormsg"] = "invalid module metadata";
                            return ret;
                        }
                        // The local file name is the last path segment of the link with the query
                        // removed, so "/files/crm-1.2.zip?t=5" gives "crm-1.2.zip", saved inside
                        // tempPath.
                        string[] linkParts = packageLink.Split('?')[0].Split('/');
                        string fileName = linkParts[linkParts.Length - 1];
                        zipPath = Path.Combine(tempPath, fileName);
                        try {
                            Directory.CreateDirectory(tempPath);
                        } catch (Exception ex) {
                            ret["result"] = 0;
                            ret["error"] = 1012;
                            ret["errormsg"] = string.Format("file access error: {0}", ex.Message);
                            return ret;
                        }
                        // скачиваем пакет модуля
                        url = m_ServiceDomain.TrimEnd('/') + "/" + packageLink.TrimStart('/');
                        if (url.IndexOf("?") < 0) {
                            url += "?x=1";
                        }
                        url += string.Format("&lanvariaVersion={0}&lanvariaSerial={1}", Crypt.FromUrlEncodeUTF8(m_LanvariaVersion), m_LanvariaRegSerial);
                        waitObject = null;
                        // The package body is received with m_BinaryEncoding, and the GetBytes
                        // call below uses the same encoding to turn it back into bytes. The two
                        // must stay the same.
                        webResult = internal_MakeWebRequest(url, 20000, m_BinaryEncoding, out waitObject);
                        switch (webResult) {
                            case EWebResult.TimeoutEvent:
                                ret["result"] = 0;
                                ret["error"] = 1022;
                                ret["errormsg"] = "http timeout wait response";
                                return ret;
                            case EWebResult.HttpUndefined:
                                ret["result"] = 0;
                                ret["error"] = 1023;
                                ret["errormsg"] = "http request error downloading module";
                                return ret;
                            case EWebResult.HttpTimeout:
                                ret["result"] = 0;
                                ret["error"] = 1024;
                                ret["errormsg"] = "http timeout downloading module";
                                return ret;
                            case EWebResult.HttpError:
                                ret["result"] = 0;
                                ret["error"] = 1023;
                                ret["errormsg"] = string.Format("http response error downloading module: {0}", waitObject.ResponseErrorCode);
                                return ret;
                        }
                        if (waitObject == null) {
                            ret["result"] = 0;
                            ret["error"] = 1022;
                            ret["errormsg"] = "web request function error";
                            return ret;
                        }
                        if (string.IsNullOrWhiteSpace(waitObject.ResponseContent)) {
                            ret["result"] = 0;
                            ret["error"] = 1025;
                            ret["errormsg"] = "download response error";
                            return ret;
                        }
                        byte[] content = m_BinaryEncoding.GetBytes(waitObject.ResponseContent);
                        // The check runs only when md5 was supplied. Both hash strings are
                        // uppercased, so hex case does not matter, and a mismatch gives 1033
                        // before anything is written.
                        if (!string.IsNullOrEmpty(packageHash)) {
                            string contentHash = Crypt.GetMD5(content);
                            if (!packageHash.ToUpper().Equals(contentHash.ToUpper())) {
                                ret["result"] = 0;
                                ret["error"] = 1033;
                                ret["errormsg"] = "invalid content hashcode";
                                return ret;
                            }
                        }
                        try {
                            FileOperator.WriteBinaryFile(zipPath, content);
                        } catch (Exception ex) {
                            ret["result"] = 0;
                            ret["error"] = 1012;
                            ret["errormsg"] = string.Format("file access error: {0}", ex.Message);
                            return ret;
                        }
                    }
                    // распаковываем архив
                    string filesPath = Path.Combine(tempPath, "Files");
                    try {
                        ZipLib.UnZip(zipPath, filesPath);
                    } catch {
                        ret["result"] = 0;
                        ret["error"] = 1013;
                        ret["errormsg"] = "invalid zip format";
                        return ret;
                    }
                    // читаем манифест
                    string manifestPath = Path.Combine(filesPath, "manifest.json");
                    if (!File.Exists(manifestPath)) {
                        ret["result"] = 0;
                        ret["error"] = 1029;
                        ret["errormsg"] = "manifest not found";
                        return ret;
                    }
                    string manifestText = FileOperator.ReadTextFileUTF8(manifestPath);
                    Hashtable manifest = null;
                    try {
                        object parsedManifest = ParserJSON.Parse(manifestText);
                        manifest = parsedManifest as Hashtable;
                    } catch {
                        ret["result"] = 0;
                        ret["error"] = 1030;
                        ret["errormsg"] = "invalid manifest content";
                        return ret;
                    }
                    if (manifest == null) {
                        ret["result"] = 0;
                        ret["error"] = 1031;
                        ret["errormsg"] = "invalid manifest content";
                        return ret;
                    }
                    int manifestVersion = Utils.IsNullInt(manifest["manifestVersion"], 0);
                    string manifestId = Utils.IsNullString(manifest["id"], "");
                    // An id given by the caller takes precedence. The manifest id is used only
                    // when the caller gave none.
                    if (string.IsNullOrWhiteSpace(moduleId)) {
                        moduleId = manifestId;
                    }
                    // The id becomes part of directory and database names, so it must be a valid
                    // file name. Slashes and other invalid characters are rejected, and so are
                    // names made only of dots, such as "." or "..".
                    if (string.IsNullOrWhiteSpace(moduleId) || moduleId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || moduleId.Trim('.').Length == 0) {
                        ret["result"] = 0;
                        ret["error"] = 1031;
                        ret["errormsg"] = "invalid manifest content";
                        return ret;
                    }
                    // Caption fallback chain: a plain caption, then the localized name via
                    // GetLangValue, then the manifest id with its first letter uppercased ("crm"
                    // becomes "Crm"). It stays empty if the manifest id is empty.
                    string moduleCaption = Utils.IsNullStringStrict(manifest["caption"], "");
                    if (string.IsNullOrEmpty(moduleCaption)) {
                        moduleCaption = GetLangValue(manifest["name"] as Hashtable);
                    }
                    if (string.IsNullOrEmpty(moduleCaption)) {
                        moduleCaption = manifestId.Length > 0 ? manifestId.Substring(0, 1).ToUpper() + manifestId.Remove(0, 1) : manifestId;
                    }
                    // languages, scripts and styles may each be a JSON array or a single string. A
                    // single non-blank string becomes a one-item list, and anything else becomes
                    // an empty list.
                    ArrayList languages = manifest["languages"] as ArrayList;
                    if (languages == null) {
                        languages = new ArrayList();
                        string language = Utils.IsNullString(manifest["languages"], "");
                        if (!string.IsNullOrWhiteSpace(language)) {
                            languages.Add(language);
                        }
                    }
                    string moduleVersion = Utils.IsNullString(manifest["version"], "");
                    string moduleAppVersion = Utils.IsNullString(manifest["appVersion"], "");
                    string moduleLanvariaVersion = Utils.IsNullString(manifest["lanvariaVersion"], "");
                    ArrayList scripts = manifest["scripts"] as ArrayList;
                    if (scripts == null) {
                        scripts = new ArrayList();
                        string scriptItem = Utils.IsNullString(manifest["scripts"], "");
                        if (!string.IsNullOrWhiteSpace(scriptItem)) {
                            scripts.Add(scriptItem);
                        }
                    }
                    ArrayList styles = manifest["styles"] as ArrayList;
                    if (styles == null) {
                        styles = new ArrayList();
                        string styleItem = Utils.IsNullString(manifest["styles"], "");
                        if (!string.IsNullOrWhiteSpace(styleItem)) {
                            styles.Add(styleItem);
                        }
                    }
                    string manifestWwwDir = Utils.IsNullString(manifest["wwwDir"], "");
                    string manifestSqlDir = Utils.IsNullString(manifest["sqlDir"], "");
                    // Missing or mistyped objectPrivileges, privileges and roles default to empty
                    // collections, so the loops below simply run zero times.
                    Hashtable objectPrivileges = manifest["objectPrivileges"] as Hashtable;
                    if (objectPrivileges == null) {
                        objectPrivileges = new Hashtable();
                    }
                    ArrayList privileges = manifest["privileges"] as ArrayList;
                    if (privileges == null) {
                        privileges = new ArrayList();
                    }
                    ArrayList roles = manifest["roles"] as ArrayList;
                    if (roles == null) {
                        roles = new ArrayList();
                    }
                    // проверим, что модуль не обрабатывается в данный момент
                    if (!isBusyModule && !string.IsNullOrEmpty(moduleId)) {
                        bool moduleLockTaken = false;
                        try {
                            System.Threading.Monitor.Enter((m_ModuleBusyFlags.SyncRoot), ref moduleLockTaken);
                            bool isModuleBusy = Utils.IsNullBool(m_ModuleBusyFlags[moduleId], false);
                            if (isModuleBusy) {
                                ret["result"] = 0;
                                ret["error"] = 1037;
                                ret["errormsg"] = "module is currently under operation";
                                return ret;
                            } else {
                                m_ModuleBusyFlags[moduleId] = true;
                                isBusyModule = true;
                            }
                        } finally {
                            if (moduleLockTaken) Monitor.Exit((m_ModuleBusyFlags.SyncRoot));
                        }
                    }
                    // проверим, установлен ли модуль
                    EDbModuleExistsResult moduleExistsResult = internal_CheckModuleExistsDB(moduleId);
                    switch (moduleExistsResult) {
                        case EDbModuleExistsResult.ErrorQuery:
                            ret["result"] = 0;
                            ret["error"] = 1118;
                            ret["errormsg"] = "db error";
                            return ret;
                        case EDbModuleExistsResult.Exists:
                            if (!string.IsNullOrEmpty(path)) {
                                isModuleInstalledUpdate = true;
                                isNewInstall = false;
                            } else {
                                ret["result"] = 0;
                                ret["error"] = 1007;
                                ret["errormsg"] = "module already installed";
                                return ret;
                            }
                            break;
                        case EDbModuleExistsResult.NotExists:
                            isNewInstall = true;
                            break;
                    }
                    // Only new installs run the steps below. In update mode the method skips to
                    // the finally blocks and then calls UpdateModule.
                    if (!isModuleInstalledUpdate) {
                        // копируем файлы модуля
                        if (string.IsNullOrWhiteSpace(manifestWwwDir)) {
                            ret["result"] = 0;
                            ret["error"] = 1031;
                            ret["errormsg"] = "wwwdir not found";
                            return ret;
                        }
                        string sourceWwwPath = Path.Combine(filesPath, manifestWwwDir);
                        if (!IsPathInside(Path.GetFullPath(sourceWwwPath), filesPath)) {
                            ret["result"] = 0;
                            ret["error"] = 1031;
                            ret["errormsg"] = "wwwdir not found";
                            return ret;
                        }
                        // Files go to wwwDir\Modules\<id>. The directory is created even when the
                        // package's web directory does not exist, in which case nothing is copied.
                        installPath = Path.Combine(wwwDir, string.Format("Modules\\{0}", moduleId));
                        try {
                            Directory.CreateDirectory(installPath);
                            if (Directory.Exists(sourceWwwPath)) {
                                FileOperator.DirectoryCopy(sourceWwwPath, installPath);
                            }
                        } catch (Exception ex) {
                            ret["result"] = 0;
                            ret["error"] = 1012;
                            ret["errormsg"] = string.Format("file access error: {0}", ex.Message);
                            return ret;
                        }
                        // The server language code is fetched once and cached in a static field.
                        if (string.IsNullOrWhiteSpace(m_ServerLangCode)) {
                            m_ServerLangCode = QueryToServer.GetCurrentLang();
                        }
                        // lastUpdateFile holds the name of the last script started. It appears in
                        // script error messages and is stored with the registration.
                        string lastUpdateFile = "";
                        string sqlText = "";
                        StringBuilder sqlBuilder = null;
                        string sqlPath = Path.Combine(filesPath, manifestSqlDir);
                        // создаем базу данных модуля
                        if (!string.IsNullOrWhiteSpace(manifestSqlDir)) {
                            // An sqlDir that is set must exist and lie inside the unpacked files.
                            // An empty sqlDir means no database at all.
                            if (!IsPathInside(Path.GetFullPath(sqlPath), filesPath) || !Directory.Exists(sqlPath)) {
                                ret["result"] = 0;
                                ret["error"] = 1032;
                                ret["errormsg"] = "sqldir not found";
                                return ret;
                            }
                            // Only *.sql files directly inside sqlDir count. With none, no
                            // database is created and the module database name, login and password
                            // stay empty.
                            string[] sqlFiles = Directory.GetFiles(sqlPath, "*.sql");
                            if (sqlFiles.Length > 0) {
                                // Names use the lowercased id, so "CRM" gives database
                                // WO_Module_crm and login WO_ModuleUser_crm.
                                moduleDBName = string.Format("WO_Module_{0}", moduleId.ToLower());
                                moduleDBLogin = string.Format("WO_ModuleUser_{0}", moduleId.ToLower());
                                // The fixed "-Aa1-" part guarantees an uppercase letter, a
                                // lowercase letter, a digit and a symbol whatever the generator
                                // returns. Four Guid characters follow it.
                                moduleDBPass = Utils.GenerageStrongPassword() + "-Aa1-" + Guid.NewGuid().ToString().Substring(0, 4);
                                string moduleConnectionString = QueryToServer.GetConfigurationValue("DBConnectionString");
                                bool isScriptsApplied = false;
                                StringBuilder connectionBuilder = new StringBuilder();
                                // The server connection string is rewritten part by part on ";".
                                // Database keys take the module database, user keys the module
                                // login and password keys the module password; key matching
                                // ignores case and spaces. Other parts are copied unchanged, and
                                // any missing key is appended. For example,
                                // "Server=s;Database=main;User Id=sa;Password=x" becomes
                                // "Server=s;Database=WO_Module_crm;User
                                // Id=WO_ModuleUser_crm;Password=<generated>".
                                string[] connectionParts = moduleConnectionString.Split(';');
                                bool hasDatabase = false;
                                bool hasUser = false;
                                bool hasPassword = false;
                                for (int i = 0; i < connectionParts.Length; i++) {
                                    string[] pair = connectionParts[i].Split('=');
                                    switch (pair[0].Trim().ToLower()) {
                                        case "database":
                                        case "initial catalog":
                                            hasDatabase = true;
                                            connectionBuilder.Append(string.Format("{0}={1};", pair[0].Trim(), moduleDBName));
                                            break;
                                        case "uid":
                                        case "userid":
                                        case "user id":
                                            hasUser = true;
                                            connectionBuilder.Append(string.Format("{0}={1};", pair[0].Trim(), moduleDBLogin));
                                            break;
                                        case "pwd":
                                        case "password":
                                        case "pass":
                                        case "userpassword":
                                        case "userpwd":
                                            hasPassword = true;
                                            connectionBuilder.Append(string.Format("{0}={1};", pair[0].Trim(), moduleDBPass));
                                            break;
                                        default:
                                            connectionBuilder.Append(connectionParts[i]);
                                            connectionBuilder.Append(";");
                                            break;
                                    }
                                }
                                if (!hasDatabase) {
                                    connectionBuilder.Append(string.Format("database={0};", moduleDBName));
                                }
                                if (!hasUser) {
                                    connectionBuilder.Append(string.Format("uid={0};", moduleDBLogin));
                                }
                                if (!hasPassword) {
                                    connectionBuilder.Append(string.Format("pwd={0};", moduleDBPass));
                                }
                                // An empty part from a trailing ";" adds an extra ";". TrimEnd
                                // removes every trailing semicolon, so the result never ends with
                                // one.
                                moduleConnectionString = connectionBuilder.ToString().TrimEnd(';');
                                // If anything between here and isScriptsApplied = true returns or
                                // throws, the finally drops the half-built module database and
                                // login.
                                try {
                                    // A database or login left over with the same names is dropped
                                    // first, so creation starts clean. Failure gives 1101.
                                    if (!internal_DropModuleDB(moduleId, moduleDBLogin, moduleDBPass, moduleDBName, lanvariaDBName, lanvariaDBNameCC, lanvariaDBNameSettings)) {
                                        ret["result"] = 0;
                                        ret["error"] = 1101;
                                        ret["errormsg"] = "db remove error";
                                        return ret;
                                    }
                                    // A 17-digit timestamp down to milliseconds makes the database
                                    // file name unique for each attempt.
                                    string moduleDBFileName = string.Format("{0}_{1}", moduleDBName, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                                    sqlText = string.Format("\r\nexec dbo.WO_Database_ModuleCreate\r\n    @moduledbuser='{0}', \r\n    @moduledbpass='{1}', \r\n    @s_moduledbname='{2}', \r\n    @moduledbname='{3}', \r\n    @moduledbfilename='{4}',\r\n    @oktelldb='{5}', \r\n    @oktellccdb='{6}', \r\n    @oktellsettingsdb='{7}',\r\n    @moduleid='{8}'    \r\n",
                                        GetDbStr(moduleDBLogin), GetDbStr(moduleDBPass), GetDbStr(moduleDBName), GetDbStr(moduleDBName), GetDbStr(moduleDBFileName), lanvariaDBName, lanvariaDBNameCC, lanvariaDBNameSettings, GetDbStr(moduleId));
                                    // Creation runs through ExecDbProcSelf, while the module
                                    // scripts below run through ExecDbProcOther on the rewritten
                                    // connection string, that is, as the new module login.
                                    if (!QueryToServer.ExecDbProcSelf(sqlText, out recordset)) {
                                        ret["result"] = 0;
                                        ret["error"] = 1102;
                                        ret["errormsg"] = "db create error";
                                        return ret;
                                    }
                                    // выполняем скрипты модуля по порядку
                                    ArrayList sortedSqlFiles = new ArrayList();
                                    sortedSqlFiles.AddRange(sqlFiles);
                                    sortedSqlFiles.Sort();
                                    for (int i = 0; i < sortedSqlFiles.Count; i++) {
                                        string sqlFile = (string)sortedSqlFiles[i];
                                        // The name is set before the script runs, so an error
                                        // message names the failing file and, after success, it
                                        // holds the last file run.
                                        lastUpdateFile = Path.GetFileName(sqlFile);
                                        string script = FileOperator.ReadTextFileUTF8(sqlFile);
                                        Regex emptyLineRegex = new Regex("^\\s*$");
                                        string batch = "";
                                        int searchFrom = 0;
                                        // The script is split into batches at GO lines. When 10 or
                                        // fewer characters remain, the loop stops and that tail is
                                        // not run; this covers whitespace after the last GO, and
                                        // also a whole file that short.
                                        while (script.Length > 10) {
                                            // The search is case-sensitive, so only uppercase GO
                                            // can separate batches.
                                            int goIndex = script.IndexOf("GO", searchFrom);
                                            if (goIndex >= 0) {
                                                // GO должен стоять отдельной строкой
                                                int lineEnd = script.IndexOf("\n", goIndex + 2);
                                                int lineStart = -1;
                                                int position = 0;
                                                while (position >= 0 && position < goIndex) {
                                                    position = script.IndexOf("\n", position + 1);
                                                    if (position < goIndex && position >= 0) {
                                                        lineStart = position;
                                                    }
                                                }
                                                if (lineStart < 0) {
                                                    searchFrom = goIndex + 1;
                                                    continue;
                                                }
                                                // Only whitespace may precede GO on its line, so a
                                                // GO inside a word such as CATEGORY is not a
                                                // separator.
                                                string textBefore = script.Substring(lineStart + 1, goIndex - lineStart - 1);
                                                if (!emptyLineRegex.IsMatch(textBefore)) {
                                                    searchFrom = goIndex + 1;
                                                    continue;
                                                }
                                                if (lineEnd < 0) {
                                                    lineEnd = script.Length;
                                                }
                                                // Only whitespace may follow GO up to the end of its
                                                // line, which rejects GOTO. The "\r" of a CRLF line
                                                // ending counts as whitespace.
                                                string textAfter = script.Substring(goIndex + 2, lineEnd - goIndex - 2);
                                                if (!emptyLineRegex.IsMatch(textAfter)) {
                                                    searchFrom = goIndex + 1;
                                                    continue;
                                                }
                                                // The batch is everything before GO. The remainder
                                                // keeps the rest of the GO line, which is
                                                // whitespace, and is searched again from position 0.
                                                batch = script.Substring(0, goIndex);
                                                script = script.Remove(0, goIndex + 2);
                                            } else {
                                                // With no GO left, the rest of the script is the
                                                // final batch, and the emptied script ends the loop.
                                                batch = script;
                                                script = "";
                                            }
                                            // подставляем имена баз
                                            if (batch.IndexOf("[") >= 0) {
                                                if (batch.IndexOf("[lanvaria]") >= 0) {
                                                    batch = batch.Replace("[lanvaria]", string.Format("[{0}]", lanvariaDBName));
                                                }
                                                if (batch.IndexOf("[lanvaria_cc_temp]") >= 0) {
                                                    batch = batch.Replace("[lanvaria_cc_temp]", string.Format("[{0}]", lanvariaDBNameCC));
                                                }
                                                if (batch.IndexOf("[oktellsettings]") >= 0) {
                                                    batch = batch.Replace("[oktellsettings]", string.Format("[{0}]", lanvariaDBNameSettings));
                                                }
                                            }
                                            if (batch.IndexOf("[$_") >= 0) {
                                                if (batch.IndexOf("[$_lanvaria]") >= 0) {
                                                    batch = batch.Replace("[$_lanvaria]", string.Format("[{0}]", lanvariaDBName));
                                                }
                                                if (batch.IndexOf("[$_oktellcc]") >= 0) {
                                                    batch = batch.Replace("[$_oktellcc]", string.Format("[{0}]", lanvariaDBNameCC));
                                                }
                                                if (batch.IndexOf("[$_oktellsettings]") >= 0) {
                                                    batch = batch.Replace("[$_oktellsettings]", string.Format("[{0}]", lanvariaDBNameSettings));
                                                }
                                            }
                                            // A failing batch stops the install with 1103 and the
                                            // file name. The finally then drops the module
                                            // database.
                                            if (!QueryToServer.ExecDbProcOther(moduleConnectionString, batch, out recordset)) {
                                                ret["result"] = 0;
                                                ret["error"] = 1103;
                                                ret["errormsg"] = string.Format("db update error: '{0}'", lastUpdateFile);
                                                return ret;
                                            }
                                            // The script was shortened, so the next GO search
                                            // starts from the beginning again.
                                            searchFrom = 0;
                                        }
                                    }
                                    // Only this line keeps the module database. Any return or
                                    // exception above it leaves the flag false.
                                    isScriptsApplied = true;
                                } finally {
                                    if (!isScriptsApplied) {
                                        internal_DropModuleDB(moduleId, moduleDBLogin, moduleDBPass, moduleDBName, lanvariaDBName, lanvariaDBNameCC, lanvariaDBNameSettings);
                                    }
                                }
                            }
                        }
                        // регистрируем модуль
                        sqlText = string.Format("\r\nexec dbo.WO_InstalledModules_Add \r\n    @modulecode='{0}', \r\n    @name='{1}', \r\n    @descr = '{2}',\r\n    @ver = '{3}',\r\n    @appver = '{4}',\r\n    @creatorid = '{5}',\r\n    @dbname = '{6}',\r\n    @dbuserlogin = '{7}',\r\n    @dbuserpass = '{8}',\r\n    @dblastupdatefile = '{9}',\r\n    @wwwrelativepath = '{10}',\r\n    @manifest = '{11}'\r\n",
                            GetDbStr(moduleId), GetDbStr(moduleCaption), GetDbStr(""), GetDbStr(moduleVersion), GetDbStr(moduleAppVersion), userId,
                            GetDbStr(moduleDBName), GetDbStr(moduleDBLogin), GetDbStr(string.IsNullOrEmpty(moduleDBPass) ? "" : EncryptPass(moduleDBPass)),
                            GetDbStr(lastUpdateFile), GetDbStr(installPath.Remove(0, wwwDir.Length).TrimStart(' ', '/', '\\')), GetDbStr(manifestText));
                        // Registration passes the id, caption, an empty description, both
                        // versions, the creator id, the database name, login and encrypted
                        // password (empty when there is no database), the last script, the path
                        // relative to wwwDir (for example "Modules\crm") and the full manifest
                        // text. Failure gives 1107, and the outer finally rolls back.
                        if (!QueryToServer.ExecDbProcSelf(sqlText, out recordset)) {
                            ret["result"] = 0;
                            ret["error"] = 1107;
                            ret["errormsg"] = "db save module error";
                            return ret;
                        }
                        // сохраняем типы объектов и их привилегии
                        foreach (DictionaryEntry objectEntry in objectPrivileges) {
                            string objectCode = (string)objectEntry.Key;
                            string objectCodeFull = string.Format("wo.{0}.{1}", moduleId, objectCode);
                            Hashtable objectInfo = objectEntry.Value as Hashtable;
                            bool inProject = Utils.IsNullBool(objectInfo["inProject"], false);
                            IList objectPrivilegeList = objectInfo["privileges"] as IList ?? new ArrayList();
                            IList defaultPrivilegeList = objectInfo["defaultPrivileges"] as IList ?? new ArrayList();
                            sqlText = string.Format("\r\nexec WO_InstalledModules_ObjectTypes_AddUpdate \r\n    @modulecode = '{0}', \r\n    @objectcode = '{1}',\r\n    @objectcodefull = '{2}',\r\n    @useproject = {3}\r\n",
                                GetDbStr(moduleId), GetDbStr(objectCode), GetDbStr(objectCodeFull), inProject);
                            recordset = null;
                            QueryToServer.ExecDbProcSelf(sqlText, out recordset);
                            // The return value of ExecDbProcSelf is not used; success is judged
                            // from the recordset. It must have a first column named id and a
                            // non-null int in the first row, and that value becomes objectType.
                            if (recordset == null || recordset.Tables.Count == 0 || recordset.Tables[0].Columns[0].Caption.ToLower() != "id" || recordset.Tables[0].Rows.Count == 0 || recordset.Tables[0].Rows[0].IsNull(0) || !(recordset.Tables[0].Rows[0].ItemArray[0] is int)) {
                                ret["result"] = 0;
                                ret["error"] = 1108;
                                ret["errormsg"] = "db save policyobjecttype error";
                                return ret;
                            }
                            int objectType = (int)recordset.Tables[0].Rows[0].ItemArray[0];
                            Hashtable existingPrivileges = new Hashtable();
                            Hashtable privilegesById = new Hashtable();
                            Hashtable privilegesByCode = new Hashtable();
                            sqlBuilder = new StringBuilder();
                            // All statements for one object type go into one batch: first the
                            // type's existing privileges are cleared, then every privilege is
                            // saved. A final select of a true "result" column can only come back
                            // if the batch got that far.
                            sqlBuilder.Append(string.Format("\r\nexec dbo.A_Policy_ObjectPrivileges_Clear\r\n    @objecttype = {0}\r\n", objectType));
                            for (int i = 0; i < objectPrivilegeList.Count; i++) {
                                Hashtable privilegeInfo = objectPrivilegeList[i] as Hashtable;
                                CPolicyPrivilege privilege = new CPolicyPrivilege();
                                privilege.id = Guid.NewGuid();
                                string privilegeCode = Utils.IsNullString(privilegeInfo["code"], "");
                                // A privilege with code "read" in module crm gets the full code
                                // "wo.crm.o.read".
                                privilege.code = string.Format("wo.{0}.o.{1}", moduleId, privilegeCode);
                                CPolicyPrivilege existingPrivilege = existingPrivileges[privilege.code] as CPolicyPrivilege;
                                if (existingPrivilege != null) {
                                    privilege.id = existingPrivilege.id;
                                } else {
                                    privilege.id = Guid.NewGuid();
                                }
                                privilege.levelNesting = Utils.IsNullInt(privilegeInfo["level"], 0);
                                privilege.isPolicyModify = Utils.IsNullBool(privilegeInfo["isGeneralModify"], false);
                                // Knots number privileges within the object type by list position,
                                // so with objectType 42 the second privilege gets "42.2".
                                privilege.knot = string.Format("{0}.{1}", objectType, i + 1);
                                privilege.name = Utils.IsNullStringStrict(privilegeInfo["name"], "");
                                if (string.IsNullOrEmpty(privilege.name)) {
                                    privilege.name = GetLangValue(privilegeInfo["name"] as Hashtable);
                                }
                                privilegesById[privilege.id] = privilege;
                                privilegesByCode[privilege.code] = privilege;
                                sqlBuilder.Append(string.Format("\r\nexec dbo.WO_Policy_ObjectPrivileges_Save\r\n    @idPrivilege = '{0}',\r\n    @objType = {1},\r\n    @knot = '{2}',\r\n    @name = '{3}',\r\n    @basiccode = '{4}',\r\n    @fullcode = '{5}',\r\n    @levelNesting = {6},\r\n    @isBasicType = {7},\r\n    @isPolicyModify = {8},\r\n    @modulecode = '{9}'\r\n",
                                    privilege.id, objectType, GetDbStr(privilege.knot), GetDbStr(privilege.name), GetDbStr(privilegeCode), GetDbStr(privilege.code), privilege.levelNesting, 0, privilege.isPolicyModify, GetDbStr(moduleId)));
                            }
                            sqlBuilder.Append("Select cast(1 as bit) as result");
                            recordset = null;
                            QueryToServer.ExecDbProcSelf(sqlBuilder.ToString(), out recordset);
                            if (recordset == null || recordset.Tables.Count == 0 || recordset.Tables[0].Columns[0].Caption.ToLower() != "result" || recordset.Tables[0].Rows.Count == 0 || recordset.Tables[0].Rows[0].IsNull(0) || !Utils.IsNullBool(recordset.Tables[0].Rows[0].ItemArray[0], false)) {
                                ret["result"] = 0;
                                ret["error"] = 1109;
                                ret["errormsg"] = "db save objtype privileges error";
                                return ret;
                            }
                            // привилегии по умолчанию
                            sqlBuilder = new StringBuilder();
                            for (int i = 0; i < defaultPrivilegeList.Count; i++) {
                                Hashtable defaultPrivilegeInfo = defaultPrivilegeList[i] as Hashtable;
                                string defaultPrivilegeCode = Utils.IsNullString(defaultPrivilegeInfo["privilegeCode"], "");
                                string defaultPrivilegeFullCode = "";
                                if (!string.IsNullOrEmpty(defaultPrivilegeCode)) {
                                    defaultPrivilegeFullCode = string.Format("wo.{0}.o.{1}", moduleId, defaultPrivilegeCode);
                                }
                                Hashtable subject = defaultPrivilegeInfo["subject"] as Hashtable;
                                if (subject != null) {
                                    int subjectType = Utils.IsNullInt(subject["type"], -1);
                                    Guid subjectId = Utils.IsNullGuid(subject["id"], Guid.Empty);
                                    Guid subjectEId = Utils.IsNullGuid(subject["eid"], Guid.Empty);
                                    sqlBuilder.Append(string.Format("\r\nexec dbo.WO_Policy_ObjectPrivileges_DefaultSave\r\n\t@modulecode = '{0}',\r\n\t@objtype = {1},\r\n    @privilegecode = {2},\r\n\t@subjtype = {3},\r\n\t@subjid = {4},\r\n\t@subjeid = {5}\t\r\n",
                                        GetDbStr(moduleId), objectType,
                                        string.IsNullOrEmpty(defaultPrivilegeFullCode) ? "NULL" : string.Format("'{0}'", GetDbStr(defaultPrivilegeFullCode)),
                                        subjectType,
                                        subjectId == Guid.Empty ? "NULL" : string.Format("'{0}'", subjectId),
                                        subjectEId == Guid.Empty ? "NULL" : string.Format("'{0}'", subjectEId)));
                                }
                            }
                            sqlBuilder.Append("Select cast(1 as bit) as result");
                            recordset = null;
                            QueryToServer.ExecDbProcSelf(sqlBuilder.ToString(), out recordset);
                            if (recordset == null || recordset.Tables.Count == 0 || recordset.Tables[0].Columns[0].Caption.ToLower() != "result" || recordset.Tables[0].Rows.Count == 0 || recordset.Tables[0].Rows[0].IsNull(0) || !Utils.IsNullBool(recordset.Tables[0].Rows[0].ItemArray[0], false)) {
                                ret["result"] = 0;
                                ret["error"] = 1111;
                                ret["errormsg"] = "db save objtype default privileges error";
                                return ret;
                            }
                        }
                        // получаем узел для общей привилегии модуля
                        string knotQuery = "\r\nexec dbo.WO_UserRoles_GetEmptyKnotLevel\r\n";
                        recordset = null;
                        QueryToServer.ExecDbProcSelf(knotQuery, out recordset);
                        if (recordset == null || recordset.Tables.Count == 0 || recordset.Tables[0].Columns[0].Caption.ToLower() != "knot" || recordset.Tables[0].Rows.Count == 0 || recordset.Tables[0].Rows[0].IsNull(0)) {
                            ret["result"] = 0;
                            ret["error"] = 1112;
                            ret["errormsg"] = "db get knot for general module role privilege error";
                            return ret;
                        }
                        string moduleKnot = Utils.IsNullString(recordset.Tables[0].Rows[0][0], "");
                        sqlBuilder = new StringBuilder();
                        // The module-wide right gets the code wo.<id>.r, an empty basic code, and
                        // the module caption as its name.
                        string moduleRightCode = string.Format("wo.{0}.r", moduleId);
                        Guid moduleRightId = Guid.NewGuid();
                        sqlBuilder.Append(string.Format("\r\nexec dbo.WO_UserRoles_AddRight\r\n        @idright = '{0}',\r\n        @knot = '{1}',\r\n        @name = '{2}',\r\n        @basiccode = '{3}',\r\n        @fullcode = '{4}',\r\n        @modulecode = '{5}'\r\n",
                            moduleRightId, GetDbStr(moduleKnot), GetDbStr(moduleCaption), "", GetDbStr(moduleRightCode), GetDbStr(moduleId)));
                        // ролевые привилегии модуля
                        Hashtable rightIds = new Hashtable();
                        Hashtable knotsByCode = new Hashtable();
                        knotsByCode[""] = moduleKnot;
                        Hashtable childCounters = new Hashtable();
                        childCounters[moduleKnot] = 0;
                        for (int i = 0; i < privileges.Count; i++) {
                            Hashtable rightInfo = privileges[i] as Hashtable;
                            string rightCode = Utils.IsNullString(rightInfo["code"], "");
                            string rightFullCode = string.Format("wo.{0}.r.{1}", moduleId, rightCode);
                            Guid rightId = Utils.IsNullGuid(rightIds[rightFullCode], Guid.Empty);
                            string rightName = Utils.IsNullStringStrict(rightInfo["name"], "");
                            if (string.IsNullOrEmpty(rightName)) {
                                rightName = GetLangValue(rightInfo["name"] as Hashtable);
                            }
                            // The parent code is every segment except the last, so "view.edit" has
                            // parent "view" and a single-segment code has parent "".
                            string[] codeParts = rightCode.Split('.');
                            StringBuilder parentCode = new StringBuilder();
                            for (int k = 0; k < codeParts.Length - 1; k++) {
                                if (k > 0) {
                                    parentCode.Append('.');
                                }
                                parentCode.Append(codeParts[k]);
                            }
                            string parentKnot = knotsByCode[parentCode.ToString()] as string;
                            int childIndex = Utils.IsNullInt(childCounters[parentKnot], 0) + 1;
                            childCounters[parentKnot] = childIndex;
                            string rightKnot = string.Format("{0}.{1}", parentKnot, childIndex);
                            knotsByCode[rightCode] = rightKnot;
                            childCounters[rightKnot] = 0;
                            sqlBuilder.Append(string.Format("\r\nexec dbo.WO_UserRoles_AddRight\r\n        @idright = '{0}',\r\n        @knot = '{1}',\r\n        @name = '{2}',\r\n        @basiccode = '{3}',\r\n        @fullcode = '{4}',\r\n        @modulecode = '{5}'\r\n",
                                rightId, GetDbStr(rightKnot), GetDbStr(rightName), GetDbStr(rightCode), GetDbStr(rightFullCode), GetDbStr(moduleId)));
                        }
                        // One batch adds the module right and all role rights, and the trailing
                        // select confirms that it ran to the end. Failure gives 1114.
                        sqlBuilder.Append("Select cast(1 as bit) as result");
                        recordset = null;
                        QueryToServer.ExecDbProcSelf(sqlBuilder.ToString(), out recordset);
                        if (recordset == null || recordset.Tables.Count == 0 || recordset.Tables[0].Columns[0].Caption.ToLower() != "result" || recordset.Tables[0].Rows.Count == 0 || recordset.Tables[0].Rows[0].IsNull(0) || !Utils.IsNullBool(recordset.Tables[0].Rows[0].ItemArray[0], false)) {
                            ret["result"] = 0;
                            ret["error"] = 1114;
                            ret["errormsg"] = "db save role privileges error";
                            return ret;
                        }
                        // включаем права модуля
                        knotQuery = string.Format("\r\nexec WO_UserRoles_EnableModuleRights\r\n    @modulecode='{0}',\r\n    @moduleknot='{1}',\r\n    @userid='{2}'\r\n", GetDbStr(moduleId), GetDbStr(moduleKnot), userId);
                        recordset = null;
                        QueryToServer.ExecDbProcSelf(knotQuery, out recordset);
                        QueryToServer.ReloadPBXSS();
                        // Past this point the finally no longer rolls back.
                        isModuleApplyedToDB = true;
                    }
                } finally {
                    // The temp directory, with the downloaded archive and unpacked files, is
                    // deleted on every exit from the inner try.
                    FileOperator.DirectoryDelete(tempPath);
                    if (!isModuleApplyedToDB) {
                        // Rollback applies only to a new install that did not reach the end. It
                        // removes the registration, drops the module database (its names may be
                        // empty if none was planned) and deletes the copied files. Update mode is
                        // never rolled back here.
                        if (isNewInstall) {
                            // откатываем установку
                            string removeQuery = string.Format("\r\nexec dbo.WO_InstalledModules_Remove\r\n    @modulecode = '{0}'\r\n", GetDbStr(moduleId));
                            QueryToServer.ExecDbProcSelf(removeQuery, out recordset);
                            internal_DropModuleDB(moduleId, moduleDBLogin, moduleDBPass, moduleDBName, lanvariaDBName, lanvariaDBNameCC, lanvariaDBNameSettings);
                            FileOperator.DirectoryDelete(installPath);
                        }
                    }
                }
            } finally {
                // The flag is cleared only if this call set it, under the same SyncRoot lock used
                // to claim it.
                if (isBusyModule) {
                    bool lockWasTaken = false;
                    try {
                        System.Threading.Monitor.Enter((m_ModuleBusyFlags.SyncRoot), ref lockWasTaken);
                        m_ModuleBusyFlags[moduleId] = false;
                    } finally {
                        if (lockWasTaken) Monitor.Exit((m_ModuleBusyFlags.SyncRoot));
                    }
                }
                // The counter raised at the start is lowered under m_Lock, matching how it was
                // raised.
                if (isBusyApp) {
                    bool counterLockTaken = false;
                    try {
                        System.Threading.Monitor.Enter((m_Lock), ref counterLockTaken);
                        System.Threading.Interlocked.Decrement(ref m_UpdateModuleCounter);
                    } finally {
                        if (counterLockTaken) Monitor.Exit((m_Lock));
                    }
                }
            }
            // выходим
            if (isModuleInstalledUpdate) return UpdateModule(data);
            return ret;
        }

        /// <summary>
        /// Checks whether fullPath lies under baseDir. The caller must pass an already normalized
        /// full path. The base gets exactly one trailing separator, so "C:\www\temp" becomes
        /// "C:\www\temp\". "C:\WWW\TEMP\a.zip" matches because case is ignored, while
        /// "C:\www\temp2\a.zip" and the base directory itself do not.
        /// </summary>
        private static bool IsPathInside(string fullPath, string baseDir) {
            string root = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
