// Stand-in for the CAD host's civil API (the drawing's COGO points), so that the plug-in runs
// without the host. The host's part adds the points.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        /// <summary>The CivilDocument of the active drawing, or null when there is none.</summary>
        public static CivilDocument? ActiveDocument =>
            AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.CivilDocument;
    }

    public sealed class CivilDocument
    {
        public CogoPointCollection CogoPoints { get; } = new CogoPointCollection();
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class CogoPoint : DBObject
    {
        internal CogoPoint(uint pointNumber, string pointName)
        {
            PointNumber = pointNumber;
            PointName = pointName;
        }

        public uint PointNumber { get; }
        public string PointName { get; }
    }

    public sealed class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectId Add(uint pointNumber, string pointName)
        {
            ObjectId id = new CogoPoint(pointNumber, pointName).ObjectId;
            _ids.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return _ids.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
