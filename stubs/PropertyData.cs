// Stand-in for the CAD host's property set API (definitions kept in one dictionary a drawing, and
// sets attached to objects), so that the plug-in runs without the host.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Aec.PropertyData
{
    public enum DataType
    {
        Text,
    }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public sealed class DictionaryPropertySetDefinitions
    {
        // Characters that a dictionary key can't hold.
        private static readonly char[] InvalidKeyChars = "<>/\\\":;?*|=`".ToCharArray();

        private readonly Dictionary<string, ObjectId> _records;

        public DictionaryPropertySetDefinitions(Database db)
        {
            _records = db.PropertySetDefinitions;
        }

        public IEnumerable<ObjectId> Records => _records.Values.ToList();

        /// <summary>Keys are case-insensitive; the name is stored as the definition's Name.</summary>
        public void AddNewRecord(string name, PropertySetDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(InvalidKeyChars) >= 0)
                throw new AutoCAD.Runtime.Exception(ErrorStatus.InvalidKey);
            if (_records.ContainsKey(name))
                throw new AutoCAD.Runtime.Exception(ErrorStatus.DuplicateKey);
            definition.Name = name;
            _records.Add(name, definition.ObjectId);
        }

        public ObjectId GetAt(string name)
        {
            return _records.TryGetValue(name, out ObjectId id) ? id : ObjectId.Null;
        }
    }

    public sealed class PropertySetDefinition : DBObject
    {
        public string Name { get; internal set; } = string.Empty;
        public List<PropertyDefinition> Definitions { get; } = new List<PropertyDefinition>();

        public void SubSetDatabaseDefaults(Database db)
        {
        }

        /// <summary>Kept as given; the stand-in attaches sets to any object.</summary>
        public void SetAppliesToFilter(StringCollection appliesTo, bool appliesToAll)
        {
        }
    }

    public sealed class PropertyDefinition
    {
        public string Name { get; set; } = string.Empty;
        public DataType DataType { get; set; }

        public void SetToStandard(Database db)
        {
        }

        public void SubSetDatabaseDefaults(Database db)
        {
        }
    }

    /// <summary>Holds a value for each property of its definition.</summary>
    public sealed class PropertySet : DBObject
    {
        private readonly string[] _names;
        private readonly object?[] _values;

        internal PropertySet(PropertySetDefinition definition)
        {
            Definition = definition;
            _names = definition.Definitions.Select(d => d.Name).ToArray();
            _values = new object?[_names.Length];
        }

        internal PropertySetDefinition Definition { get; }
        public IReadOnlyList<string> Names => _names;

        /// <summary>Matches the stored spelling exactly.</summary>
        public int PropertyNameToId(string name)
        {
            int id = Array.IndexOf(_names, name);
            return id >= 0 ? id : throw new AutoCAD.Runtime.Exception(ErrorStatus.KeyNotFound);
        }

        public void SetAt(int id, object value)
        {
            _values[id] = value;
        }

        public object? GetAt(int id)
        {
            return _values[id];
        }
    }

    public static class PropertyDataServices
    {
        /// <summary>Throws when the object has no set of that definition.</summary>
        public static ObjectId GetPropertySet(DBObject obj, ObjectId definitionId)
        {
            PropertySet? set = obj.PropertySets.FirstOrDefault(s => s.Definition == definitionId.Object);
            return set?.ObjectId ?? throw new AutoCAD.Runtime.Exception(ErrorStatus.KeyNotFound);
        }

        public static IEnumerable<ObjectId> GetPropertySets(DBObject obj)
        {
            return obj.PropertySets.Select(s => s.ObjectId).ToList();
        }

        /// <summary>The object must be open for write.</summary>
        public static void AddPropertySet(DBObject obj, ObjectId definitionId)
        {
            if (!obj.IsWriteEnabled)
                throw new AutoCAD.Runtime.Exception(ErrorStatus.NotOpenForWrite);
            obj.PropertySets.Add(new PropertySet((PropertySetDefinition)definitionId.Object!));
        }
    }
}
