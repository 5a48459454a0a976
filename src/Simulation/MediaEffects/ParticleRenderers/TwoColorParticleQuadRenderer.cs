/*
 * Quad particle renderer that draws TwoColorParticleGeometry, adding a second color stream to the
 * standard quad arrays. PreUpdateGeometry lets the base class size its arrays first and then sizes
 * Color2Quads to the particle count. DrawGeometryImpl submits all seven arrays interleaved for the
 * first count particles.
 */
using System;
using Halfling.Developer;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Particles;
using Halfling.Particles.Renderers;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType("TwoColorQuadRenderer")]
	internal class TwoColorParticleQuadRenderer : StandardParticleQuadRenderer<TwoColorParticleGeometry>
	{
		/// <summary>
		/// Particle data ID for the second color; it defaults to the stream named color2.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable(Name = "Color2 (In, Color)")]
		public ParticleDataID Color2In { get; set; } = ParticleDataID.Allocate("color2");

		protected override TwoColorParticleGeometry CreateGeometry(GraphicsManager gfx, Int32 count)
		{
			return new TwoColorParticleGeometry();
		}

		protected override void PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TwoColorParticleGeometry geometry)
		{
			base.PreUpdateGeometry(gfx, state, geometry);
			// Sized to the full particle count, like the base arrays, so DrawInterleaved can read
			// every array over the same 0..count range.
			UpdateGraphicsArray(gfx, ref geometry.Color2Quads, state.ParticleCount, false);
		}

		protected override void DrawGeometryImpl(GraphicsManager gfx, ParticleSystemState state, TwoColorParticleGeometry geometry, Int32 count)
		{
			gfx.DrawInterleaved(geometry.CenterQuads,
				geometry.ScaleQuads,
				geometry.RotQuads,
				geometry.ColorQuads,
				geometry.UvQuads,
				geometry.OffsetQuads,
				geometry.Color2Quads,
				0, count);
		}
	}
}
