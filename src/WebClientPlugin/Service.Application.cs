/*
 * Updates the web client's files in the www folder from a zip package and passes on the licence
 * the server holds. UpdateApplication checks the running version and the user's right, then under
 * m_Lock refuses to start while a module operation or another application update is counted. It
 * then either downloads the newest suitable package from the store or finds a given archive under
 * temp, under work, or at the given path. The archive is unpacked into a folder of its own under
 * temp, and its version, taken from the store reply or manifest.json, is compared with the running
 * one. Every top-level folder except Modules and every top-level file is then copied into www, and
 * finally blocks delete the temp folder and release the update counter. The licence calls pass
 * through QueryToServer and return the shared result/error hashtables.
 */
namespace WebClientPlugin {
    using System;
    using System.Collections;
    using System.IO;
    using System.Text;
    using System.Threading;
    using lanvaria.Objects;

    /// <summary>The web client's own update, and its licence.</summary>
    partial class Service {
        /// <summary>
        /// Updates the web client in www (Modules kept) from the store's newest suitable package, or
        /// from path (under temp or work, or a full path); appversion is the version now running.
        /// </summary>
        public static Hashtable UpdateApplication(Hashtable data) {
            // Forward slashes become backslashes so a relative path such as "upd/app.zip" combines
            // with the Windows folders below as "upd\app.zip".
            string path = Utils.IsNullString(data["path"], "").Replace("/", "\\");
            string appVersion = Utils.IsNullString(data["appversion"], "");
            // The running version is needed both for the store query and for the version
            // comparison, so without it the call stops before the right check.
            if (string.IsNullOrWhiteSpace(appVersion)) return internal_Error(1003, "version error");
            // A non-null result is the error to hand back; null lets the update go on.
            Hashtable error = internal_CheckUserPrivilege(data, "wo_general.updateApplication");
            if (error != null) return error;
            // Both counters are checked and this one is raised under the same lock, so two updates
            // cannot both pass the check; a non-zero module counter also blocks this update.
            lock (m_Lock) {
                if (m_UpdateModuleCounter > 0) return internal_Error(1037, "module is currently under operation");
                if (m_UpdateAppCounter > 0) return internal_Error(1038, "application is currently under update operation");
                // The matching decrement is in the outer finally, which every return after this
                // point passes through.
                Interlocked.Increment(ref m_UpdateAppCounter);
            }
            try {
                Hashtable paths = QueryToServer.GetPath();
                string tempDir = Utils.IsNullString(paths["temp"], "");
                string wwwDir = Utils.IsNullString(paths["www"], "");
                string workDir = Utils.IsNullString(paths["work"], "");
                // The work folder may be empty here because it is only used when an archive path
                // is given.
                if (string.IsNullOrWhiteSpace(tempDir) || string.IsNullOrWhiteSpace(wwwDir)) return internal_Error(1010, "plugin query error");
                // The first 8 characters of a new GUID name a folder for this call alone, e.g.
                // "Application_3f2a9c1b"; the inner finally removes it.
                string tempPath = Path.Combine(tempDir, string.Format("Application_{0}", Guid.NewGuid().ToString().Substring(0, 8)));
                try {
                    string zipPath = "";
                    string version = null;
                    // With no path, the download supplies both the zip and its version, and that
                    // version has already been compared.
                    if (string.IsNullOrEmpty(path)) {
                        error = internal_DownloadApplication(appVersion, tempPath, out zipPath, out version);
                        if (error != null) return error;
                    } else {
                        // GetFullPath resolves any ".." parts, so the IsPathInside checks see the
                        // real location of each candidate.
                        string tempZipPath = Path.GetFullPath(Path.Combine(tempDir, path));
                        string workZipPath = Path.GetFullPath(Path.Combine(workDir, path));
                        if (IsPathInside(tempZipPath, tempDir) && File.Exists(tempZipPath)) zipPath = tempZipPath;
                        // Later matches overwrite earlier ones, so a file under work wins over one
                        // under temp, and a path that exists as given (relative to the current
                        // directory when not rooted) wins over both.
                        if (!string.IsNullOrWhiteSpace(workDir) && IsPathInside(workZipPath, workDir) && File.Exists(workZipPath)) zipPath = workZipPath;
                        if (File.Exists(path)) zipPath = path;
                        if (string.IsNullOrEmpty(zipPath)) return internal_Error(1011, "archive not found");
                    }
                    string filesPath = Path.Combine(tempPath, "Files");
                    try {
                        ZipLib.UnZip(zipPath, filesPath);
                    } catch {
                        return internal_Error(1013, "invalid zip format");
                    }
                    // The version is still null only for an archive given by path, so it has to
                    // come from the package's manifest.
                    if (version == null) {
                        string manifestPath = Path.Combine(filesPath, "manifest.json");
                        if (!File.Exists(manifestPath)) return internal_Error(1029, "manifest not found");
                        try {
                            // A manifest that is not a JSON object makes the cast give null, and
                            // the index then throws, which is reported as 1031.
                            version = Utils.IsNullString((ParserJSON.Parse(FileOperator.ReadTextFileUTF8(manifestPath)) as Hashtable)["version"], "");
                        } catch {
                            return internal_Error(1031, "invalid manifest content");
                        }
                        error = internal_CompareVersions(appVersion, version);
                        if (error != null) return error;
                    }
                    try {
                        foreach (string dir in Directory.GetDirectories(filesPath)) {
                            if (!Path.GetFileName(dir).Equals("Modules", StringComparison.OrdinalIgnoreCase)) {
                                FileOperator.DirectoryCopy(dir, Path.Combine(wwwDir, Path.GetFileName(dir)));
                            }
                        }
                        foreach (string file in Directory.GetFiles(filesPath)) {
                            File.Copy(file, Path.Combine(wwwDir, Path.GetFileName(file)), true);
                        }
                    } catch (Exception ex) {
                        return internal_Error(1012, string.Format("file access error: {0}", ex.Message));
                    }
                    // The success reply carries the version that was installed.
                    Hashtable ret = internal_Ok();
                    ret["version"] = version;
                    return ret;
                } finally {
                    // Only this call's temp folder is deleted, so an archive given by path outside
                    // it is kept.
                    FileOperator.DirectoryDelete(tempPath);
                }
            } finally {
                Interlocked.Decrement(ref m_UpdateAppCounter);
            }
        }

        public static Hashtable GetLicense(Hashtable data) {
            string error;
            string license = QueryToServer.GetLicense(out error);
            // A null licence means the server refused; the error text is the server's message, or
            // "no answer" when it gave none.
            if (license == null) return internal_Error(1040, string.Format("license error: {0}", error));
            Hashtable ret = internal_Ok();
            ret["license"] = license;
            return ret;
        }

        /// <summary>Has the server read the licence again, then gives it as GetLicense does.</summary>
        public static Hashtable ReloadLicense(Hashtable data) {
            string error;
            // Both kinds of failure share code 1040; on success the licence is fetched again so
            // the caller gets the reloaded text.
            if (!QueryToServer.ReloadLicense(out error)) return internal_Error(1040, string.Format("license error: {0}", error));
            return GetLicense(data);
        }

        /// <summary>
        /// Asks the store for the newest web client package suitable for appVersion; when it is
        /// newer, downloads it into dir.
        /// </summary>
        static Hashtable internal_DownloadApplication(string appVersion, string dir, out string zipPath, out string version) {
            // The outputs get defaults before any return; version is later filled from the store
            // reply and stays filled if a later step fails.
            zipPath = "";
            version = null;
            // Server version and serial are cached in statics and asked for only while empty; Init
            // clears them.
            if (string.IsNullOrEmpty(m_LanvariaVersion)) m_LanvariaVersion = Utils.IsNullString(QueryToServer.GetVersion(), "");
            if (string.IsNullOrEmpty(m_LanvariaVersion)) return internal_Error(1002, "version error");
            if (string.IsNullOrEmpty(m_LanvariaRegSerial)) m_LanvariaRegSerial = Utils.IsNullString(QueryToServer.GetSerial(), "");
            if (string.IsNullOrEmpty(m_LanvariaRegSerial)) return internal_Error(1039, "registration error");
            // The store domain comes from the server setting WebClientShopDomain, with a built-in
            // default when it is not set.
            if (string.IsNullOrEmpty(m_ServiceDomain)) {
                m_ServiceDomain = Utils.IsNullString(QueryToServer.GetConfigurationValue("WebClientShopDomain"), "https://store.example");
            }
            // The version is URL-encoded and the serial is added as it is; this tail is appended
            // to both store requests.
            string lanvariaQuery = string.Format("&lanvariaVersion={0}&lanvariaSerial={1}", Crypt.FromUrlEncodeUTF8(m_LanvariaVersion), m_LanvariaRegSerial);
            // Trimming the domain's trailing slash keeps exactly one slash before "api" whether or
            // not the setting ends with "/".
            string url = m_ServiceDomain.TrimEnd('/') + "/" + string.Format("api/v1/application?filter=suitablePackages&appVersion={0}", Crypt.FromUrlEncodeUTF8(appVersion)) + lanvariaQuery;
            WaitObject waitObject;
            // Allows 20 seconds and decodes the body as UTF-8; internal_WebError turns any failure
            // into an error reply and gives null on success.
            Hashtable error = internal_WebError(internal_MakeWebRequest(url, 20000, Encoding.UTF8, out waitObject), waitObject, "detecting application");
            if (error != null) return error;
            // An empty body means the store has no suitable package.
            if (string.IsNullOrWhiteSpace(waitObject.ResponseContent)) return internal_Error(1025, "appropriate application not found");
            Hashtable packageInfo;
            try {
                packageInfo = ParserJSON.Parse(waitObject.ResponseContent) as Hashtable;
            } catch (Exception) {
                return internal_Error(1026, "invalid response content");
            }
            // JSON that parses but is not an object gives null here (1027), while a parse
            // exception gives 1026.
            if (packageInfo == null) return internal_Error(1027, "invalid response content");
            string packageLink = Utils.IsNullString(packageInfo["link"], "");
            // The hash is optional: when it is empty, the content check below is skipped.
            string packageHash = Utils.IsNullString(packageInfo["md5"], "");
            version = Utils.IsNullString(packageInfo["version"], "");
            if (string.IsNullOrWhiteSpace(packageLink) || string.IsNullOrWhiteSpace(version)) return internal_Error(1028, "invalid application metadata");
            // Comparing before downloading avoids fetching a package that is not newer.
            error = internal_CompareVersions(appVersion, version);
            if (error != null) return error;
            url = m_ServiceDomain.TrimEnd('/') + "/" + packageLink.TrimStart('/');
            // A link without a query string gets "?x=1" so the tail, which starts with "&",
            // attaches as further parameters, e.g. "files/app.zip?x=1&lanvariaVersion=...".
            url += (url.IndexOf("?") < 0 ? "?x=1" : "") + lanvariaQuery;
            // Latin-1 turns each byte into one char, so GetBytes below gives back exactly the
            // downloaded bytes.
            error = internal_WebError(internal_MakeWebRequest(url, 20000, m_BinaryEncoding, out waitObject), waitObject, "downloading application");
            if (error != null) return error;
            if (string.IsNullOrWhiteSpace(waitObject.ResponseContent)) return internal_Error(1025, "download response error");
            byte[] content = m_BinaryEncoding.GetBytes(waitObject.ResponseContent);
            // The store's MD5 text is compared with the content's hash, ignoring case.
            if (!string.IsNullOrEmpty(packageHash) && !packageHash.Equals(Crypt.GetMD5(content), StringComparison.OrdinalIgnoreCase)) {
                return internal_Error(1033, "invalid content hashcode");
            }
            try {
                Directory.CreateDirectory(dir);
                // The zip file is named after the link's last segment without its query string,
                // e.g. "pkg/app.zip?t=5" gives "app.zip".
                zipPath = Path.Combine(dir, Path.GetFileName(packageLink.Split('?')[0]));
                FileOperator.WriteBinaryFile(zipPath, content);
            } catch (Exception ex) {
                return internal_Error(1012, string.Format("file access error: {0}", ex.Message));
            }
            // Null means success, as with the other internal_ helpers that return an error
            // hashtable.
            return null;
        }

        /// <summary>Null when offered is newer than installed, else the error UpdateModule gives.</summary>
        static Hashtable internal_CompareVersions(string installed, string offered) {
            // Identical strings are reported without parsing; otherwise only CompareTo results 0
            // and 1 become errors, and any other result gives null, while an unparsable version
            // gives 1036.
            if (installed == offered) return internal_Error(1008, "version already installed");
            try {
                switch (new SemanticVersion(installed).CompareTo(new SemanticVersion(offered))) {
                    case 0:
                        return internal_Error(1008, "version already installed");
                    case 1:
                        return internal_Error(1009, "installed version is higher than official");
                }
            } catch (FormatException) {
                return internal_Error(1036, "invalid version");
            }
            return null;
        }

        /// <summary>
        /// Success and any result not listed give null; HttpUndefined and HttpError share code
        /// 1023, and only HttpError adds the HTTP status code.
        /// </summary>
        static Hashtable internal_WebError(EWebResult result, WaitObject waitObject, string what) {
            switch (result) {
                case EWebResult.TimeoutEvent:
                    return internal_Error(1022, "http timeout wait response");
                case EWebResult.HttpUndefined:
                    return internal_Error(1023, string.Format("http request error {0}", what));
                case EWebResult.HttpTimeout:
                    return internal_Error(1024, string.Format("http timeout {0}", what));
                case EWebResult.HttpError:
                    return internal_Error(1023, string.Format("http response error {0}: {1}", what, waitObject.ResponseErrorCode));
            }
            return null;
        }
    }
}
