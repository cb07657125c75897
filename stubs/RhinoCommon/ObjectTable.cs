// Stand-in for Rhino's RhinoCommon API: Rhino.DocObjects.Tables.ObjectTable (the objects of a document).
using System.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Keeps Rhino's rules: geometry and attributes are copied on add; objects added without
    /// attributes (or with a layer index that names no layer) go on the current layer; an object
    /// on a locked layer, or locked itself, cannot be deleted, modified or selected.
    /// Enumeration lists the objects that are not deleted, in the order they were added.
    /// </summary>
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly object _sync = new object();
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public Guid AddPolyline(IEnumerable<Point3d> points) => AddPolyline(points, null);

        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes)
        {
            if (points == null)
                return Guid.Empty;
            var list = points.ToList();
            return list.Count < 2 ? Guid.Empty : Add(new PolylineCurve(list), attributes);
        }

        public Guid AddLine(Point3d from, Point3d to) => AddLine(from, to, null);

        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes)
            => from.DistanceTo(to) <= 0 ? Guid.Empty : Add(new LineCurve(from, to), attributes);

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh?.Duplicate(), attributes);

        public Guid AddTextDot(TextDot dot) => Add(dot?.Duplicate(), null);

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid)
                return Guid.Empty;
            ObjectAttributes attrs = attributes?.Duplicate() ?? new ObjectAttributes();
            if (attributes == null || _doc.Layers[attrs.LayerIndex] == null)
                attrs.LayerIndex = _doc.Layers.CurrentLayerIndex;
            Guid id = Guid.NewGuid();
            attrs.ObjectId = id;
            lock (_sync)
                _objects.Add(new RhinoObject(_doc, id, geometry, attrs));
            return id;
        }

        public RhinoObject FindId(Guid id)
        {
            lock (_sync)
                return _objects.FirstOrDefault(o => o.Id == id);
        }

        public RhinoObject[] FindByObjectType(ObjectType filter)
        {
            lock (_sync)
                return _objects.Where(o => (o.ObjectType & filter) != 0).ToArray();
        }

        public bool Delete(RhinoObject obj, bool quiet) => obj != null && Delete(obj.Id, quiet);

        public bool Delete(Guid objectId, bool quiet)
        {
            lock (_sync)
            {
                RhinoObject obj = _objects.FirstOrDefault(o => o.Id == objectId);
                if (obj == null || IsLocked(obj))
                    return false;
                _objects.Remove(obj);
                obj.IsDeleted = true;
                obj.Selected = false;
                return true;
            }
        }

        /// <summary>Replaces an object's attributes with a copy of newAttributes; false when the object is missing or locked.</summary>
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            if (newAttributes == null)
                return false;
            lock (_sync)
            {
                RhinoObject obj = _objects.FirstOrDefault(o => o.Id == objectId);
                if (obj == null || IsLocked(obj))
                    return false;
                ObjectAttributes attrs = newAttributes.Duplicate();
                if (_doc.Layers[attrs.LayerIndex] == null)
                    attrs.LayerIndex = obj.CommittedAttributes.LayerIndex;
                attrs.ObjectId = obj.Id;
                obj.SetCommittedAttributes(attrs);
                return true;
            }
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            lock (_sync)
                return _objects.Where(o => o.Selected).ToArray();
        }

        public bool Select(Guid objectId) => Select(objectId, true);

        /// <summary>Selects or unselects an object; a locked object cannot be selected.</summary>
        public bool Select(Guid objectId, bool select)
        {
            lock (_sync)
            {
                RhinoObject obj = _objects.FirstOrDefault(o => o.Id == objectId);
                if (obj == null || (select && IsLocked(obj)))
                    return false;
                obj.Selected = select;
                return true;
            }
        }

        /// <summary>Unselects every object; returns how many were selected.</summary>
        public int UnselectAll()
        {
            lock (_sync)
            {
                int count = 0;
                foreach (RhinoObject obj in _objects.Where(o => o.Selected))
                {
                    obj.Selected = false;
                    count++;
                }
                return count;
            }
        }

        private bool IsLocked(RhinoObject obj)
        {
            ObjectAttributes attrs = obj.CommittedAttributes;
            return attrs.Mode == ObjectMode.Locked || _doc.Layers.IsLocked(attrs.LayerIndex);
        }

        public IEnumerator<RhinoObject> GetEnumerator()
        {
            RhinoObject[] snapshot;
            lock (_sync)
                snapshot = _objects.ToArray();
            return ((IEnumerable<RhinoObject>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
