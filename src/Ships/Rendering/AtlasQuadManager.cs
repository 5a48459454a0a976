using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// The quads of one ship render layer, kept in one list per sub-layer: a layer's sprites are
    /// packed into several atlas textures (pages), and AtlasSprite.SubLayerIndex names the page of
    /// each. Drawing binds each page in turn and draws its list. Removing a quad moves the last
    /// one of its list into its slot, so the lists stay dense.
    /// </summary>
    internal sealed class AtlasQuadManager : IDisposable
    {
        private sealed class SubLayer
        {
            public readonly GraphicsList<AtlasQuad> Quads;
            public readonly List<ManagedAtlasQuad> Owners = new List<ManagedAtlasQuad>();

            public SubLayer(PerformanceMode performanceMode)
            {
                Quads = new GraphicsList<AtlasQuad>(App.Graphics, performanceMode);
            }
        }

        private readonly List<SubLayer> _subLayers = new List<SubLayer>();
        private readonly PerformanceMode _performanceMode;

        /// <summary>
        /// The ship whose layer this is.
        /// </summary>
        public Ship Ship { get; }

        /// <summary>
        /// The quads in all sub-layers.
        /// </summary>
        public int Count { get; private set; }

        public AtlasQuadManager(Ship ship, PerformanceMode performanceMode)
        {
            Ship = ship ?? throw new ArgumentNullException(nameof(ship));
            _performanceMode = performanceMode;
        }

        /// <summary>
        /// Adds a quad to the sub-layer; it is drawn until the returned handle is disposed.
        /// </summary>
        public ManagedAtlasQuad CreateQuad(in AtlasQuad data, int subLayerIndex)
        {
            if (subLayerIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(subLayerIndex));

            while (_subLayers.Count <= subLayerIndex)
                _subLayers.Add(new SubLayer(_performanceMode));

            var subLayer = _subLayers[subLayerIndex];
            var quad = new ManagedAtlasQuad(this, subLayerIndex, subLayer.Quads.Count);
            subLayer.Quads.Add(data);
            subLayer.Owners.Add(quad);
            Count++;
            return quad;
        }

        internal AtlasQuad GetData(ManagedAtlasQuad quad) => _subLayers[quad.SubLayerIndex].Quads[quad.Index];

        internal void SetData(ManagedAtlasQuad quad, in AtlasQuad data) => _subLayers[quad.SubLayerIndex].Quads[quad.Index] = data;

        internal void Remove(ManagedAtlasQuad quad)
        {
            var subLayer = _subLayers[quad.SubLayerIndex];
            int last = subLayer.Quads.Count - 1;
            if (quad.Index < last)
            {
                // The last quad moves into the freed slot and learns its new index.
                subLayer.Quads[quad.Index] = subLayer.Quads[last];
                var moved = subLayer.Owners[last];
                subLayer.Owners[quad.Index] = moved;
                moved.Index = quad.Index;
            }
            subLayer.Quads.RemoveAt(last);
            subLayer.Owners.RemoveAt(last);
            Count--;
        }

        /// <summary>
        /// Draws every sub-layer with its page of a ship render layer: the colour texture, and
        /// the two normals textures (XY and ZA) when the layer has normals. The material and
        /// colour are set by the caller.
        /// </summary>
        public void DrawForEachTexture((Texture Albedo, Texture Diffuse, Texture Normals)[] textures)
        {
            if (textures is null)
                return;

            int n = Math.Min(textures.Length, _subLayers.Count);
            for (int i = 0; i < n; i++)
            {
                var quads = _subLayers[i].Quads;
                if (quads.Count == 0)
                    continue;

                App.Graphics.Texture = textures[i].Albedo;
                App.Graphics.SetTexture(ShaderConstantIDs.NormalsXYTexture, textures[i].Diffuse);
                App.Graphics.SetTexture(ShaderConstantIDs.NormalsZATexture, textures[i].Normals);
                quads.Draw(App.Graphics);
            }
        }

        /// <summary>
        /// Draws every sub-layer with its page of a colour-only atlas (blueprints, redprints).
        /// </summary>
        public void DrawForEachTexture(Texture[] textures)
        {
            if (textures is null)
                return;

            int n = Math.Min(textures.Length, _subLayers.Count);
            for (int i = 0; i < n; i++)
            {
                var quads = _subLayers[i].Quads;
                if (quads.Count == 0)
                    continue;

                App.Graphics.Texture = textures[i];
                quads.Draw(App.Graphics);
            }
        }

        /// <summary>
        /// Frees the lists; quads still held by their owners are disposed with them.
        /// </summary>
        public void Dispose()
        {
            foreach (var subLayer in _subLayers)
            {
                foreach (var owner in subLayer.Owners.ToArray())
                    owner.Dispose();
                subLayer.Quads.Dispose();
            }
            _subLayers.Clear();
            Count = 0;
        }
    }
}
