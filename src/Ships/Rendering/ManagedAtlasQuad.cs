using System;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// A quad held in one sub-layer of an AtlasQuadManager. Its data is copied into the manager's
    /// list, where it is drawn until the quad is disposed.
    /// </summary>
    internal sealed class ManagedAtlasQuad : IDisposable
    {
        private AtlasQuadManager? _manager;

        /// <summary>
        /// The atlas texture (page) of the layer the quad is drawn with.
        /// </summary>
        public int SubLayerIndex { get; }

        /// <summary>
        /// The quad's slot in its sub-layer's list. The manager moves quads when others are
        /// removed and updates this.
        /// </summary>
        internal int Index { get; set; }

        public bool IsDisposed => _manager is null;

        /// <summary>
        /// What is drawn. Setting it rewrites the quad's slot in the manager's list; it throws once
        /// the quad is disposed.
        /// </summary>
        public AtlasQuad Data
        {
            get => Manager.GetData(this);
            set => Manager.SetData(this, value);
        }

        private AtlasQuadManager Manager => _manager ?? throw new ObjectDisposedException(nameof(ManagedAtlasQuad));

        internal ManagedAtlasQuad(AtlasQuadManager manager, int subLayerIndex, int index)
        {
            _manager = manager;
            SubLayerIndex = subLayerIndex;
            Index = index;
        }

        /// <summary>
        /// Takes the quad off the layer. Disposing twice does nothing.
        /// </summary>
        public void Dispose()
        {
            _manager?.Remove(this);
            _manager = null;
        }
    }
}
