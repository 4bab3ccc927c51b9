/*
 * Updates an installed module, either from an archive already in the temp or work folder (path) or
 * from a package that the module service selects and this code downloads (moduleid). UpdateModule
 * checks the inputs, the cached version and serial, and the caller's privileges, then claims the
 * module busy flag and the update counter before it unpacks the archive and reads manifest.json.
 * It then copies the web files, creates the module database on first use, runs new SQL scripts,
 * and rewrites the module record, privileges and role rights. Results go into the returned
 * Hashtable, and nested finally blocks delete the temp folder and release the flag and counter on
 * every exit.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using lanvaria.Objects;

namespace WebClientPlugin 
{
    internal partial class Service
    {
        /// <summary>
        /// Returns true only when filePath, once resolved to a full path, lies inside baseDir. For
        /// example, with baseDir C:\Temp, the path C:\Temp\..\Windows\a.zip resolves to
        /// C:\Windows\a.zip and gives false, while C:\Temp\Modules\a.zip gives true.
        /// </summary>
        private static bool IsArchivePathUnderDirectory(string filePath, string baseDir)
        {
            // A blank base directory never contains anything, so a work folder that the server
            // does not report (an empty string) can never supply the archive.
            if( string.IsNullOrWhiteSpace(baseDir) )
                return false;
            try
            {
                // Trailing slashes are trimmed and exactly one separator is added, so C:\Temp and
                // C:\Temp\ both become C:\Temp\ and a sibling such as C:\Temp2\a.zip does not pass
                // the prefix test.
                string baseFull = System.IO.Path.GetFullPath(baseDir).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                string fileFull = System.IO.Path.GetFullPath(filePath);
                // The comparison ignores case, so C:\TEMP\x.zip counts as inside C:\Temp. Any ".."
                // segments have already been collapsed by GetFullPath, so the check applies to the
                // resolved location and not to the raw text.
                return fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch( Exception )
            {
                // GetFullPath throws on malformed paths, for example ones with invalid characters.
                // Such a path is treated as outside the folder and is not passed on.
                return false;
            }
        }

        /// <summary>
        /// Expects data to carry path or moduleid, and optionally userid, userlogin and appversion.
        /// On success it returns result 1, error 0 and an empty errormsg. Any failure returns
        /// result 0 with a numeric error code and a message, and stops at the first failing step,
        /// so later steps never run.
        /// </summary>
        public static System.Collections.Hashtable UpdateModule(System.Collections.Hashtable data)
        {
            // The defaults describe success. Each failure branch below overwrites all three keys
            // before it returns R.
            Hashtable R = new Hashtable();
            R["result"] = 1;
            R["error"] = (uint)0;
            R["errormsg"] = "";
            // All the Monitor blocks share this variable. Each Exit passes the object stored by
            // the Enter in the same block, which keeps each Exit paired with the object its block
            // locked.
            object lockTarget = null;

            // Forward slashes become backslashes, so a relative path such as Modules/a.zip is
            // combined with the server folders as Modules\a.zip.
            string path = Utils.IsNullString(data["path"], "").Replace("/", "\\");
            string moduleid = Utils.IsNullString(data["moduleid"], "");
            
            // At least one of moduleid and path is required. Without either, nothing identifies
            // what to update, so the method returns error 1001.
            if( string.IsNullOrWhiteSpace(moduleid) && string.IsNullOrEmpty(path) )
            {
                R["result"] = 0;
                R["error"] = (uint)1001;
                R["errormsg"] = "invalid parameters";
                return R;
            }
    
            // An empty userid skips both privilege checks below, so a call without a user is not
            // checked against any role.
            Guid userId = Utils.IsNullGuid(data["userid"], Guid.Empty);
            string userLogin = Utils.IsNullString(data["userlogin"], "");
            
            // The version is fetched from the server only while the static cache is empty. Once it
            // holds a non-empty value, later calls reuse it.
            if( string.IsNullOrEmpty(m_LanvariaVersion) )
                m_LanvariaVersion = Utils.IsNullString(QueryToServer.GetVersion(), "");

            if( string.IsNullOrEmpty(m_LanvariaVersion) )
            {
                R["result"] = 0;
                R["error"] = (uint)1002;
                R["errormsg"] = "version error";
                return R;
            }
    
            string appVersion = Utils.IsNullString(data["appversion"], "");

            string strThisProcessFileVersion = FileOperator.GetFileVersion(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // appversion is only needed to ask the service for a suitable package. A call that
            // supplies a local archive path may omit it.
            if( string.IsNullOrWhiteSpace(appVersion) && string.IsNullOrEmpty(path) )
            {
                R["result"] = 0;
                R["error"] = (uint)1003;
                R["errormsg"] = "version error";
                return R;
            }
    
            // Like the version, the registration serial is cached in a static field after the
            // first non-empty answer, and it is sent with every service request below.
            if( string.IsNullOrEmpty(m_LanvariaRegSerial) )
                m_LanvariaRegSerial = Utils.IsNullString(QueryToServer.GetSerial(), "");

            if( string.IsNullOrEmpty(m_LanvariaRegSerial) )
            {
                R["result"] = 0;
                R["error"] = 1039;
                R["errormsg"] = "registration error";
                return R;
            }

            // The shop domain comes from the WebClientShopDomain setting, with a built-in default
            // when the setting is absent. It is cached statically like the version and serial.
            if( string.IsNullOrEmpty(m_ServiceDomain) )
                m_ServiceDomain = Utils.IsNullString(QueryToServer.GetConfigurationValue("WebClientShopDomain"), "https://store.modules.example");

            Hashtable htCheckPrivilege;

            // With a known user, the general updateModule privilege is required before anything is
            // locked or touched on disk.
            if( userId != Guid.Empty )
            {
                htCheckPrivilege = new Hashtable();
                htCheckPrivilege["userid"] = userId;
                htCheckPrivilege["userlogin"] = userLogin;
                htCheckPrivilege["privilege"] = "wo_general.updateModule";
                Hashtable htCheck = CheckRolePrivilege(htCheckPrivilege);
                // A false result means the check itself could not be performed (error 1106). This
                // is kept apart from a completed check that found the privilege missing (error
                // 1014).
                if( ! Utils.IsNullBool(htCheck["result"], false) )
                {
                    R["result"] = 0;
                    R["error"] = 1106;
                    R["errormsg"] = "check privilege error";
                    return R;
                }
                if( ! Utils.IsNullBool(htCheck["privilegeprovided"], false) )
                {
                    R["result"] = 0;
                    R["error"] = 1014;
                    R["errormsg"] = "updateModule privilege not provided";
                    return R;
                }
            }

            // These two flags record what the outer finally must undo. Each one is set only after
            // the matching resource is actually claimed, so an early return never releases a flag
            // or counter that another call holds.
            bool bModuleBusyFlag = false;
            bool bModuleUpdated = false;

            try
            {
                bool bLocked;
                // When moduleid is known up front, the busy flag is claimed at once. For an
                // archive-only call the id comes from the manifest, and the claim happens after
                // unpacking.
                if( !bModuleBusyFlag && !string.IsNullOrEmpty(moduleid) )
                {
                    bLocked = false;
                    try
                    {
                        // The Enter overload with a ref bool sets bLocked only when the lock is
                        // really acquired, and the finally releases it only in that case.
                        System.Threading.Monitor.Enter(lockTarget = m_ModuleBusyFlags.SyncRoot, ref bLocked); 
                        bool bModuleBusy = Utils.IsNullBool(m_ModuleBusyFlags[moduleid], false);
                        if( bModuleBusy )
                        {
                            R["result"] = 0;
                            R["error"] = 1037;
                            R["errormsg"] = "module is currently under operation";
                            // Returning here still runs the outer finally. bModuleBusyFlag is
                            // still false, so the flag owned by the call already working on this
                            // module is left untouched.
                            return R;
                        }
                        // The check and the set happen under the same SyncRoot lock, so two
                        // concurrent calls for the same moduleid cannot both see false and both
                        // proceed.
                        m_ModuleBusyFlags[moduleid] = true;
                        bModuleBusyFlag = true;
                    }
                    finally
                    {
                        if( bLocked )
                            System.Threading.Monitor.Exit(lockTarget);
                    }
                }

                bLocked = false;
                try
                {
	                System.Threading.Monitor.Enter(lockTarget = m_Lock, ref bLocked);
                    // A positive m_UpdateAppCounter refuses the module update with error 1038. The
                    // read and the increment below sit under the same m_Lock, so other holders of
                    // m_Lock cannot see the counter between these two steps.
                    if( m_UpdateAppCounter > 0 )
                    {
                        R["result"] = 0;
                        R["error"] = 1038;
                        R["errormsg"] = "application is currently under update operation";
                        return R;
                    }
                    // bModuleUpdated is set right after the increment. The outer finally therefore
                    // decrements once for exactly this increment, whichever later step fails.
                    System.Threading.Interlocked.Increment(ref m_UpdateModuleCounter);
                    bModuleUpdated = true;
                }
                finally 
                {
	                if( bLocked ) 
		                System.Threading.Monitor.Exit(lockTarget);
                }

                // The server reports its folders as a Hashtable. A null or empty answer is error
                // 1010.
                Hashtable htGetPath = QueryToServer.GetPath();
                if( htGetPath == null || htGetPath.Count == 0 )
                {
                    R["result"] = 0;
                    R["error"] = (uint)1010;
                    R["errormsg"] = "plugin query error";
                    return R;
                }

                string dirTemp = Utils.IsNullString(htGetPath["temp"], "");
                string dirHome = Utils.IsNullString(htGetPath["www"], "");
                string dirWork = Utils.IsNullString(htGetPath["work"], "");
                
                // The temp and www folders are required. The work folder may be blank, and then
                // only the temp folder can supply a local archive.
                if( string.IsNullOrWhiteSpace(dirTemp) || string.IsNullOrWhiteSpace(dirHome) )
                {
                    R["result"] = 0;
                    R["error"] = (uint)1010;
                    R["errormsg"] = "plugin query error";
                    return R;
                }

                string dbPrimaryDatabase = "";
                string dbPrimaryUserlogin = "";
                string dbPrimaryUserpass = "";
                string dbPrimaryLastUpdateFile = "";

                // Database names come from configuration, with the defaults shown. They are used
                // later to build the rights script and to replace the bracketed database names
                // inside module SQL files.
                string strDbNameMain = Utils.IsNullString(QueryToServer.GetConfigurationValue("DBName"), "lanvaria");
                string strDbNameSettings = Utils.IsNullString( QueryToServer.GetConfigurationValue("DBNameSettings"), "lanvaria_settings");
                string strDbNameControlCenter = Utils.IsNullString( QueryToServer.GetConfigurationValue("DBNameCC"), "lanvaria_cc_temp");

                System.Data.DataSet ds = null;
                string dirTempModule = System.IO.Path.Combine(dirTemp, string.Format("Modules\\{0}_{1}", string.IsNullOrWhiteSpace(moduleid) ? "unknown" : moduleid, Guid.NewGuid().ToString().Substring(0, 8)));
                string strFullNameModuleArchive = "";

                CModuleData module = null;

                try
                {
                    // From here the two routes differ only in how strFullNameModuleArchive gets
                    // filled. Both then continue at the unzip step.
                    if( !string.IsNullOrEmpty(path) )
                    {
                        string tempZipPath = System.IO.Path.Combine(dirTemp, path);
                        string workZipPath = System.IO.Path.Combine(dirWork, path);
                        
                        // Both folders are tried in turn. If the same relative path exists in
                        // both, the work folder copy wins because it is checked second. A path
                        // that resolves outside its folder is never used.
                        if( IsArchivePathUnderDirectory(tempZipPath, dirTemp) && System.IO.File.Exists(tempZipPath) )
                            strFullNameModuleArchive = System.IO.Path.GetFullPath(tempZipPath);
                        if( IsArchivePathUnderDirectory(workZipPath, dirWork) && System.IO.File.Exists(workZipPath) )
                            strFullNameModuleArchive = System.IO.Path.GetFullPath(workZipPath);

                        // Neither folder held the file, or the path resolved outside both, so the
                        // call returns error 1011.
                        if( string.IsNullOrEmpty(strFullNameModuleArchive) )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1011;
                            R["errormsg"] = "archive not found";
                            return R;
                        }

                        // Installing from a supplied file also needs installFromFile, on top of
                        // updateModule. The checks and error codes match the earlier check.
                        if( userId != Guid.Empty )
                        {
                            htCheckPrivilege = new Hashtable();
                            htCheckPrivilege["userid"] = userId;
                            htCheckPrivilege["userlogin"] = userLogin;
                            htCheckPrivilege["privilege"] = "wo_general.installFromFile";
                            Hashtable htCheck = CheckRolePrivilege(htCheckPrivilege);
                            if( ! Utils.IsNullBool(htCheck["result"], false) )
                            {
                                R["result"] = 0;
                                R["error"] = 1106;
                                R["errormsg"] = "check privilege error";
                                return R;
                            }
                            if( ! Utils.IsNullBool(htCheck["privilegeprovided"], false) )
                            {
                                R["result"] = 0;
                                R["error"] = 1014;
                                R["errormsg"] = "installFromFile privilege not provided";
                                return R;
                            }
                        }
                    }
                    else
                    {
                        // The download route requires the module to be installed already. module
                        // is filled here and its version is compared with the service's package
                        // version below.
                        EDbModuleExistsResult exists = internal_GetModuleDB(moduleid, out module);
                        if( exists == EDbModuleExistsResult.ErrorQuery )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1118;
                            R["errormsg"] = "db error";
                            return R;
                        }else if( exists == EDbModuleExistsResult.NotExists )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1004;
                            R["errormsg"] = "module is not installed";
                            return R;
                        }

                        // Example request:
                        // domain/api/v1/modules/crm?filter=suitablePackages&appVersion=2.1&lanvariaVersion=...&lanvariaSerial=....
                        // TrimEnd avoids a double slash when the configured domain ends with one.
                        // The version passes through Crypt.FromUrlEncodeUTF8, while the serial is
                        // appended as it is.
                        string dldUrl = m_ServiceDomain.TrimEnd('/') + "/" + string.Format("api/v1/modules/{0}?filter=suitablePackages&appVersion={1}", moduleid, appVersion);
                        dldUrl += string.Format("&lanvariaVersion={0}&lanvariaSerial={1}", Crypt.FromUrlEncodeUTF8(m_LanvariaVersion), m_LanvariaRegSerial);
                        WaitObject waitObject = null;
                        // The metadata request waits up to 20000 ms and reads the body as UTF-8
                        // text, since the body is parsed as JSON below.
                        EWebResult webResult = internal_MakeWebRequest(dldUrl, 20000, System.Text.Encoding.UTF8, out waitObject);
                        // Each failure kind maps to its own code. A wait timeout gives 1022, an
                        // undefined request failure 1023, an HTTP timeout 1024, and an HTTP error
                        // status 1023 with the response code in the message. A missing waitObject
                        // is only tested after these, so every other result also needs a non-null
                        // waitObject to continue.
                        if( webResult == EWebResult.TimeoutEvent )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1022;
                            R["errormsg"] = "http timeout wait response";
                            return R;
                        }else if( webResult == EWebResult.HttpUndefined )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1023;
                            R["errormsg"] = "http request error detecting module";
                            return R;
                        }else if( webResult == EWebResult.HttpTimeout )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1024;
                            R["errormsg"] = "http timeout detecting module";
                            return R;
                        }else if( webResult == EWebResult.HttpError )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1023;
                            R["errormsg"] = string.Format("http response error detecting module: {0}", waitObject.ResponseErrorCode);
                            return R;
                        }else if( waitObject == null )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1022;
                            R["errormsg"] = "web request function error";
                            return R;
                        }

                        // An empty body means the service offered no package that fits this
                        // application version, which is error 1025.
                        if( string.IsNullOrWhiteSpace(waitObject.ResponseContent) )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1025;
                            R["errormsg"] = "appropriate module not found";
                            return R;
                        }

                        Hashtable packageInfo = null;
                        try
                        {
                            // The body must parse to a JSON object. A parser exception gives 1026.
                            // Valid JSON that is not an object, such as an array, makes the
                            // as-cast yield null, which gives 1027 below.
                            object obj = ParserJSON.Parse(waitObject.ResponseContent);
                            packageInfo = obj as Hashtable;
                        }catch( Exception )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1026;
                            R["errormsg"] = "invalid response content";
                            return R;
                        }

                        if( packageInfo == null )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1027;
                            R["errormsg"] = "invalid response content";
                            return R;
                        }

                        // link and version are mandatory. md5 is optional, and when it is empty
                        // the hash check after download is skipped.
                        string packageLink = Utils.IsNullString(packageInfo["link"], "");
                        string packageVersion = Utils.IsNullString(packageInfo["version"], "");
                        string packageHash = Utils.IsNullString(packageInfo["md5"], "");

                        if( string.IsNullOrWhiteSpace(packageLink) || string.IsNullOrWhiteSpace(packageVersion) )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1028;
                            R["errormsg"] = "invalid module metadata";
                            return R;
                        }

                        // The query string is cut off and the last path segment is kept. For
                        // example, /files/crm/crm-1.4.0.zip?t=9 gives crm-1.4.0.zip, which names
                        // the archive in the scratch folder.
                        string filename = packageLink.Split('?')[0].Split('/')[packageLink.Split('?')[0].Split('/').Length - 1];

                        // A plain string match catches identical versions before any parsing is
                        // done.
                        if( module.version == packageVersion )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1008;
                            R["errormsg"] = "version already installed";
                            return R;
                        }
                        else
                        {
                            try
                            {
                                // CompareTo picks the case. 0 means both parse to the same version
                                // even if the text differs, so the call stops with 1008. 1 means
                                // the installed version is newer, so it stops with 1009. -1 means
                                // the package is newer, so the update continues. Example:
                                // installed 1.3.0 against package 1.4.0 gives -1.
                                SemanticVersion curVer = new SemanticVersion(module.version);
                                SemanticVersion newVer = new SemanticVersion(packageVersion);
                                int vcr = curVer.CompareTo(newVer);
                                switch( vcr )
                                {
                                    case 0:
                                    {
                                        R["result"] = 0;
                                        R["error"] = (uint)1008;
                                        R["errormsg"] = "version already installed";
                                        return R;
                                    }
                                    case 1:
                                    {
                                        R["result"] = 0;
                                        R["error"] = (uint)1009;
                                        R["errormsg"] = "installed version is higher than official";
                                        return R;
                                    }
                                    case -1:
                                        break;
                                }
                            }catch
                            {
                                // Any exception from parsing either version string is reported as
                                // error 1036.
                                R["result"] = 0;
                                R["error"] = (uint)1036;
                                R["errormsg"] = "invalid version";
                                return R;
                            }
                        }

                        // The archive keeps the file name taken from the link, inside this call's
                        // own scratch folder, so the finally that deletes that folder also removes
                        // the download.
                        strFullNameModuleArchive = System.IO.Path.Combine(dirTempModule, filename);
                        
                        try
                        {
                            System.IO.Directory.CreateDirectory(dirTempModule);
                        }catch( Exception ex )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1012;
                            R["errormsg"] = string.Format("file access error: {0}", ex.Message);
                            return R;
                        }

                        // The link is resolved against the same domain. When it has no query part,
                        // x=1 is added so the parameters appended with & still form a valid query.
                        // For example, /files/crm.zip becomes
                        // domain/files/crm.zip?x=1&lanvariaVersion=...&lanvariaSerial=....
                        string dldUrlFile = m_ServiceDomain.TrimEnd('/') + "/" + packageLink.TrimStart('/');
                        if( dldUrlFile.IndexOf("?") < 0 )
                            dldUrlFile += "?x=1";
                        dldUrlFile += string.Format("&lanvariaVersion={0}&lanvariaSerial={1}", Crypt.FromUrlEncodeUTF8(m_LanvariaVersion), m_LanvariaRegSerial);
                        waitObject = null;
                        // The archive is fetched with m_BinaryEncoding instead of UTF-8. The same
                        // encoding turns the text back into bytes below, so the bytes written are
                        // the ones that encoding decoded.
                        webResult = internal_MakeWebRequest(dldUrlFile, 20000, m_BinaryEncoding, out waitObject);
                        if( webResult == EWebResult.TimeoutEvent )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1022;
                            R["errormsg"] = "http timeout wait response";
                            return R;
                        }else if( webResult == EWebResult.HttpUndefined )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1023;
                            R["errormsg"] = "http request error downloading module";
                            return R;
                        }else if( webResult == EWebResult.HttpTimeout )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1024;
                            R["errormsg"] = "http timeout downloading module";
                            return R;
                        }else if( webResult == EWebResult.HttpError )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1023;
                            R["errormsg"] = string.Format("http response error downloading module: {0}", waitObject.ResponseErrorCode);
                            return R;
                        }else if( waitObject == null )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1022;
                            R["errormsg"] = "web request function error";
                            return R;
                        }

                        if( string.IsNullOrWhiteSpace(waitObject.ResponseContent) )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1025;
                            R["errormsg"] = "download response error";
                            return R;
                        }

                        // These bytes are both hashed and written to disk, so the hash check
                        // covers exactly what gets unzipped.
                        byte[] content = m_BinaryEncoding.GetBytes(waitObject.ResponseContent);

                        if( !string.IsNullOrEmpty(packageHash) )
                        {
                            string contentHash = Crypt.GetMD5(content);
                            // Both hashes are upper-cased before comparing, so a lowercase hex md5
                            // from the service matches. A mismatch stops with 1033 before anything
                            // is written.
                            if( !packageHash.ToUpper().Equals(contentHash.ToUpper()) )
                            {
                                R["result"] = 0;
                                R["error"] = 1033;
                                R["errormsg"] = "invalid content hashcode";
                                return R;
                            }
                        }

                        try
                        {
                            FileOperator.WriteBinaryFile(strFullNameModuleArchive, content);
                        }catch( Exception ex )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1012;
                            R["errormsg"] = string.Format("file access error: {0}", ex.Message);
                            return R;
                        }
                    }

                    // Both routes meet here. The archive unpacks into a Files subfolder of the
                    // scratch folder, even when the archive itself came from the temp or work
                    // folder.
                    string arcFilesDir = System.IO.Path.Combine(dirTempModule, "Files");
                    try
                    {
                        // Any exception from ZipLib, for example a corrupt or non-zip file, is
                        // reported as invalid zip format (1013).
                        ZipLib.UnZip(strFullNameModuleArchive, arcFilesDir);
                    }catch
                    {
                        R["result"] = 0;
                        R["error"] = (uint)1013;
                        R["errormsg"] = "invalid zip format";
                        return R;
                    }

                    // manifest.json must sit at the root of the unpacked files. Without it the
                    // call stops with 1029.
                    string strFullNameManifest = System.IO.Path.Combine(arcFilesDir, "manifest.json");
                    if( ! System.IO.File.Exists(strFullNameManifest) )
                    {
                        R["result"] = 0;
                        R["error"] = 1029;
                        R["errormsg"] = "manifest not found";
                        return R;
                    }
                    
                    // The raw manifest text is kept because it is stored unchanged in the module
                    // record at the end.
                    string manifestText = FileOperator.ReadTextFileUTF8(strFullNameManifest);
                    Hashtable manifest = null;
                    try
                    {
                        object obj = ParserJSON.Parse(manifestText);
                        manifest = obj as Hashtable;
                    }catch
                    {
                        R["result"] = 0;
                        R["error"] = (uint)1031;
                        R["errormsg"] = "invalid manifest content";
                        return R;
                    }

                    if( manifest == null )
                    {
                        R["result"] = 0;
                        R["error"] = (uint)1031;
                        R["errormsg"] = "invalid manifest content";
                        return R;
                    }

                    int manifestVersion = Utils.IsNullInt(manifest["manifestVersion"], 0);

                    string manifestId = Utils.IsNullString(manifest["id"], "");
                    // For an archive-only call the module id comes from the manifest. When
                    // moduleid was supplied, the manifest id is not compared with it.
                    if( string.IsNullOrWhiteSpace(moduleid) )
                        moduleid = manifestId;

                    // The caption falls back in order: a plain caption string, then the localized
                    // name via GetLangValue, then the id with its first letter upper-cased. For
                    // example, an id of report with no caption or name gives Report.
                    string moduleCaption = Utils.IsNullStringStrict(manifest["caption"], "");
                    if( string.IsNullOrEmpty(moduleCaption) )
                        moduleCaption = GetLangValue(manifest["name"] as System.Collections.Hashtable);
                    if( string.IsNullOrEmpty(moduleCaption) )
                        moduleCaption = (manifestId.Length > 0 ? manifestId.Substring(0, 1).ToUpper() + manifestId.Remove(0, 1) : manifestId);
                    // languages may be a JSON array or a single string. A single non-blank string
                    // becomes a one-item list, and a missing value becomes an empty list. scripts
                    // and styles below follow the same rule.
                    ArrayList languages = manifest["languages"] as ArrayList;
                    if( languages == null )
                    {
                        languages = new ArrayList();
                        string language = Utils.IsNullString(manifest["languages"], "");
                        if( !string.IsNullOrWhiteSpace(language) )
                        {
                            languages.Add(language);
                        }
                    }

                    string moduleVersion = Utils.IsNullString(manifest["version"], "");
                    string moduleAppVersion = Utils.IsNullString(manifest["appVersion"], "");
                    string moduleLanvariaVersion = Utils.IsNullString(manifest["lanvariaVersion"], "");
                    ArrayList scripts = manifest["scripts"] as ArrayList;
                    if( scripts == null )
                    {
                        scripts = new ArrayList();
                        string scriptItem = Utils.IsNullString(manifest["scripts"], "");
                        if( !string.IsNullOrWhiteSpace(scriptItem) )
                        {
                            scripts.Add(scriptItem);
                        }
                    }
                    ArrayList styles = manifest["styles"] as ArrayList;
                    if( styles == null )
                    {
                        styles = new ArrayList();
                        string styleItem = Utils.IsNullString(manifest["styles"], "");
                        if( !string.IsNullOrWhiteSpace(styleItem) )
                        {
                            styles.Add(styleItem);
                        }
                    }
                    string manifestWwwDir = Utils.IsNullString(manifest["wwwDir"], "");
                    string manifestSqlDir = Utils.IsNullString(manifest["sqlDir"], "");
                    // A missing objectPrivileges, privileges or roles entry becomes an empty
                    // collection, so the loops below simply do nothing for it.
                    Hashtable objectPrivileges = manifest["objectPrivileges"] as Hashtable;
                    if( objectPrivileges == null )
                    {
                        objectPrivileges = new Hashtable();
                    }
                    ArrayList privileges = manifest["privileges"] as ArrayList;
                    if( privileges == null )
                    {
                        privileges = new ArrayList();
                    }
                    ArrayList roles = manifest["roles"] as ArrayList;
                    if( roles == null )
                    {
                        roles = new ArrayList();
                    }
                    
                    {
                        bool moduleLockTaken = false;
                        // This claims the busy flag for calls whose id was only learned from the
                        // manifest. The rules match the earlier claim, and the outer finally
                        // releases the flag the same way.
                        if( !bModuleBusyFlag && !string.IsNullOrEmpty(moduleid) )
                        {
                            moduleLockTaken = false;
                            try
                            {
                                System.Threading.Monitor.Enter(lockTarget = m_ModuleBusyFlags.SyncRoot, ref moduleLockTaken);
                                bool bModuleBusy = Utils.IsNullBool(m_ModuleBusyFlags[moduleid], false);
                                if( bModuleBusy )
                                {
                                    R["result"] = 0;
                                    R["error"] = 1037;
                                    R["errormsg"] = "module is currently under operation";
                                    return R;
                                }
                                m_ModuleBusyFlags[moduleid] = true;
                                bModuleBusyFlag = true;
                            }
                            finally
                            {
                                if( moduleLockTaken )
                                    System.Threading.Monitor.Exit(lockTarget);
                            }
                        }
                    }

                    {
                        // The module record is read again on both routes. This is the first read
                        // for an archive call, so installing a module that is not yet installed
                        // fails here with 1004.
                        EDbModuleExistsResult exists = internal_GetModuleDB(moduleid, out module);
                        if( exists == EDbModuleExistsResult.ErrorQuery )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1118;
                            R["errormsg"] = "db error";
                            return R;
                        }else if( exists == EDbModuleExistsResult.NotExists )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1004;
                            R["errormsg"] = "module is not installed";
                            return R;
                        }

                        // The version in the manifest is compared with the installed one using the
                        // same cases as for the package metadata. Here SemanticVersion parsing is
                        // not inside a try, so an unparsable version leaves the method as an
                        // exception after the finally blocks run.
                        if( module.version == moduleVersion )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1008;
                            R["errormsg"] = "version already installed";
                            return R;
                        }
                        else
                        {
                            SemanticVersion curVer = new SemanticVersion(module.version);
                            SemanticVersion newVer = new SemanticVersion(moduleVersion);
                            int vcr = curVer.CompareTo(newVer);
                            switch( vcr )
                            {
                                case 0:
                                {
                                    R["result"] = 0;
                                    R["error"] = (uint)1008;
                                    R["errormsg"] = "version already installed";
                                    return R;
                                }
                                case 1:
                                {
                                    R["result"] = 0;
                                    R["error"] = (uint)1009;
                                    R["errormsg"] = "installed version is higher than official";
                                    return R;
                                }
                                case -1:
                                    break;
                            }
                        }

                        // wwwDir is mandatory even though the copy below is skipped when that
                        // folder is missing from the archive.
                        if( string.IsNullOrWhiteSpace(manifestWwwDir) )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1031;
                            R["errormsg"] = "wwwdir not found";
                            return R;
                        }
                        string srcModuleSiteDir = System.IO.Path.Combine(arcFilesDir, manifestWwwDir);
                        // Web files go to www\Modules\<moduleid>. The target is created when
                        // absent, and DirectoryCopy then copies the archive's wwwDir contents into
                        // it.
                        string dstModuleSiteDir = System.IO.Path.Combine(dirHome, string.Format("Modules\\{0}", moduleid));
                        try
                        {
                            if( !System.IO.Directory.Exists(dstModuleSiteDir) )
                                System.IO.Directory.CreateDirectory(dstModuleSiteDir);
                            if( System.IO.Directory.Exists(srcModuleSiteDir) )
                                FileOperator.DirectoryCopy(srcModuleSiteDir, dstModuleSiteDir);
                        }catch( Exception ex )
                        {
                            R["result"] = 0;
                            R["error"] = (uint)1012;
                            R["errormsg"] = string.Format("file access error: {0}", ex.Message);
                            return R;
                        }

                        // The server language code is fetched once and cached in the shared static
                        // field.
                        if( string.IsNullOrWhiteSpace(m_ServerLangCode) )
                            m_ServerLangCode = QueryToServer.GetCurrentLang();

                        string strSQL = "";

                        // The stored database name, login, password and last applied script name
                        // are the starting point. They are replaced only when the module has no
                        // database yet.
                        dbPrimaryDatabase= module.dbname;
                        dbPrimaryUserlogin = module.dbuserlogin;
                        dbPrimaryUserpass = module.dbuserpass;
                        dbPrimaryLastUpdateFile = module.dblastupdatefile;

                        string archiveSqlFolder = System.IO.Path.Combine(arcFilesDir, manifestSqlDir);
                        // sqlDir is optional. When it is given, the folder must exist in the
                        // archive (error 1032). An empty sqlDir skips all database work and goes
                        // straight to saving the module record.
                        if( !string.IsNullOrWhiteSpace(manifestSqlDir) )
                        {
                            if( ! System.IO.Directory.Exists(archiveSqlFolder) )
                            {
                                R["result"] = 0;
                                R["error"] = (uint)1032;
                                R["errormsg"] = "sqldir not found";
                                return R;
                            }

                            // Only .sql files directly in that folder are collected, since the
                            // search pattern does not recurse into subfolders.
                            string[] sqlFiles = System.IO.Directory.GetFiles(archiveSqlFolder, "*.sql");

                            if( sqlFiles.Length > 0 )
                            {
                                // A module that never had a database gets new names from its
                                // lowercased id. For example, CRM gives WO_Module_crm and
                                // WO_ModuleUser_crm. The password is a generated strong password
                                // followed by -Aa1- and four GUID characters.
                                if( string.IsNullOrWhiteSpace(module.dbname) )
                                {
                                    dbPrimaryDatabase = string.Format("WO_Module_{0}", moduleid.ToLower());
                                    dbPrimaryUserlogin = string.Format("WO_ModuleUser_{0}", moduleid.ToLower());
                                    dbPrimaryUserpass = string.Concat(Utils.GenerageStrongPassword(), "-Aa1-", System.Guid.NewGuid().ToString().Substring(0, 4));
                                }

                                // The server's own connection string is rewritten so the scripts
                                // run as the module's login in the module's database, while every
                                // other setting such as the server name is kept.
                                string moduleConnectionString = QueryToServer.GetConfigurationValue("DBConnectionString");
                                bool bStaticDatabaseCreated = false;

                                System.Text.StringBuilder sbNewConnectionString = new System.Text.StringBuilder();
                                string[] connectionParts = moduleConnectionString.Split(';');
                                bool fDatabasePresent = false;
                                bool fUidPresent = false;
                                bool fPwdPresent = false;
                                {
                                    bool keyReplaced;
                                    for( int i = 0; i < connectionParts.Length; ++i )
                                    {
                                        // Only the key part before the first = is examined. Parts
                                        // whose key is not recognized are copied back unchanged,
                                        // including any = inside their values.
                                        string[] pair = connectionParts[i].Split('=');
                                        // Keys match after trimming and lower-casing. For example,
                                        // " Initial Catalog" and "DATABASE" both count as the
                                        // database key, and the original key spelling is kept in
                                        // the output.
                                        switch( pair[0].Trim().ToLower() )
                                        {
                                            case "database":
                                            case "initial catalog":
                                            {
                                                fDatabasePresent = true;
                                                sbNewConnectionString.Append(string.Format("{0}={1};", pair[0].Trim(), dbPrimaryDatabase));
                                                keyReplaced = true;
                                                break;
                                            }
                                            case "uid":
                                            case "userid":
                                            case "user id":
                                            {
                                                fUidPresent = true;
                                                sbNewConnectionString.Append(string.Format("{0}={1};", pair[0].Trim(), dbPrimaryUserlogin));
                                                keyReplaced = true;
                                                break;
                                            }
                                            case "pwd":
                                            case "password":
                                            case "pass":
                                            case "userpassword":
                                            case "userpwd":
                                            {
                                                fPwdPresent = true;
                                                sbNewConnectionString.Append(string.Format("{0}={1};", pair[0].Trim(), dbPrimaryUserpass));
                                                keyReplaced = true;
                                                break;
                                            }
                                            default:
                                            {
                                                keyReplaced = false;
                                                break;
                                            }
                                        }
                                        if (!keyReplaced) {
                                            sbNewConnectionString.Append(connectionParts[i]);
                                            sbNewConnectionString.Append(";");
                                        }
                                    }
                                }

                                // A key type missing from the server string is appended in its
                                // short form, so the result always names a database, a login and a
                                // password.
                                if( ! fDatabasePresent )
                                    sbNewConnectionString.Append(string.Format("database={0};", dbPrimaryDatabase));
                                if( ! fUidPresent )
                                    sbNewConnectionString.Append(string.Format("uid={0};", dbPrimaryUserlogin));
                                if( ! fPwdPresent )
                                    sbNewConnectionString.Append(string.Format("pwd={0};", dbPrimaryUserpass));

                                // For example, Server=s;Database=main;User Id=sa;Password=p
                                // becomes Server=s;Database=WO_Module_crm;User
                                // Id=WO_ModuleUser_crm;Password=<generated>. The final trailing
                                // semicolon is trimmed.
                                moduleConnectionString = sbNewConnectionString.ToString().TrimEnd(';');

                                // The database and login are created only on first use. A module
                                // with a stored dbname reuses it and only runs new scripts.
                                if( string.IsNullOrWhiteSpace(module.dbname) )
                                {
                                    try
                                    {
                                        // The module stays installed: with no module id only a leftover database and login are dropped, not its rights.
                                        if( ! internal_DropModuleDB("", dbPrimaryUserlogin, dbPrimaryUserpass, dbPrimaryDatabase, strDbNameMain, strDbNameControlCenter, strDbNameSettings) )
                                        {
                                            R["result"] = 0;
                                            R["error"] = (uint)1101;
                                            R["errormsg"] = "db remove error";
                                            return R;
                                        }

                                        // The script creates the database and login if absent and
                                        // maps the login as db_owner of the module database. In
                                        // each of the three configured databases it creates a
                                        // read-and-execute role when missing, grants it EXEC on
                                        // every procedure and function, and adds the login to it.
                                        // GetDbStr is applied to the values used inside quotes.
                                        strSQL = string.Format(
    @"
    ----- DB master
    USE [master]
    If not exists (SELECT 1 FROM sysdatabases WHERE [name] = '{2}')
        CREATE DATABASE {3}
    If not exists (SELECT * FROM syslogins  where [name] = '{0}') 
        EXEC sp_addlogin @loginame='{0}',@passwd='{1}',@defdb='{2}' 
    GO

    ----- User
    USE [{3}]
    If not exists (SELECT * FROM sysusers  where [name] = '{0}' AND issqluser = 1)
        EXEC sp_adduser @loginame='{0}', @name_in_db='{0}' , @grpname = 'db_owner'    
    GO

    ----- DB {4}
    USE {4}
    If not exists (SELECT * FROM sysusers  where [name] = 'db_select_and_executor' AND issqlrole = 1) begin
        EXEC sp_addrole 'db_select_and_executor'
        EXEC sp_addrolemember 'db_datareader' , 'db_select_and_executor' -- чтение данных
    
        DECLARE @sql1 VARCHAR(4000)
        SET @sql1 = ''
    
        DECLARE get_price CURSOR FOR
        SELECT [name] FROM sysobjects WHERE xtype IN ('P', 'FN')

        OPEN get_price

        FETCH NEXT FROM get_price INTO @sql1
    
        while @@FETCH_STATUS = 0 begin
            SET @sql1 =  'GRANT EXEC ON '  + @sql1 +  '  TO db_select_and_executor '
            EXEC @sql1
            FETCH NEXT FROM get_price INTO @sql1
        end
    
        CLOSE get_price
        DEALLOCATE get_price
    end

    If not exists (SELECT * FROM sysusers  where [name] = '{0}' AND issqluser = 1)
        EXEC sp_adduser @loginame='{0}', @name_in_db='{0}' , @grpname = 'db_select_and_executor'
    GO

    ----- DB {5}
    USE {5}
    If not exists (SELECT * FROM sysusers  where [name] = 'db_select_and_executor' AND issqlrole = 1) begin
        EXEC sp_addrole 'db_select_and_executor'
        EXEC sp_addrolemember 'db_datareader' , 'db_select_and_executor' -- чтение данных
    
        DECLARE @sql1 VARCHAR(4000)
        SET @sql1 = ''
    
        DECLARE get_price CURSOR FOR
        SELECT [name] FROM sysobjects WHERE xtype IN ('P', 'FN')

        OPEN get_price

        FETCH NEXT FROM get_price INTO @sql1
    
        while @@FETCH_STATUS = 0 begin
            SET @sql1 =  'GRANT EXEC ON '  + @sql1 +  '  TO db_select_and_executor '
            EXEC @sql1
            FETCH NEXT FROM get_price INTO @sql1
        end
    
        CLOSE get_price
        DEALLOCATE get_price
    end

    If not exists (SELECT * FROM sysusers  where [name] = '{0}' AND issqluser = 1) 
	    EXEC sp_adduser @loginame='{0}', @name_in_db='{0}' , @grpname = 'db_select_and_executor'
    GO

    ----- DB {6}
    USE {6}
    If not exists (SELECT * FROM sysusers  where [name] = 'db_select_and_executor' AND issqlrole = 1) begin
        EXEC sp_addrole 'db_select_and_executor'
        EXEC sp_addrolemember 'db_datareader' , 'db_select_and_executor' -- чтение данных
    
        DECLARE @sql1 VARCHAR(4000)
        SET @sql1 = ''
    
        DECLARE get_price CURSOR FOR
        SELECT [name] FROM sysobjects WHERE xtype IN ('P', 'FN')

        OPEN get_price

        FETCH NEXT FROM get_price INTO @sql1
    
        WHILE @@FETCH_STATUS = 0 begin        
            SET @sql1 =  'GRANT EXEC ON '  + @sql1 +  '  TO db_select_and_executor '
            EXEC @sql1
            FETCH NEXT FROM get_price INTO @sql1
        end
    
        CLOSE get_price
        DEALLOCATE get_price
    end

    If not exists (SELECT * FROM sysusers  where [name] = '{0}' AND issqluser = 1) 
	    EXEC sp_adduser @loginame='{0}', @name_in_db='{0}' , @grpname = 'db_select_and_executor'
    GO
    ",
                                                GetDbStr(dbPrimaryUserlogin), GetDbStr(dbPrimaryUserpass), GetDbStr(dbPrimaryDatabase), dbPrimaryDatabase, strDbNameMain, strDbNameControlCenter, strDbNameSettings
                                            );

                                            // The whole script goes through the server's own
                                            // connection in a single call. If that call fails, the
                                            // call returns error 1102, and the finally below drops
                                            // whatever was created.
                                            if( ! QueryToServer.ExecDbProcSelf(strSQL, out ds) )
                                            {
                                                R["result"] = 0;
                                                R["error"] = (uint)1102;
                                                R["errormsg"] = "db create error";
                                                return R;
                                            }
                                            Hashtable htModuleDB = new Hashtable();
                                            htModuleDB["@modulecode"] = moduleid;
                                            htModuleDB["@dbname"] = dbPrimaryDatabase;
                                            htModuleDB["@dbuserlogin"] = dbPrimaryUserlogin;
                                            // The password is stored through EncryptPass, next to
                                            // the new database name and login, so later runs read
                                            // them back from the module record.
                                            htModuleDB["@dbuserpass"] = EncryptPass(dbPrimaryUserpass);
                                            if( ! QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_InstalledModules_Update @modulecode = @modulecode, @dbname = @dbname, @dbuserlogin = @dbuserlogin, @dbuserpass = @dbuserpass\r\n", htModuleDB, out ds) )
                                            {
                                                R["result"] = 0;
                                                R["error"] = (uint)1107;
                                                R["errormsg"] = "db save module error";
                                                return R;
                                            }
                                            // The flag is set only after both the creation and the
                                            // save succeeded. Any earlier return or exception
                                            // leaves it false, and the finally drops the
                                            // half-created database and login.
                                            bStaticDatabaseCreated = true;
                                    }
                                    finally
                                    {
                                        if( ! bStaticDatabaseCreated )
                                        {
                                            internal_DropModuleDB("", dbPrimaryUserlogin, dbPrimaryUserpass, dbPrimaryDatabase, strDbNameMain, strDbNameControlCenter, strDbNameSettings);
                                        }
                                    }
                                }

                                // Script files run in sorted order, so a numbering scheme such as
                                // 001.sql, 002.sql decides their sequence.
                                ArrayList arrSortedFiles = new ArrayList();
                                arrSortedFiles.AddRange(sqlFiles);
                                arrSortedFiles.Sort();
                                for( int i = 0; i < arrSortedFiles.Count; ++i )
                                {
                                    string filePath = (string)arrSortedFiles[i];
                                    string fileName = System.IO.Path.GetFileName(filePath);
                                    // Only files whose names sort after the last applied file run.
                                    // For example, with 002.sql stored, the files 001.sql, 002.sql
                                    // and 003.sql run only 003.sql, and a new database with an
                                    // empty stored name runs them all.
                                    if( dbPrimaryLastUpdateFile.CompareTo(fileName) < 0 )
                                    {
                                        // The name is advanced before the file executes, so an
                                        // error message names the failing file. It reaches the
                                        // database only through the module save further down, so a
                                        // failure leaves the stored value unchanged.
                                        dbPrimaryLastUpdateFile = fileName;
                                        strSQL = FileOperator.ReadTextFileUTF8(filePath);
                                        System.Text.RegularExpressions.Regex emptyLineRegex = new System.Text.RegularExpressions.Regex(@"^\s*$");
                                        string currentCommand = "";
                                        int iStart = 0;
                                        int iGO = 0;
                                        // The file is cut into batches at lines that hold only GO,
                                        // and each batch runs separately. Once ten characters or
                                        // fewer remain, the loop stops and that remainder is not
                                        // executed.
                                        while( strSQL.Length > 10  )
                                        {
                                            // The search starts at iStart, which moves past GO
                                            // matches rejected below. For example, a line reading
                                            // GOTO x matches GO, fails the after-text test, and
                                            // the search resumes one character later.
                                            iGO = strSQL.IndexOf("GO", iStart);
                                            if( iGO >= 0 ) 
                                            {
                                                // ibeforeGO ends as the last newline before the
                                                // match, and iAfterGO as the first newline after it.
                                                // Together they bound the line that contains GO.
                                                int iAfterGO = strSQL.IndexOf("\n", iGO + 2);
                                                int ibeforeGO = -1;
                                                int position = 0;
                                                while( position >= 0 && position < iGO ) 
                                                {
                                                    position = strSQL.IndexOf("\n", position + 1);
                                                    if( position < iGO && position >= 0 ) 
                                                        ibeforeGO = position;
                                                }
                                                // A match with no earlier newline is on the first
                                                // line and is never taken as a separator.
                                                if( ibeforeGO < 0 ) 
                                                {
                                                    iStart = iGO + 1;
                                                    continue;
                                                }
                                                string textBefore = strSQL.Substring(ibeforeGO + 1, iGO - ibeforeGO - 1);
                                                // The text from the line start to GO must be blank,
                                                // so a match inside text, such as CATEGORY, is
                                                // skipped.
                                                if( ! emptyLineRegex.IsMatch(textBefore) )
                                                {
                                                    iStart = iGO + 1;
                                                    continue;
                                                } 
                                                if( iAfterGO < 0 )
                                                    iAfterGO = strSQL.Length;
                                                string textAfter = strSQL.Substring(iGO + 2, iAfterGO - iGO - 2);
                                                // The rest of the line after GO must also be blank,
                                                // so GO must stand alone on its line, allowing only
                                                // surrounding whitespace.
                                                if( ! emptyLineRegex.IsMatch(textAfter) ) 
                                                {
                                                    iStart = iGO + 1;
                                                    continue;
                                                }
                                                // Example: for "CREATE TABLE t(a int)\nGO\nSELECT
                                                // 12345\n", the command is the text up to GO, and
                                                // strSQL becomes "\nSELECT 12345\n". That has no GO
                                                // left, so the next pass runs it as the final batch.
                                                currentCommand = strSQL.Substring(0, iGO);
                                                strSQL = strSQL.Remove(0, iGO + 2);
                                            }
                                            else 
                                            {
                                                // Without another separator, all the remaining text
                                                // is the last batch.
                                                currentCommand = strSQL;
                                                strSQL = "";
                                            }
                                        
                                            // Bracketed default database names in the script are
                                            // replaced with the configured names. For example,
                                            // [lanvaria] becomes [<DBName value>], so scripts work
                                            // when the server uses different database names.
                                            if( currentCommand.IndexOf("[") >= 0 ) 
                                            {
                                                if( currentCommand.IndexOf("[lanvaria]") >= 0 )
                                                    currentCommand = currentCommand.Replace("[lanvaria]", string.Format("[{0}]", strDbNameMain));
                                                if( currentCommand.IndexOf("[lanvaria_cc_temp]") >= 0 )
                                                    currentCommand = currentCommand.Replace("[lanvaria_cc_temp]", string.Format("[{0}]", strDbNameControlCenter));
                                                if( currentCommand.IndexOf("[oktellsettings]") >= 0 )
                                                    currentCommand = currentCommand.Replace("[oktellsettings]", string.Format("[{0}]", strDbNameSettings));
                                            }
    
                                            // The $_-prefixed placeholders are mapped the same
                                            // way. Each is replaced only when present in this
                                            // batch.
                                            if( currentCommand.IndexOf("[$_") >= 0 ) 
                                            {
                                                if( currentCommand.IndexOf("[$_lanvaria]") >= 0 )
                                                    currentCommand = currentCommand.Replace("[$_lanvaria]", string.Format("[{0}]", strDbNameMain));
                                                if( currentCommand.IndexOf("[$_oktellcc]") >= 0 )
                                                    currentCommand = currentCommand.Replace("[$_oktellcc]", string.Format("[{0}]", strDbNameControlCenter));
                                                if( currentCommand.IndexOf("[$_oktellsettings]") >= 0 )
                                                    currentCommand = currentCommand.Replace("[$_oktellsettings]", string.Format("[{0}]", strDbNameSettings));
                                            }

                                            // Batches run over the rewritten module connection
                                            // string, that is, as the module login in the module
                                            // database, not through the server's own connection.
                                            if( ! QueryToServer.ExecDbProcOther(moduleConnectionString, currentCommand, out ds) )
                                            {
                                                R["result"] = 0;
                                                R["error"] = (uint)1103;
                                                R["errormsg"] = string.Format("db update error: '{0}'", dbPrimaryLastUpdateFile);
                                                return R;
                                            }

                                            // After a batch succeeds, strSQL has been shortened,
                                            // so the GO search starts again from its beginning.
                                            iStart = 0;
                                        }

                                    }
                                }
                            }
                            }

                            // The module record is rewritten with the caption, version, app
                            // version, calling user, last applied script and the full manifest
                            // text. GetDbStr is applied to each quoted value, and the description
                            // is always empty.
                            strSQL = string.Format(
    @"
exec dbo.WO_InstalledModules_Update 
    @modulecode='{0}', 
    @name='{1}', 
    @descr = '{2}',
    @ver = '{3}',
    @appver = '{4}',
    @creatorid = '{5}',
    @dblastupdatefile = '{6}',
    @manifest = '{7}'
",
                                GetDbStr(moduleid),
                                GetDbStr(moduleCaption),
                                GetDbStr(""),
                                GetDbStr(moduleVersion),
                                GetDbStr(moduleAppVersion),
                                userId,
                                GetDbStr(dbPrimaryLastUpdateFile),
                                GetDbStr(manifestText)
                            );
                            if( ! QueryToServer.ExecDbProcSelf(strSQL, out ds) )
                            {
                                R["result"] = 0;
                                R["error"] = (uint)1107;
                                R["errormsg"] = "db save module error";
                                return R;
                            }

                            System.Text.StringBuilder sb = new System.Text.StringBuilder();
                            // Each manifest object type is registered and its privileges are
                            // rebuilt. A failure on any type stops the call, and types already
                            // handled stay saved.
                            System.Collections.IDictionaryEnumerator objectEnumerator = objectPrivileges.GetEnumerator();
                            while( objectEnumerator.MoveNext() )
                            {
                                string objectCode = (string)objectEnumerator.Key;
                                // Example: module crm with object code task gives the full code
                                // wo.crm.task.
                                string objectCodeFull = string.Format("wo.{0}.{1}", moduleid, objectCode);
                                Hashtable objectInfo = objectEnumerator.Value as Hashtable;
                                bool inProject = Utils.IsNullBool(objectInfo["inProject"], false);
                                // Missing privileges or defaultPrivileges lists become empty
                                // lists, so that type then saves no privileges.
                                IList objectPrivilegeList = objectInfo["privileges"] as IList ?? new ArrayList();
                                IList defaultPrivilegeList = objectInfo["defaultPrivileges"] as IList ?? new ArrayList();
            
                                // AddUpdate returns the object type's integer id in an id column,
                                // and optionally a second column that tells whether privileges
                                // already exist for it.
                                strSQL = string.Format(
    @"
exec WO_InstalledModules_ObjectTypes_AddUpdate 
    @modulecode = '{0}', 
    @objectcode = '{1}',
    @objectcodefull = '{2}',
    @useproject = {3}
",  
                                    GetDbStr(moduleid),
                                    GetDbStr(objectCode),
                                    GetDbStr(objectCodeFull),
                                    inProject);

                                ds = null;
                                QueryToServer.ExecDbProcSelf(strSQL, out ds);

                                // Anything other than a first column named id holding an int in
                                // the first row counts as failure (1108), because every later call
                                // needs that id.
                                if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "id" || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0].IsNull(0) || ! ( ds.Tables[0].Rows[0].ItemArray[0] is int ) ) 
                                {
                                    R["result"] = 0;
                                    R["error"] = 1108;
                                    R["errormsg"] = "db save policyobjecttype error";
                                    return R;
                                }
                                
                                int objtypeid = (int)ds.Tables[0].Rows[0].ItemArray[0];
                                bool PrivilegesExists = false;
                                if( ds.Tables[0].Columns.Count > 1 )
                                    PrivilegesExists = Utils.IsNullBool(ds.Tables[0].Rows[0].ItemArray[1], false);

                                Hashtable mapByCode = new Hashtable();
                                Hashtable mapById = new Hashtable();
                                Hashtable dbPrivilegesMap = new Hashtable();
                                Hashtable bindListMaps = new Hashtable();

                                // Existing privileges are loaded only when the database reports
                                // some. Their ids are reused below, so a privilege keeps its id
                                // across updates.
                                if( PrivilegesExists )
                                {
                                    strSQL = string.Format(
    @"
exec dbo.A_Policy_ObjectPrivileges_GetAll
    @objecttype = {0}    
",
                                        objtypeid);

                                    ds = null;
                                    QueryToServer.ExecDbProcSelf(strSQL, out ds);

                                    if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "id"  ) 
                                    {
                                        R["result"] = 0;
                                        R["error"] = 1110;
                                        R["errormsg"] = string.Format("db error: privileges not found for objecttype {0}", objtypeid);
                                        return R;
                                    }

                                    // Columns are matched by caption, not position. DBNull becomes
                                    // null so the IsNull helpers apply their defaults, and each
                                    // row is indexed by its code.
                                    List<CPolicyPrivilege> dbPrivilegeList = new List<CPolicyPrivilege>();
                                    for(int i = 0; i < ds.Tables[0].Rows.Count; ++i )
                                    {
                                        CPolicyPrivilege dbPrivilege = new CPolicyPrivilege();
                                        dbPrivilegeList.Add(dbPrivilege);
                                        for(int ii = 0; ii < ds.Tables[0].Columns.Count; ++ii )
                                        {
                                            object val = ds.Tables[0].Rows[i][ii];
                                            if( val is System.DBNull )
                                            {
                                                val = null;
                                            }
                                            switch( ds.Tables[0].Columns[ii].Caption.ToLower() )
                                            {
                                                case "id":
                                                {
                                                    dbPrivilege.id = Utils.IsNullGuid(val, Guid.Empty);
                                                } break;
                                                case "knot":
                                                {
                                                    dbPrivilege.knot = Utils.IsNullString(val, "");
                                                } break;
                                                case "name":
                                                {
                                                    dbPrivilege.name = Utils.IsNullString(val, "");
                                                } break;
                                                case "code":
                                                {
                                                    dbPrivilege.code = Utils.IsNullString(val, "");
                                                } break;
                                                case "levelnesting":
                                                {
                                                    dbPrivilege.levelNesting = Utils.IsNullInt(val, 0);
                                                } break;
                                                case "ispolicymodify":
                                                {
                                                    dbPrivilege.isPolicyModify = Utils.IsNullBool(val, false);
                                                } break;
                                            }
                                        }
                                        dbPrivilegesMap[dbPrivilege.code] = dbPrivilege;
                                    }
                                }
                                
                                // One batch clears the type's privileges and saves the manifest's
                                // list again. The manifest therefore decides exactly which
                                // privileges remain after the update.
                                sb = new System.Text.StringBuilder();
                                sb.Append(string.Format(
    @"
exec dbo.A_Policy_ObjectPrivileges_Clear
    @objecttype = {0}
",
                                    objtypeid
                                ));

                                for( int i = 0; i < objectPrivilegeList.Count; ++i )
                                {
                                    Hashtable privilegeInfo = objectPrivilegeList[i] as Hashtable;
                                    CPolicyPrivilege privilege = new CPolicyPrivilege();
                                    
                                    string privilegeCode = Utils.IsNullString(privilegeInfo["code"], "");
                                    // Example: module crm with privilege code edit gives
                                    // wo.crm.o.edit. This full code is also the key for finding an
                                    // existing id.
                                    privilege.code = string.Format("wo.{0}.o.{1}", moduleid, privilegeCode);
                                    
                                    // A privilege found among the existing ones keeps its id, and
                                    // a new one gets a fresh GUID.
                                    CPolicyPrivilege dbPrivilege = dbPrivilegesMap[privilege.code] as CPolicyPrivilege;
                                    if( dbPrivilege != null ) 
                                        privilege.id = dbPrivilege.id;
                                    else
                                        privilege.id = Guid.NewGuid();

                                    privilege.levelNesting = Utils.IsNullInt(privilegeInfo["level"], 0);
                                    privilege.isPolicyModify = Utils.IsNullBool(privilegeInfo["isGeneralModify"], false);
                                    // Knots number privileges in manifest order under the type id.
                                    // For example, type 42's third privilege gets the knot 42.3.
                                    privilege.knot = string.Format("{0}.{1}", objtypeid, i + 1);
                                    privilege.name = Utils.IsNullStringStrict(privilegeInfo["name"], "");
                                    if( string.IsNullOrEmpty(privilege.name) )
                                    {
                                        privilege.name = GetLangValue(privilegeInfo["name"] as System.Collections.Hashtable);
                                    }

                                    mapById[privilege.id] = privilege;
                                    mapByCode[privilege.code] = privilege;

                                    sb.Append(string.Format(
    @"
exec dbo.WO_Policy_ObjectPrivileges_Save
    @idPrivilege = '{0}',
    @objType = {1},
    @knot = '{2}',
    @name = '{3}',
    @basiccode = '{4}',
    @fullcode = '{5}',
    @levelNesting = {6},
    @isBasicType = {7},
    @isPolicyModify = {8},
    @modulecode = '{9}'
",
                                        privilege.id,
                                        objtypeid,
                                        GetDbStr(privilege.knot),
                                        GetDbStr(privilege.name),
                                        GetDbStr(privilegeCode),
                                        GetDbStr(privilege.code),
                                        privilege.levelNesting,
                                        0,
                                        privilege.isPolicyModify,
                                        GetDbStr(moduleid)
                                    ));
                                }

                                // The batch ends with a select of 1 as result. A missing, null or
                                // false first cell, instead of the call's return value, marks the
                                // batch as failed.
                                sb.Append(
@"
Select cast(1 as bit) as result "
                                );
            
                                ds = null;
                                QueryToServer.ExecDbProcSelf(sb.ToString(), out ds);

                                if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "result" || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0].IsNull(0) || ! Utils.IsNullBool(ds.Tables[0].Rows[0].ItemArray[0], false) )
                                {
                                    R["result"] = 0;
                                    R["error"] = 1109;
                                    R["errormsg"] = "db save objtype privileges error";
                                    return R;
                                }

                                sb = new System.Text.StringBuilder();
                                // Default grants are rebuilt in one batch. Entries without a
                                // subject are skipped, and an empty privilegeCode is sent as NULL.
                                for( int i = 0; i < defaultPrivilegeList.Count; ++i )
                                {
                                    Hashtable defaultPrivilegeInfo = defaultPrivilegeList[i] as Hashtable;
                                    string defaultPrivilegeCode = Utils.IsNullString(defaultPrivilegeInfo["privilegeCode"], "");
                                    string defaultPrivilegeFullCode = "";
                                    if( !string.IsNullOrEmpty(defaultPrivilegeCode) )
                                    {
                                        defaultPrivilegeFullCode = string.Format("wo.{0}.o.{1}", moduleid, defaultPrivilegeCode);
                                    }
                                    Hashtable subject = defaultPrivilegeInfo["subject"] as Hashtable;

                                    if( subject != null )
                                    {
                                        int subjtype = Utils.IsNullInt(subject["type"], -1);
                                        Guid subjid = Utils.IsNullGuid(subject["id"], Guid.Empty);
                                        Guid subjeid = Utils.IsNullGuid(subject["eid"], Guid.Empty);
            
                                        // An empty subject id or eid is written as SQL NULL
                                        // instead of an empty GUID string. A missing subject type
                                        // is sent as -1.
                                        sb.Append(string.Format(
    @"
exec dbo.WO_Policy_ObjectPrivileges_DefaultSave
	@modulecode = '{0}',
	@objtype = {1},
    @privilegecode = {2},
	@subjtype = {3},
	@subjid = {4},
	@subjeid = {5}	
",
                                            GetDbStr(moduleid),
                                            objtypeid,
                                            string.IsNullOrEmpty(defaultPrivilegeFullCode) ? "NULL" : string.Format("'{0}'", GetDbStr(defaultPrivilegeFullCode)),
                                            subjtype,
                                            subjid == Guid.Empty ? "NULL" : string.Format("'{0}'", subjid),
                                            subjeid == Guid.Empty ? "NULL" : string.Format("'{0}'", subjeid)
                                        ));
                                    }
                                }

                                sb.Append("Select cast(1 as bit) as result");
                                ds = null;
                                QueryToServer.ExecDbProcSelf(sb.ToString(), out ds);

                                if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "result" || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0].IsNull(0) || ! Utils.IsNullBool(ds.Tables[0].Rows[0].ItemArray[0], false) )
                                {
                                    R["result"] = 0;
                                    R["error"] = 1111;
                                    R["errormsg"] = "db save objtype default privileges error";
                                    return R;
                                }
                            }

                            string code = string.Format("wo.{0}.r", moduleid);
                    // The module's node in the role rights tree is fetched. Every right built
                    // below is numbered beneath this knot.
                    strSQL = string.Format(
    @"
exec dbo.WO_UserRoles_GetModuleKnotLevel
    @modulecode='{0}'
"
                        , GetDbStr(moduleid)
                    );

                            ds = null;
                            QueryToServer.ExecDbProcSelf(strSQL, out ds);
                            // A missing knot stops the call with 1113, because the rights below
                            // could not be placed in the tree without it.
                            if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "knot" || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0].IsNull(0))
                            {
                                R["result"] = 0;
                                R["error"] = 1113;
                                R["errormsg"] = "db get module role privilege knot error";
                                return R;
                            }

                            string moduleKnot = Utils.IsNullString(ds.Tables[0].Rows[0][0], "");
                    code = string.Format("wo.{0}", moduleid);
                    // Existing sub-rights are loaded as id and code pairs, so rights that are
                    // saved again keep their ids.
                    strSQL = string.Format(
    @"
exec WO_UserRoles_GetModuleSubRights
    @modulecode='{0}'
"
                        , GetDbStr(moduleid)
                    );

                            ds = null;
                            QueryToServer.ExecDbProcSelf(strSQL, out ds);
                            if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns.Count < 3 || ds.Tables[0].Columns[0].Caption.ToLower() != "id" || ds.Tables[0].Columns[2].Caption.ToLower() != "code")
                            {
                                R["result"] = 0;
                                R["error"] = 1115;
                                R["errormsg"] = "db get module role privilege knot error";
                                return R;
                            }

                            // Maps each full right code to its id. A right that is new in the
                            // manifest finds no entry and gets Guid.Empty.
                            Hashtable rightIdsByCode = new Hashtable();
                            for(int i = 0; i < ds.Tables[0].Rows.Count; ++i)
                            {
                                Guid rowid = Guid.Empty;
                                string rowcode = "";

                                for(int ii = 0; ii < ds.Tables[0].Columns.Count; ++ii )
                                {
                                    object val = ds.Tables[0].Rows[i][ii];
                                    if( val is System.DBNull )
                                    {
                                        val = null;
                                    }
                                    switch( ds.Tables[0].Columns[ii].Caption.ToLower() )
                                    {
                                        case "id":
                                        {
                                            rowid = Utils.IsNullGuid(val, Guid.Empty);
                                        } break;
                                        case "code":
                                        {
                                            rowcode = Utils.IsNullString(val, "");
                                        } break;
                                    }
                                }
                                rightIdsByCode[rowcode] = rowid;
                            }

                    // The module's sub-rights are cleared before they are re-added. The result
                    // column must be present, but its value is not checked.
                    strSQL = string.Format(
    @"
exec WO_UserRoles_ClearModuleSubRights
    @modulecode='{0}'
", GetDbStr(moduleid));
                            ds = null;
                            QueryToServer.ExecDbProcSelf(strSQL, out ds);

                            if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "result" )
                            {
                                R["result"] = 0;
                                R["error"] = 1116;
                                R["errormsg"] = "db get module role privilege knot error";
                                return R;
                            }

                            sb = new System.Text.StringBuilder();
                            Hashtable knotsByCode = new Hashtable();
                            // The empty code stands for the module root, so top-level rights hang
                            // directly under moduleKnot, and each knot starts with a child count
                            // of 0.
                            knotsByCode[""] = moduleKnot;
                            Hashtable childCounters = new Hashtable();
                            childCounters[moduleKnot] = 0;

                            for( int i = 0; i < privileges.Count; ++i )
                            {
                                Hashtable rightInfo = privileges[i] as Hashtable;
                                string rightCode = Utils.IsNullString(rightInfo["code"], "");
                                string rightFullCode = string.Format("wo.{0}.r.{1}", moduleid, rightCode);
                                Guid rightId = Utils.IsNullGuid(rightIdsByCode[rightFullCode], Guid.Empty);
                                string rightName = Utils.IsNullStringStrict(rightInfo["name"], "");
                                if( string.IsNullOrEmpty(rightName) )
                                {
                                    rightName = GetLangValue(rightInfo["name"] as System.Collections.Hashtable);
                                }

                                string[] codeParts = rightCode.Split('.');
                                System.Text.StringBuilder sbParentCode = new System.Text.StringBuilder();
                                for( int ii = 0; ii < codeParts.Length - 1; ++ii )
                                {
                                    if( ii > 0 )
                                        sbParentCode.Append('.');
                                    sbParentCode.Append(codeParts[ii]);
                                }
                                string parentKnot = knotsByCode[sbParentCode.ToString()] as string;
                                int childIndex = Utils.IsNullInt( childCounters[parentKnot], 0 ) + 1;
                                childCounters[parentKnot] = childIndex;
                                string rightKnot = string.Format("{0}.{1}", parentKnot, childIndex);

                                knotsByCode[rightCode] = rightKnot;
                                childCounters[rightKnot] = 0;
                                // Each right is saved with its computed knot, short and full code
                                // (wo.<id>.r.<code>) and the reused or empty id.
                                sb.Append(string.Format(
    @"
exec dbo.WO_UserRoles_AddRight
        @idright = '{0}',
        @knot = '{1}',
        @name = '{2}',
        @basiccode = '{3}',
        @fullcode = '{4}',
        @modulecode = '{5}'
",
                                    rightId,
                                    GetDbStr(rightKnot),
                                    GetDbStr(rightName),
                                    GetDbStr(rightCode),
                                    GetDbStr(rightFullCode),
                                    GetDbStr(moduleid)
                                ));
                            }

                            // Success of the rights batch is judged the same way as the privilege
                            // batches, by a true first cell in the result column.
                            sb.Append("Select cast(1 as bit) as result");
                            ds = null;
                            QueryToServer.ExecDbProcSelf(sb.ToString(), out ds);
                            if( ds == null || ds.Tables.Count == 0 || ds.Tables[0].Columns[0].Caption.ToLower() != "result" || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Rows[0].IsNull(0) || ! Utils.IsNullBool(ds.Tables[0].Rows[0].ItemArray[0], false) )
                            {
                                R["result"] = 0;
                                R["error"] = 1114;
                                R["errormsg"] = "db save role privileges error";
                                return R;
                            }
                    // Enables the module's rights for the calling user. The result of this call is
                    // not checked.
                    strSQL = string.Format(
    @"
exec WO_UserRoles_EnableModuleRights
    @modulecode='{0}',
    @moduleknot='{1}',
    @userid='{2}'
"
                        , GetDbStr(moduleid), GetDbStr(moduleKnot), userId
                    );

                            ds = null;
                            QueryToServer.ExecDbProcSelf(strSQL, out ds);

                            
                            // This call comes last, after every database write succeeded.
                            QueryToServer.ReloadPBXSS();
                    }

                }
                finally
                {
                    // The scratch folder is deleted on every exit after the server folders were
                    // read, including early returns, so downloads and unpacked files never remain.
                    FileOperator.DirectoryDelete(dirTempModule);
                }
            }
            finally 
            {
                // The busy flag is cleared only when this call set it, under the same SyncRoot
                // lock used to set it, so a concurrent update of the same module is never
                // unblocked by mistake.
                if( bModuleBusyFlag )
                {
	                bool bFlagsLocked = false;
	                try
	                {
		                System.Threading.Monitor.Enter(lockTarget = m_ModuleBusyFlags.SyncRoot, ref bFlagsLocked); 
                        m_ModuleBusyFlags[moduleid] = false;
	                }
	                finally
	                {
		                if( bFlagsLocked )
			                System.Threading.Monitor.Exit(lockTarget);
	                }
                }

                // The counter is decremented only when this call incremented it, taking m_Lock
                // again so the change is ordered with the check in other holders of m_Lock.
                if( bModuleUpdated )
                {
	                bool bCounterLocked = false;
	                try
	                {
		                System.Threading.Monitor.Enter(lockTarget = m_Lock, ref bCounterLocked);
                        System.Threading.Interlocked.Decrement(ref m_UpdateModuleCounter);
	                }
	                finally 
	                {
		                if( bCounterLocked ) 
			                System.Threading.Monitor.Exit(lockTarget);
	                }
                }
            }
            // Reached only after the full update, and R still holds the success values set at the
            // start.
            return R;
        }
    }
}
