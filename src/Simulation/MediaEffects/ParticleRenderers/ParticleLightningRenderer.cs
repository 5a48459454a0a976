/*
 * Renders each particle as a lightning bolt between a source and a destination location read from
 * particle data streams. The geometry object holds nothing, and the allocate, delete and update
 * hooks do nothing, so all the work happens in DrawGeometry. Each frame it reads the required
 * location streams and the optional scale, color, UV, time and seed streams, then calls DrawBolt
 * once per particle with that particle's values or fixed defaults.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Developer;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Particles;
using Halfling.Particles.Renderers;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType("LightningRenderer")]
	internal partial class ParticleLightningRenderer : BaseParticleRenderer<Object>
	{
		/// <summary>
		/// Both location streams are read without a null check in DrawGeometry, so every particle
		/// must carry Vector2 data under these IDs.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable(Name = "Source Location (In, Vector2)")]
		public ParticleDataID SourceLocationIn { get; set; } = ParticleDataID.Allocate("source_location");
		[Serialize(Optional = true)]
		[Editable(Name = "Dest Location (In, Vector2)")]
		public ParticleDataID DestLocationIn { get; set; } = ParticleDataID.Allocate("dest_location");

		[Serialize(Optional = true)]
		public ISprite LineSprite;
		[Serialize(Optional = true)]
		[Editable(Name = "Distance Per Segment")]
		public float DistPerSegment { get; set; } = 1;
		[Serialize(Optional = true)]
		[Editable(Name = "X Offset Perlin Noise")]
		public PerlinNoise1D XOffsetPerlin { get; set; } = new PerlinNoise1D();
		[Serialize(Optional = true)]
		[Editable(Name = "Y Offset Perlin Noise")]
		public PerlinNoise1D YOffsetPerlin { get; set; } = new PerlinNoise1D();
		[Serialize(Optional = true)]
		public Range<float> LineThickness;
		[Serialize(Optional = true)]
		[Editable(Name = "Bulge Exponent")]
		public float BulgeExponent { get; set; } = 1;
		[Serialize(Optional = true)]
		public bool EnableLightningShaderAnimation;

        /// <summary>
        /// The nullable stream IDs below are optional; when one is unset, DrawGeometry uses the
        /// same default value for every particle.
        /// </summary>
        [Serialize(Optional = true)]
        [Editable(Name = "Scale (In, Float)", Nullable = true)]
        public ParticleDataID? ScaleIn { get; set; }
		[Serialize(Optional = true)]
		[Editable(Name = "Color (In, Color)", Nullable = true)]
		public ParticleDataID? ColorIn { get; set; }
		[Serialize(Optional = true)]
		[Editable(Name = "UV Rect (In, Vector4)", Nullable = true)]
		public ParticleDataID? UVRectIn { get; set; }
		[Serialize(Optional = true)]
		[Editable(Name = "Time (In, Float)")]
		public ParticleDataID? TimeIn { get; set; }
		[Serialize(Optional = true)]
		[Editable(Name = "Seed (In, Int)")]
		public ParticleDataID? SeedIn { get; set; }

		/// <summary>
		/// Returns an empty object; the renderer keeps no per-particle buffers between frames, so
		/// count is ignored.
		/// </summary>
		protected override Object CreateGeometry(GraphicsManager gfx, Int32 count)
		{
			return new Object();
		}

		protected override void AllocateGeometry(Object geometry, Int32 count)
		{
		}

		protected override void DeleteGeometry(Object geometry, Int32 startIndex, Int32 count, ParticleDeleteMode deleteMode)
		{
		}

		protected override void UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, Object geometry, Int32 startIndex, Int32 count)
		{
		}

		protected unsafe override void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, Object geometry, Int32 count)
		{
			Vector2* sourceLocations = (Vector2*)state.GetParticleData(SourceLocationIn, ParticleDataType.Vector2);
			Vector2* destLocations = (Vector2*)state.GetParticleData(DestLocationIn, ParticleDataType.Vector2);

			// Each optional pointer stays null when its ID is unset, and the loop below checks
			// that per particle.
			Rect* uvRects = (Rect*)(UVRectIn == null ? null : (Rect*)state.GetParticleData(UVRectIn.Value, ParticleDataType.Rect));

			Single* scales = (Single*)(ScaleIn == null ? null : state.GetParticleData(ScaleIn.Value, ParticleDataType.Float));
			Color* colors = (Color*)(ColorIn == null ? null : state.GetParticleData(ColorIn.Value, ParticleDataType.Color));

			Single* times = (Single*)(TimeIn == null ? null : state.GetParticleData(TimeIn.Value, ParticleDataType.Float));
			// Seeds are requested as Int32 data and read through a UInt32 pointer, reusing the
			// same bits as an unsigned value.
			UInt32* seeds = (UInt32*)(SeedIn == null ? null : state.GetParticleData(SeedIn.Value, ParticleDataType.Int32));

			for (Int32 i = 0; i < count; ++i)
			{
				// Defaults are scale 1, white, the full texture rect from 0,0 to 1,1, time 0 and
				// seed 0.
				Single scale = scales == null ? 1 : scales[i];
				Color color = colors == null ? Color.White : colors[i];
				Rect uvRect = uvRects == null ? new Rect(0, 0, 1, 1) : uvRects[i];

				Single time = times == null ? 0 : times[i];
				UInt32 seed = seeds == null ? 0 : seeds[i];

				DrawBolt(gfx, sourceLocations[i], destLocations[i], scale, color, uvRect, time, seed);
			}
		}
	}
}
