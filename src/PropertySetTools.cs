/*
 * Writes text values into property sets on drawing objects, within a transaction the caller owns.
 * Each property set definition it creates holds a single Text property named like the set and
 * applies to COGO points. Existing definitions are cached by name, ignoring case, when the object
 * is built. SetProperty cleans the names, finds or creates the definition, attaches the set to the
 * object if needed, and stores the value. Cached ObjectIds are opened through _tr, so an instance
 * is only usable while that transaction is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Aec;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace MDT_Survey_Import
{
    internal sealed class PropertySetTools
    {
        private const string CogoPointClassName = "AeccDbCogoPoint";

        private readonly Database _db;
        private readonly Transaction _tr;
        private readonly DictionaryPropertySetDefinitions _definitions;
        /// <summary>
        /// Maps each definition name, ignoring case, to its id and the spelling stored in the
        /// drawing.
        /// </summary>
        private readonly Dictionary<string, PsEntry> _psCache;
        /// <summary>
        /// Names the AEC dictionary rejected as invalid keys. Later requests return a null entry
        /// instead of trying again.
        /// </summary>
        private readonly HashSet<string> _invalidNames;
        /// <summary>
        /// Original names already reported as renamed, so each rename message appears once.
        /// </summary>
        private readonly HashSet<string> _reportedRenames;

        public PropertySetTools(Database db, Transaction tr)
        {
            _db = db;
            _tr = tr;
            _definitions = new DictionaryPropertySetDefinitions(db);
            _psCache = new Dictionary<string, PsEntry>(StringComparer.OrdinalIgnoreCase);
            _invalidNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _reportedRenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ObjectId defId in _definitions.Records)
            {
                PropertySetDefinition definition = (PropertySetDefinition)tr.GetObject(defId, OpenMode.ForRead);
                _psCache[definition.Name] = new PsEntry(defId, definition.Name);
            }
        }

        /// <summary>
        /// Uses one name for both the set and its property, matching the single-property
        /// definitions built by EnsurePropertySetDefinition.
        /// </summary>
        public void SetProperty(DBObject obj, string name, string value)
        {
            SetProperty(obj, name, name, value);
        }

        public void SetProperty(DBObject obj, string propertySetName, string propertyName, string value)
        {
            if (string.IsNullOrWhiteSpace(propertySetName))
                return;
            if (string.IsNullOrWhiteSpace(propertyName))
                return;

            string psName = SanitizeName(propertySetName);
            string propName = SanitizeName(propertyName);

            PsEntry entry = EnsurePropertySetDefinition(psName);
            // A null id marks a rejected name. The value is dropped, and the warning was already
            // printed once.
            if (entry.Id.IsNull)
                return;

            ObjectId psId;
            try
            {
                // An exception here is treated as the set not yet being attached to the object.
                psId = PropertyDataServices.GetPropertySet(obj, entry.Id);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // The caller opens points read-only, but attaching a set needs write access.
                if (!obj.IsWriteEnabled)
                    obj.UpgradeOpen();
                PropertyDataServices.AddPropertySet(obj, entry.Id);
                psId = PropertyDataServices.GetPropertySet(obj, entry.Id);
            }

            PropertySet ps = (PropertySet)_tr.GetObject(psId, OpenMode.ForWrite);
            // Uses the stored spelling when the property name matches the set name. For example, a
            // file name "owner" against an existing "Owner" set looks up "Owner".
            string canonical = propName.Equals(psName, StringComparison.OrdinalIgnoreCase) ? entry.CanonicalName : propName;
            int propId = ps.PropertyNameToId(canonical);
            ps.SetAt(propId, value);
        }

        private PsEntry EnsurePropertySetDefinition(string name)
        {
            if (_psCache.TryGetValue(name, out PsEntry cached))
                return cached;
            if (_invalidNames.Contains(name))
                return new PsEntry(ObjectId.Null, name);

            PropertySetDefinition def = new PropertySetDefinition();
            def.SubSetDatabaseDefaults(_db);
            System.Collections.Specialized.StringCollection filter =
                new System.Collections.Specialized.StringCollection { CogoPointClassName };
            // Limits the new definition to objects of the COGO point class.
            def.SetAppliesToFilter(filter, false);

            PropertyDefinition propDef = new PropertyDefinition();
            propDef.SetToStandard(_db);
            propDef.SubSetDatabaseDefaults(_db);
            propDef.Name = name;
            propDef.DataType = Autodesk.Aec.PropertyData.DataType.Text;
            def.Definitions.Add(propDef);

            try
            {
                // InvalidKey means the dictionary refuses the name, which is then remembered.
                // DuplicateKey means the name already exists without being cached, so the existing
                // record is cached under its stored name and returned.
                _definitions.AddNewRecord(name, def);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.InvalidKey)
            {
                _invalidNames.Add(name);
                // The new definition never entered the database, so it is disposed here. Any error
                // from disposing is ignored.
                try { def.Dispose(); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\nSkipping invalid property set name '{name}' (rejected by AEC dictionary).");
                return new PsEntry(ObjectId.Null, name);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.DuplicateKey)
            {
                try { def.Dispose(); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                ObjectId existingId = _definitions.GetAt(name);
                // Rethrows the original DuplicateKey error when the name still cannot be resolved.
                if (existingId.IsNull) throw;
                PropertySetDefinition existing = (PropertySetDefinition)_tr.GetObject(existingId, OpenMode.ForRead);
                PsEntry fromDb = new PsEntry(existingId, existing.Name);
                _psCache[existing.Name] = fromDb;
                return fromDb;
            }

            // Registers the new definition with the transaction, so it is committed or aborted
            // along with the run.
            _tr.AddNewlyCreatedDBObject(def, true);

            ObjectId newDefId = _definitions.GetAt(name);
            PsEntry newEntry = new PsEntry(newDefId, name);
            _psCache[name] = newEntry;
            return newEntry;
        }

        private string SanitizeName(string name)
        {
            // Only '/' is replaced, so "Depth/Cover" becomes "Depth_Cover" and shares a set with a
            // literal "Depth_Cover".
            if (name.IndexOf('/') < 0)
                return name;

            string sanitized = name.Replace('/', '_');
            if (_reportedRenames.Add(name))
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage($"\nRenaming property name '{name}' to '{sanitized}' (AEC dictionary forbids '/').");
            }
            return sanitized;
        }

        /// <summary>
        /// Pairs a definition id with its stored name. ObjectId.Null means the name was rejected.
        /// </summary>
        private readonly struct PsEntry
        {
            public PsEntry(ObjectId id, string canonicalName)
            {
                Id = id;
                CanonicalName = canonicalName;
            }

            public ObjectId Id { get; }
            public string CanonicalName { get; }
        }
    }
}
