using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// The corners of a crew member's quad, rewritten as the crew member walks; the rest of the
    /// quad is in the CrewQuadStatic of the same slot.
    /// </summary>
    [CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(Vertex), 0, 1, 2, 1, 3, 2)]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct CrewQuadDynamic
    {
        public Vertex V1, V2, V3, V4;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            /// <summary>
            /// The corner, in ship space.
            /// </summary>
            [VertexField(Semantic.Position)] public Vector2 Location;
        }
    }
}
