using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Backgrounds
{
	/// <summary>
	/// One background object as drawn by the <see cref="BackgroundRenderer"/>: a quad of two
	/// triangles, 0-1-2 and 1-3-2, over its four corners.
	/// </summary>
	[CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(Vertex), 0, 1, 2, 1, 3, 2)]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	struct BGQuad
	{
		public Vertex V1;
		public Vertex V2;
		public Vertex V3;
		public Vertex V4;

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct Vertex
		{
			/// <summary>
			/// X and Y in the region, Z the object's distance behind the play plane, which sets its
			/// parallax.
			/// </summary>
			[VertexField(Semantic.Position, 0)] public Vector3 Position;
			[VertexField(Semantic.Color, 0)] public Color Color;
			[VertexField(Semantic.TextureCoordinate, 0)] public Vector2 TextureUV;
		}
	}
}
