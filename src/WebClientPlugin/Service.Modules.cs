/*
 * Lists installed modules, removes a module, and answers privilege questions about modules; the
 * public methods take a request Hashtable and return a result Hashtable. RemoveModule shares state
 * with other module and application operations. A per-module busy flag in m_ModuleBusyFlags is set
 * by internal_SetModuleBusy and cleared in its finally. m_UpdateModuleCounter is raised under
 * m_Lock only while m_UpdateAppCounter is zero. A call made for a user goes through
 * internal_CheckUserPrivilege before the busy flag is taken or anything is changed.
 */
namespace WebClientPlugin {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Threading;
    using lanvaria.Objects;

    /// <summary>Listing and removing installed modules, and the rights modules define.</summary>
    partial class Service {
        /// <summary>
        /// Reads nothing from data; each module from internal_GetModules(null) becomes one item,
        /// and its manifest JSON is parsed into a structure.
        /// </summary>
        public static Hashtable GetInstalledModules(Hashtable data) {
            List<CModuleData> modules = internal_GetModules(null);
            // A null list means the read failed; an empty list still succeeds and gives an empty
            // modules array.
            if (modules == null) return internal_Error(1118, "db error");
            ArrayList list = new ArrayList();
            foreach (CModuleData module in modules) {
                Hashtable item = new Hashtable();
                item["code"] = module.code;
                item["name"] = module.name;
                item["descr"] = module.descr;
                item["version"] = module.version;
                item["appversion"] = module.appversion;
                item["dtcreation"] = module.dtcreation;
                item["wwwrelativepath"] = module.wwwrelativepath;
                // A manifest that fails to parse gives manifest null for that one module instead
                // of failing the whole listing.
                try {
                    item["manifest"] = ParserJSON.Parse(module.manifest);
                } catch (Exception) {
                    item["manifest"] = null;
                }
                list.Add(item);
            }
            Hashtable ret = internal_Ok();
            ret["modules"] = list;
            return ret;
        }

        /// <summary>
        /// Removes an installed module: its record, rights and policy objects, its database and its
        /// www folder.
        /// </summary>
        public static Hashtable RemoveModule(Hashtable data) {
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            if (string.IsNullOrWhiteSpace(moduleId)) return internal_Error(1001, "invalid parameters");
            Hashtable denied = internal_CheckUserPrivilege(data, "wo_general.removeModule");
            if (denied != null) return denied;
            // Only one operation per module at a time: a second call for the same id gets 1037.
            // This return comes before the try, so the finally does not clear a flag this call
            // never took.
            if (!internal_SetModuleBusy(moduleId)) return internal_Error(1037, "module is currently under operation");
            // Records whether this call raised m_UpdateModuleCounter, so the finally lowers it
            // only then; the 1038 return leaves it false.
            bool isBusyApp = false;
            try {
                // The check of m_UpdateAppCounter and the increment happen under one lock, so no
                // other code taking m_Lock can run between them.
                lock (m_Lock) {
                    if (m_UpdateAppCounter > 0) return internal_Error(1038, "application is currently under update operation");
                    Interlocked.Increment(ref m_UpdateModuleCounter);
                    isBusyApp = true;
                }
                CModuleData module;
                Hashtable error = internal_FindModule(moduleId, out module);
                if (error != null) return error;
                string wwwDir = Utils.IsNullString(QueryToServer.GetPath()["www"], "");
                if (string.IsNullOrWhiteSpace(wwwDir)) return internal_Error(1010, "plugin query error");
                Hashtable parameters = new Hashtable();
                parameters["@modulecode"] = module.code;
                DataSet ds;
                // The record, rights and policy objects go first. The module database and www
                // folder are dropped only after this succeeds, so a failing procedure leaves them
                // in place.
                if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_InstalledModules_Remove @modulecode = @modulecode\r\n", parameters, out ds)) {
                    return internal_Error(1118, "db error");
                }
                string[] dbNames = Installer.GetServerDbNames();
                // Uses the first three server database names from Installer.GetServerDbNames.
                if (!internal_DropModuleDB(module.code, module.dbuserlogin, module.dbuserpass, module.dbname, dbNames[0], dbNames[1], dbNames[2])) {
                    return internal_Error(1101, "db remove error");
                }
                // The folder is Modules\{code} under www; for example, code crm gives
                // www\Modules\crm.
                FileOperator.DirectoryDelete(Path.Combine(wwwDir, string.Format("Modules\\{0}", module.code)));
                // Reached only when every step before it succeeded.
                QueryToServer.ReloadPBXSS();
                return internal_Ok();
            } finally {
                lock (m_ModuleBusyFlags.SyncRoot) {
                    // The flag is set to false rather than removed; internal_SetModuleBusy reads
                    // false and absent alike.
                    m_ModuleBusyFlags[moduleId] = false;
                }
                if (isBusyApp) Interlocked.Decrement(ref m_UpdateModuleCounter);
            }
        }

        /// <summary>Whether the user holds one of the module's own rights (privilege: its code in the module).</summary>
        public static Hashtable CheckModulePrivilege(Hashtable data) {
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            if (string.IsNullOrWhiteSpace(moduleId)) return internal_Error(1001, "invalid parameters");
            // A missing userid is passed on as Guid.Empty.
            return internal_CheckPrivilege(moduleId, Utils.IsNullString(data["privilege"], ""), Utils.IsNullGuid(data["userid"], Guid.Empty));
        }

        /// <summary>The rights a module's manifest brought: id, knot, name, code.</summary>
        public static Hashtable GetModulePrivileges(Hashtable data) {
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            if (string.IsNullOrWhiteSpace(moduleId)) return internal_Error(1001, "invalid parameters");
            Hashtable parameters = new Hashtable();
            parameters["@modulecode"] = moduleId;
            DataSet ds;
            // A failed call and a call that returns no result set both give 1118.
            if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_UserRoles_GetModuleRights @modulecode = @modulecode\r\n", parameters, out ds) || ds.Tables.Count == 0) {
                return internal_Error(1118, "db error");
            }
            Hashtable ret = internal_Ok();
            ret["privileges"] = internal_TableToList(ds.Tables[0]);
            return ret;
        }

        /// <summary>Marks a module as under operation; false when it already is.</summary>
        static bool internal_SetModuleBusy(string moduleId) {
            // Test and set run under one lock on the Hashtable's SyncRoot, so two concurrent
            // callers cannot both get true; a missing entry reads as false.
            lock (m_ModuleBusyFlags.SyncRoot) {
                if (Utils.IsNullBool(m_ModuleBusyFlags[moduleId], false)) return false;
                m_ModuleBusyFlags[moduleId] = true;
                return true;
            }
        }

        /// <summary>
        /// For a call made by a user: null when the user holds the right, else the error to return
        /// (1106 when it cannot be told, 1014 when it is not provided).
        /// </summary>
        static Hashtable internal_CheckUserPrivilege(Hashtable data, string privilege) {
            Guid userId = Utils.IsNullGuid(data["userid"], Guid.Empty);
            // With no userid the call is taken as not made by a user and passes unchecked.
            if (userId == Guid.Empty) return null;
            Hashtable check = internal_CheckPrivilege(null, privilege, userId);
            // result false means the check itself failed (1106); privilegeprovided false means the
            // check ran and the user lacks the right (1014).
            if (!Utils.IsNullBool(check["result"], false)) return internal_Error(1106, "check privilege error");
            if (!Utils.IsNullBool(check["privilegeprovided"], false)) {
                // The message drops everything up to the first dot: wo_general.removeModule gives
                // "removeModule privilege not provided". A name with no dot is kept whole, since
                // IndexOf returns -1.
                return internal_Error(1014, string.Format("{0} privilege not provided", privilege.Substring(privilege.IndexOf('.') + 1)));
            }
            return null;
        }
    }
}
