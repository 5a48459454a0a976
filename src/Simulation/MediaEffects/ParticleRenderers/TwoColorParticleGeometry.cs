/*
 * Extends the standard particle geometry with one more vertex array that holds a second color for
 * each quad's four corners.
 */
using Halfling;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Renderers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers
{
	internal class TwoColorParticleGeometry : StandardParticleGeometry
	{
		public GraphicsArray<Color2Quad> Color2Quads;

		public override void Dispose()
		{
			base.Dispose();
			// The array may be unset, so it is disposed only when present, after the base arrays.
			if (Color2Quads != null) Color2Quads.Dispose();
		}

		/// <summary>
		/// The four vertices form two triangles, with indices 0,1,2 and 1,3,2, which share the edge
		/// between vertices 1 and 2.
		/// </summary>
		[CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(Color2Vert), 0, 1, 2, 1, 3, 2)]
		public struct Color2Quad
		{
			public Color2Vert V1;
			public Color2Vert V2;
			public Color2Vert V3;
			public Color2Vert V4;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public Color2Quad(Color color2)
			{
				V1.Color2 = color2;
				V2.Color2 = color2;
				V3.Color2 = color2;
				V4.Color2 = color2;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct Color2Vert
		{
			[VertexField(Semantic.TexCoord0, 1)]
			public Color Color2;
		}
	}
}
