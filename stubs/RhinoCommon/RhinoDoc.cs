// Stand-in for Rhino's RhinoCommon API: Rhino.RhinoDoc (a model in memory and its tables).
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private RhinoDoc()
        {
            Layers = new LayerTable();
            Objects = new ObjectTable(this);
            Materials = new MaterialTable();
            Views = new ViewTable();
        }

        /// <summary>The document commands and the panel work on; set by Create.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>
        /// Makes a new empty document (one layer, "Default", current) and makes it the active
        /// document. The template is not read: this stand-in has no file support.
        /// </summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            doc.Layers.Add(new DocObjects.Layer { Name = "Default" });
            ActiveDoc = doc;
            return doc;
        }

        public ObjectTable Objects { get; }

        public LayerTable Layers { get; }

        public MaterialTable Materials { get; }

        public ViewTable Views { get; }
    }
}
