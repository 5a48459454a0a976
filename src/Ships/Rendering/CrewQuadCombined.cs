using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// A crew-style quad with all of its data in one vertex, for sprites drawn in batches outside a
    /// ship (crew and nuggets floating in space): CrewQuadStatic and CrewQuadDynamic in one.
    /// </summary>
    [CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(Vertex), 0, 1, 2, 1, 3, 2)]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct CrewQuadCombined
    {
        public Vertex V1, V2, V3, V4;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            /// <summary>
            /// The corner, in world space.
            /// </summary>
            [VertexField(Semantic.Position)] public Vector2 Location;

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
