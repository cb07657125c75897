// Stand-in for Rhino's RhinoCommon API: Rhino.DocObjects.RhinoObject (an object in a document).
// Rhino3dm's ModelComponent cannot be subclassed outside Rhino3dm, so Id is declared here.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        private ObjectAttributes _committed;
        private ObjectAttributes _edited;

        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            _committed = attributes;
        }

        public RhinoDoc Document { get; }

        public Guid Id { get; }

        public GeometryBase Geometry { get; }

        public ObjectType ObjectType => Geometry.ObjectType;

        public bool IsDeleted { get; internal set; }

        internal bool Selected { get; set; }

        /// <summary>
        /// The object's attributes. Changes made to them reach the document only through
        /// CommitChanges (or ObjectTable.ModifyAttributes), as in Rhino.
        /// </summary>
        public ObjectAttributes Attributes
        {
            get => _edited ??= _committed.Duplicate();
            set => _edited = value;
        }

        /// <summary>The attributes as last stored in the document.</summary>
        internal ObjectAttributes CommittedAttributes => _committed;

        internal void SetCommittedAttributes(ObjectAttributes attributes)
        {
            _committed = attributes;
            _edited = null;
        }

        /// <summary>0 = not selected, 2 = selected (Rhino's numbering; 1 is sub-object selection).</summary>
        public int IsSelected(bool checkSubObjects) => Selected && !IsDeleted ? 2 : 0;

        /// <summary>Writes changed Attributes into the document; false (and the change dropped) when the object is locked or deleted.</summary>
        public bool CommitChanges()
        {
            if (_edited == null)
                return !IsDeleted;
            ObjectAttributes edited = _edited;
            _edited = null;
            return Document.Objects.ModifyAttributes(Id, edited, true);
        }

        public override string ToString() => ObjectType + " " + Id;
    }
}
