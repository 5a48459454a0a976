/*
 * Defines a ring layer whose texture size comes from its rules rather than from the planet, and
 * which draws a tilt and an angle from the layer seed when built. Its SetMaterial adds to the
 * texture layer's constants the ring width, the tilt's sine and cosine, and a shadow radius and
 * penumbra divided by the layer's Scale. Its rules default to the ring material when planet rules
 * are loaded.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Generators.Textures;
using Halfling.Developer.Editing;

namespace Garvetix.Generators.Planets
{
	class PlanetRingGeneratorLayer : PlanetTextureGeneratorLayer
	{
		private readonly float _tilt;
		private readonly float _angle;

		public new PlanetRingGeneratorLayerRules Rules => (PlanetRingGeneratorLayerRules)base.Rules;

		public PlanetRingGeneratorLayer(PlanetRingGeneratorLayerRules rules, IntVector2 resolution, uint seed, IDictionary<string, Halfling.Performance.Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
			: base(rules, resolution, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode)
		{
			// Skips the random draws when cancelled, leaving tilt and angle at zero.
			if (cancellationToken.IsCancellationRequested)
				return;
			// This is the same seed the base constructor used, so Tilt and Angle are fixed per
			// planet. _angle is drawn after _tilt from one generator, so swapping these lines
			// changes both values for a given seed.
			var rand = new FastRand((ulong)seed);
			_tilt = (float)rand.Angle(rules.Tilt);
			_angle = (float)rand.Angle(rules.Angle);
		}

		protected override void SetMaterial(Time time, float planetSpin)
		{
			// Computed from the stored tilt on each call, so the shader receives a precomputed
			// sine and cosine.
			Mathx.SinCos(_tilt, out var sinTilt, out var cosTilt);
			base.SetMaterial(time, planetSpin);
			App.Graphics.SetFloat(ShaderConstantIDs.RingWidth, Rules.RingThickness);
			App.Graphics.SetFloat(ShaderConstantIDs.SinTilt, sinTilt);
			App.Graphics.SetFloat(ShaderConstantIDs.CosTilt, cosTilt);
			// Divided by Scale like the halo widths; with the defaults, 0.9 / 0.9 gives 1 and 0.3
			// / 0.9 ≈ 0.333.
			App.Graphics.SetFloat(ShaderConstantIDs.ShadowSphereRadius, Rules.ShadowSphereRadius / Rules.Scale);
			App.Graphics.SetFloat(ShaderConstantIDs.ShadowLightRadius, Rules.Penumbra / Rules.Scale);
		}
	}

	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "RingGenerator"), ReflectiveEditing(Explicit = true)]
	class PlanetRingGeneratorLayerRules : PlanetTextureGeneratorLayerRules
	{
		[Serialize(Optional = true), Editable]
		public float RingThickness { get; set; } = 0.2f;
		/// <summary>
		/// Defaults to 1 by 128 pixels and is passed on as the texture size unchanged.
		/// </summary>
		[Serialize(Optional = true), Editable]
		public IntVector2 Resolution { get; set; } = new IntVector2(1, 128);
		/// <summary>
		/// Cast from a single 45 degree angle, whereas Angle below spans 0 to 360 degrees.
		/// </summary>
		[Serialize(Optional = true), Editable]
		public Range<Angle> Tilt { get; set; } = (Range<Halfling.Geometry.Angle>)Halfling.Geometry.Angle.FromDegrees(45);
		[Serialize(Optional = true), Editable]
		public Range<Angle> Angle { get; set; } = new Range<Halfling.Geometry.Angle>((Halfling.Geometry.Angle)0f, Halfling.Geometry.Angle.ThreeSixty);
		[Serialize(Optional = true), Editable]
		public float ShadowSphereRadius { get; set; } = 0.9f;
		[Serialize(Optional = true), Editable]
		public float Penumbra { get; set; } = 0.3f;

		public PlanetRingGeneratorLayerRules()
		{
			Material = GameApp.Rules.Planets != null ? new Material(GameApp.Rules.Planets.DefaultRingMaterial) : null;
		}

		protected override Planets.PlanetLayer CreatePlanetLayerImpl(IntVector2 planetPixelSize, uint seed, IDictionary<string, Halfling.Performance.Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
		{
			return new PlanetRingGeneratorLayer(this, Resolution, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode);
		}
	}
}
