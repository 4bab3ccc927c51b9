/*
 * Resolves a module's object types and object privileges to database ids and runs the policy
 * procedures. These list the subjects and privileges of a type, list the objects a user holds a
 * privilege on, and read or write the privileges on one object. Most public methods first call
 * internal_GetObjectTypeParameters, which fills @modulecode, @objecttype and @objecttypecode; when
 * only a code is given, it looks the number up. The same Hashtable is then extended and handed to
 * the procedure. Callers use short privilege codes that internal_GetObjectPrivilegeId turns into
 * the stored form wo.{module}.o.{code}, and GetObjectPrivileges strips that prefix again, so reads
 * and writes use the same codes.
 */
namespace WebClientPlugin {
    using System;
    using System.Collections;
    using System.Data;
    using lanvaria.Objects;

    /// <summary>
    /// Policy objects of modules: the object types a module's manifest declares, the subjects and
    /// privileges of a type, and who holds which privilege on an object.
    /// </summary>
    partial class Service {
        /// <summary>The subjects (users, groups...) privileges can be given to on objects of a type.</summary>
        public static Hashtable GetPrivilegeSubjects(Hashtable data) {
            // Both listing methods share internal_GetObjectTypeList and differ only in the
            // procedure and the result key.
            return internal_GetObjectTypeList(data, "WO_Policy_GetSubjectList", "subjects");
        }

        /// <summary>The privileges of an object type.</summary>
        public static Hashtable GetObjectTypePrivileges(Hashtable data) {
            return internal_GetObjectTypeList(data, "WO_Policy_ObjectPrivileges_GetAll", "privileges");
        }

        /// <summary>The objects of a type on which the user holds a privilege (privilegecode: its code in the module).</summary>
        public static Hashtable GetObjectPrivilegesForUser(Hashtable data) {
            Hashtable parameters;
            Hashtable error = internal_GetObjectTypeParameters(data, out parameters);
            if (error != null) return error;
            Guid userId = Utils.IsNullGuid(data["userid"], Guid.Empty);
            string privilegeCode = Utils.IsNullString(data["privilegecode"], "");
            // Checked after the type is resolved, so an unknown module or type reports its own
            // error first.
            if (userId == Guid.Empty || string.IsNullOrWhiteSpace(privilegeCode)) return internal_Error(1001, "invalid parameters");
            Guid privilegeId;
            // The short code is resolved within the same module as the object type.
            error = internal_GetObjectPrivilegeId((string)parameters["@modulecode"], privilegeCode, out privilegeId);
            if (error != null) return error;
            parameters["@privilegeid"] = privilegeId;
            parameters["@authorizeduserid"] = userId;
            // A missing or empty idproject is sent as SQL NULL.
            parameters["@idproject"] = internal_NullableGuid(data["idproject"]);
            DataSet ds;
            // The procedure's @objecttypeid is bound to the resolved @objecttype number.
            if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_Policy_GetObjectsByCode\r\n    @modulecode = @modulecode,\r\n    @objecttypeid = @objecttype,\r\n    @privilegeid = @privilegeid,\r\n    @authorizeduserid = @authorizeduserid,\r\n    @idproject = @idproject\r\n", parameters, out ds) || ds.Tables.Count == 0) {
                return internal_Error(1118, "db error");
            }
            Hashtable ret = internal_Ok();
            ret["objects"] = internal_TableToList(ds.Tables[0]);
            return ret;
        }

        /// <summary>
        /// The privileges set on an object: a list of {subject {type, id, eid}, privilegecode, value},
        /// as SetObjectPrivilege takes them.
        /// </summary>
        public static Hashtable GetObjectPrivileges(Hashtable data) {
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            Guid idObject = Utils.IsNullGuid(data["idobject"], Guid.Empty);
            // moduleid is needed only to strip the code prefix; the query itself selects by
            // idobject alone.
            if (string.IsNullOrWhiteSpace(moduleId) || idObject == Guid.Empty) return internal_Error(1001, "invalid parameters");
            Hashtable parameters = new Hashtable();
            parameters["@idObject"] = idObject;
            DataSet ds;
            if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.A_Policy_SubjectPrivileges_GetByObject @idObject = @idObject\r\n", parameters, out ds) || ds.Tables.Count == 0) {
                return internal_Error(1118, "db error");
            }
            // For moduleid crm the prefix is wo.crm.o.: code wo.crm.o.read becomes read, and a
            // code of any other form is returned unchanged.
            string prefix = string.Format("wo.{0}.o.", moduleId);
            ArrayList settings = new ArrayList();
            foreach (Hashtable row in internal_TableToList(ds.Tables[0])) {
                Hashtable subject = new Hashtable();
                // Columns subjtype, idsubject and subjextraid are renamed to the keys
                // SetObjectPrivilege reads.
                subject["type"] = row["subjtype"];
                subject["id"] = row["idsubject"];
                subject["eid"] = row["subjextraid"];
                string code = Utils.IsNullString(row["code"], "");
                Hashtable setting = new Hashtable();
                setting["subject"] = subject;
                setting["privilegecode"] = code.StartsWith(prefix) ? code.Substring(prefix.Length) : code;
                setting["value"] = row["value"];
                settings.Add(setting);
            }
            Hashtable ret = internal_Ok();
            ret["settings"] = settings;
            return ret;
        }

        /// <summary>
        /// Registers an object of a module's object type and sets privileges on it: settings is a
        /// list of {subject {type, id, eid}, privilegecode, value}.
        /// </summary>
        public static Hashtable SetObjectPrivilege(Hashtable data) {
            Hashtable parameters;
            Hashtable error = internal_GetObjectTypeParameters(data, out parameters);
            if (error != null) return error;
            string moduleId = (string)parameters["@modulecode"];
            Guid idObject = Utils.IsNullGuid(data["idobject"], Guid.Empty);
            // settings must be a list; an empty list saves the object and sets no privileges.
            IList settings = data["settings"] as IList;
            if (idObject == Guid.Empty || settings == null) return internal_Error(1001, "invalid parameters");
            // every privilege code is resolved before anything is written
            ArrayList saves = new ArrayList();
            foreach (object item in settings) {
                Hashtable setting = item as Hashtable;
                // An entry that is not a Hashtable, or has no subject Hashtable, fails the whole
                // call before anything is written.
                Hashtable subject = setting == null ? null : setting["subject"] as Hashtable;
                if (subject == null) return internal_Error(1001, "invalid parameters");
                Guid privilegeId;
                error = internal_GetObjectPrivilegeId(moduleId, Utils.IsNullString(setting["privilegecode"], ""), out privilegeId);
                if (error != null) return error;
                Hashtable save = new Hashtable();
                save["@idObject"] = idObject;
                save["@idPrivilege"] = privilegeId;
                // A missing id or eid becomes SQL NULL, and a missing type becomes -1.
                save["@idSubject"] = internal_NullableGuid(subject["id"]);
                save["@subjType"] = Utils.IsNullInt(subject["type"], -1);
                save["@subjExtraId"] = internal_NullableGuid(subject["eid"]);
                // Stored as 1 or 0; any value not read as true gives 0.
                save["@value"] = Utils.IsNullBool(setting["value"], false) ? 1 : 0;
                saves.Add(save);
            }
            parameters["@idObject"] = idObject;
            parameters["@name"] = Utils.IsNullString(data["name"], "");
            parameters["@idParentProject"] = internal_NullableGuid(data["idproject"]);
            // actionUserId is NULL for a call made without a userid.
            parameters["@actionUserId"] = internal_NullableGuid(data["userid"]);
            DataSet ds;
            // The object row is saved before its privileges, and a failure here returns before any
            // setting is written.
            if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_Policy_Objects_Save\r\n    @modulecode = @modulecode,\r\n    @objecttype = @objecttype,\r\n    @objecttypecode = @objecttypecode,\r\n    @idObject = @idObject,\r\n    @name = @name,\r\n    @idParentProject = @idParentProject,\r\n    @actionUserId = @actionUserId\r\n", parameters, out ds)) {
                return internal_Error(1108, "db save policy object error");
            }
            // Each setting is saved by its own call. A failure midway returns 1109, with the
            // object and the earlier settings already written.
            foreach (Hashtable save in saves) {
                if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.A_Policy_SubjectPrivileges_Save @idObject = @idObject, @idPrivilege = @idPrivilege, @idSubject = @idSubject, @subjType = @subjType, @subjExtraId = @subjExtraId, @value = @value\r\n", save, out ds)) {
                    return internal_Error(1109, "db save object privileges error");
                }
            }
            return internal_Ok();
        }

        /// <summary>
        /// Resolves the type, runs the named procedure with the three type parameters, and returns
        /// the first result set under key.
        /// </summary>
        static Hashtable internal_GetObjectTypeList(Hashtable data, string procedure, string key) {
            Hashtable parameters;
            Hashtable error = internal_GetObjectTypeParameters(data, out parameters);
            if (error != null) return error;
            DataSet ds;
            // The procedure name goes into the SQL text; module and type go as parameters.
            string sql = string.Format("\r\nexec dbo.{0}\r\n    @modulecode = @modulecode,\r\n    @objecttype = @objecttype,\r\n    @objecttypecode = @objecttypecode\r\n", procedure);
            if (!QueryToServer.ExecDbProcSelf(sql, parameters, out ds) || ds.Tables.Count == 0) return internal_Error(1118, "db error");
            // an object type always has subjects and privileges: none means there is no such type
            if (ds.Tables[0].Rows.Count == 0) return internal_Error(1119, "object type not found");
            Hashtable ret = internal_Ok();
            ret[key] = internal_TableToList(ds.Tables[0]);
            return ret;
        }

        /// <summary>
        /// @modulecode, @objecttype and @objecttypecode from moduleid and objecttype (a number) or
        /// objecttypecode (the module's code for it, resolved here); null, or the error to return.
        /// </summary>
        static Hashtable internal_GetObjectTypeParameters(Hashtable data, out Hashtable parameters) {
            // parameters is never null on return, even when an error is returned.
            parameters = new Hashtable();
            string moduleId = Utils.IsNullString(data["moduleid"], "");
            int objectType = Utils.IsNullInt(data["objecttype"], -1);
            string objectTypeCode = Utils.IsNullString(data["objecttypecode"], "");
            // An objecttype of 0 or more is used as given; -1, the default for a missing value,
            // means objecttypecode is used instead.
            if (string.IsNullOrWhiteSpace(moduleId) || (objectType < 0 && string.IsNullOrWhiteSpace(objectTypeCode))) {
                return internal_Error(1001, "invalid parameters");
            }
            parameters["@modulecode"] = moduleId;
            // The code is passed only when no number was given, so procedures receive the caller's
            // code or NULL.
            parameters["@objecttypecode"] = objectType < 0 ? objectTypeCode : null;
            if (objectType < 0) {
                DataSet ds;
                // The lookup returns the number through an output parameter, which the batch then
                // selects as a one-row result set.
                if (!QueryToServer.ExecDbProcSelf("\r\ndeclare @objecttype int\r\nexec dbo.WO_InstalledModules_GetPolicyObjectType\r\n    @modulecode = @modulecode,\r\n    @objectcode = @objecttypecode,\r\n    @objecttype = @objecttype output\r\nselect @objecttype as objecttype\r\n", parameters, out ds)
                    || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) {
                    return internal_Error(1118, "db error");
                }
                objectType = Utils.IsNullInt(ds.Tables[0].Rows[0][0], -1);
                // A NULL or negative result means the module declares no such code; for example,
                // an unknown code for module crm gives 1119.
                if (objectType < 0) return internal_Error(1119, "object type not found");
            }
            parameters["@objecttype"] = objectType;
            return null;
        }

        /// <summary>The id of a module's object privilege, stored under the code wo.{module}.o.{code}.</summary>
        static Hashtable internal_GetObjectPrivilegeId(string moduleId, string privilegeCode, out Guid privilegeId) {
            // privilegeId is Guid.Empty whenever an error is returned.
            privilegeId = Guid.Empty;
            Hashtable parameters = new Hashtable();
            parameters["@modulecode"] = moduleId;
            // For module crm and code read this is wo.crm.o.read.
            parameters["@customcode"] = string.Format("wo.{0}.o.{1}", moduleId, privilegeCode);
            DataSet ds;
            if (!QueryToServer.ExecDbProcSelf("\r\nexec dbo.WO_InstalledModules_GetCustomIdByCode @modulecode = @modulecode, @customcode = @customcode\r\n", parameters, out ds) || ds.Tables.Count == 0) {
                return internal_Error(1118, "db error");
            }
            if (ds.Tables[0].Rows.Count > 0) privilegeId = Utils.IsNullGuid(ds.Tables[0].Rows[0][0], Guid.Empty);
            // No row, and a NULL or empty id, both end in 1120 with the short code in the message.
            return privilegeId == Guid.Empty ? internal_Error(1120, string.Format("privilege '{0}' not found", privilegeCode)) : null;
        }

        /// <summary>A Guid, or null (SQL NULL) when the value is none.</summary>
        static object internal_NullableGuid(object value) {
            Guid id = Utils.IsNullGuid(value, Guid.Empty);
            // Guid.Empty and unreadable values both give null; the cast lets the conditional hold
            // either null or a boxed Guid.
            return id == Guid.Empty ? (object)null : id;
        }
    }
}
