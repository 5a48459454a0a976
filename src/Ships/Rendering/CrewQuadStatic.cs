using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// The part of a crew member's quad that changes seldom (its sprite and colour), kept apart
    /// from the corners that move every frame (CrewQuadDynamic). The renderer's two crew lists hold
    /// the same slots, so slot i of both makes one quad.
    /// </summary>
    [CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(Vertex), 0, 1, 2, 1, 3, 2)]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct CrewQuadStatic
    {
        public Vertex V1, V2, V3, V4;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            [VertexField(Semantic.Color)] public Color Color;

            /// <summary>
            /// The corner's atlas UV.
            /// </summary>
            [VertexField(Semantic.TexCoord)] public Vector2 AnimTextureUV;

            /// <summary>
            /// XY: the direction the sprite's normals are turned by; Z and W: 1, or -1 where the
            /// U or V of the normals are mirrored.
            /// </summary>
            [VertexField(Semantic.Tangent)] public Vector4 Tangent;
        }
    }
}
