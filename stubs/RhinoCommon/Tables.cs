// Stand-in for Rhino's RhinoCommon API: Rhino.DocObjects.Tables LayerTable, MaterialTable and
// ViewTable (Layer and Material themselves come from Rhino3dm).
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// The layers of a document. The table keeps the Layer objects it hands out, so a change made
    /// to doc.Layers[i] (such as IsLocked) is the document's layer at once; CommitChanges is harmless.
    /// </summary>
    public sealed class LayerTable
    {
        private readonly object _sync = new object();
        private readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable() { }

        public int Count { get { lock (_sync) return _layers.Count; } }

        /// <summary>The layer at index, or null when index is out of range.</summary>
        public Layer this[int index]
        {
            get { lock (_sync) return index >= 0 && index < _layers.Count ? _layers[index] : null; }
        }

        public int CurrentLayerIndex { get; private set; }

        public Layer CurrentLayer => this[CurrentLayerIndex];

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (this[layerIndex] == null)
                return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }

        /// <summary>
        /// Adds a copy of layer; returns its index, or -1 when the name is blank or a layer with the
        /// same full path (any case) exists.
        /// </summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name))
                return -1;
            lock (_sync)
            {
                string parentPath = ParentPath(layer.ParentLayerId);
                string path = parentPath == null ? layer.Name : parentPath + "::" + layer.Name;
                if (FindByFullPath(path, -1) >= 0)
                    return -1;

                var copy = new Layer();
                copy.CopyAttributesFrom(layer);
                copy.Name = layer.Name;
                copy.ParentLayerId = layer.ParentLayerId;
                copy.Id = layer.Id == Guid.Empty ? Guid.NewGuid() : layer.Id;
                copy.Index = _layers.Count;
                _layers.Add(copy);
                return copy.Index;
            }
        }

        /// <summary>Index of the layer whose full path ("Parent::Child", any case) is layerPath.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            lock (_sync)
            {
                for (int i = 0; i < _layers.Count; i++)
                {
                    if (string.Equals(FullPath(_layers[i]), layerPath, StringComparison.OrdinalIgnoreCase))
                        return i;
                }
                return notFoundReturnValue;
            }
        }

        /// <summary>True when the layer or one of its parents is locked.</summary>
        internal bool IsLocked(int layerIndex)
        {
            lock (_sync)
            {
                for (Layer layer = this[layerIndex]; layer != null; layer = FindId(layer.ParentLayerId))
                {
                    if (layer.IsLocked)
                        return true;
                }
                return false;
            }
        }

        private Layer FindId(Guid id)
            => id == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == id);

        private string FullPath(Layer layer)
        {
            string parent = ParentPath(layer.ParentLayerId);
            return parent == null ? layer.Name : parent + "::" + layer.Name;
        }

        private string ParentPath(Guid parentId)
        {
            Layer parent = FindId(parentId);
            return parent == null ? null : FullPath(parent);
        }
    }

    public sealed class MaterialTable
    {
        private readonly object _sync = new object();
        private readonly List<Material> _materials = new List<Material>();

        internal MaterialTable() { }

        public Material this[int index]
        {
            get { lock (_sync) return index >= 0 && index < _materials.Count ? _materials[index] : null; }
        }

        /// <summary>Adds the material; returns its index, or -1 for null.</summary>
        public int Add(Material material)
        {
            if (material == null)
                return -1;
            lock (_sync)
            {
                material.Index = _materials.Count;
                _materials.Add(material);
                return material.Index;
            }
        }
    }

    /// <summary>
    /// The views of a document. There is no screen: Redraw draws every enabled DisplayConduit
    /// into a fresh DisplayPipeline, which LastPipeline keeps for reading what was drawn.
    /// </summary>
    public sealed class ViewTable
    {
        private readonly object _sync = new object();

        internal ViewTable() { }

        /// <summary>What the last Redraw drew (empty before the first).</summary>
        public DisplayPipeline LastPipeline { get; private set; } = new DisplayPipeline();

        public int RedrawCount { get; private set; }

        public void Redraw()
        {
            lock (_sync)
            {
                var pipeline = new DisplayPipeline();
                DisplayConduit.DrawEnabled(pipeline);
                LastPipeline = pipeline;
                RedrawCount++;
            }
        }
    }
}
