// Stand-in for the CAD host's drawing database, so that the plug-in runs without the host.
// An ObjectId holds the object itself. Changes take effect at once: a transaction only opens
// objects, and closes them (write access ends) when it is disposed.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public readonly struct ObjectId
    {
        internal ObjectId(DBObject obj)
        {
            Object = obj;
        }

        public static ObjectId Null => default;
        public bool IsNull => Object is null;
        internal DBObject? Object { get; }
    }

    public class DBObject : IDisposable
    {
        public ObjectId ObjectId => new ObjectId(this);
        public bool IsWriteEnabled { get; internal set; }
        /// <summary>The property sets attached to this object.</summary>
        internal List<Aec.PropertyData.DatabaseServices.PropertySet> PropertySets { get; } =
            new List<Aec.PropertyData.DatabaseServices.PropertySet>();

        public void UpgradeOpen()
        {
            IsWriteEnabled = true;
        }

        public void Dispose()
        {
        }
    }

    public sealed class Database
    {
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        /// <summary>The drawing's one dictionary of property set definitions.</summary>
        internal Dictionary<string, ObjectId> PropertySetDefinitions { get; } =
            new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public sealed class Transaction : IDisposable
    {
        private readonly List<DBObject> _opened = new List<DBObject>();

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOnLockedLayer)
        {
            DBObject obj = id.Object ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            if (mode == OpenMode.ForWrite)
                obj.IsWriteEnabled = true;
            _opened.Add(obj);
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add)
                _opened.Add(obj);
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
            foreach (DBObject obj in _opened)
                obj.IsWriteEnabled = false;
        }
    }
}
