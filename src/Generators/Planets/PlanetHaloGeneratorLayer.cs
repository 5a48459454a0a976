/*
 * Defines a halo layer whose texture is the planet's width by 128 pixels, wraps vertically and
 * samples bilinearly. On top of the texture layer's constants, it passes the halo widths and
 * animation speed to the shader. Its rules start with no texture layers and a white base colour,
 * and take the default halo material when planet rules are loaded.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Generators.Textures;
using Halfling.Developer.Editing;

namespace Garvetix.Generators.Planets
{
	class PlanetHaloGeneratorLayer : PlanetTextureGeneratorLayer
	{
		public new PlanetHaloGeneratorLayerRules Rules => (PlanetHaloGeneratorLayerRules)base.Rules;

		/// <summary>
		/// The planet size reaches here without the doubling the plain texture layer applies, so a
		/// 256-wide planet gives a 256x128 texture.
		/// </summary>
		public PlanetHaloGeneratorLayer(PlanetHaloGeneratorLayerRules rules, IntVector2 planetPixelSize, uint seed, IDictionary<string, Halfling.Performance.Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
			: base(rules, new IntVector2(planetPixelSize.X, 128), seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode)
		{
			if (cancellationToken.IsCancellationRequested)
				return;
			// Set after the base constructor, so bilinear sampling replaces any overrideSampleMode
			// for the colour texture; skipped on cancellation.
			_tex.VMode = TextureUVMode.Repeat;
			_tex.SampleMode = TextureSampleMode.Bilinear;
		}

		protected override void SetMaterial(Time time, float planetSpin)
		{
			base.SetMaterial(time, planetSpin);
			// Both widths are divided by the layer's Scale; with the defaults, 0.1 / 0.9 ≈ 0.111.
			App.Graphics.SetFloat(ShaderConstantIDs.HaloOuterWidth, Rules.OuterThickness / Rules.Scale);
			App.Graphics.SetFloat(ShaderConstantIDs.HaloInnerWidth, Rules.InnerThickness / Rules.Scale);
			App.Graphics.SetFloat(ShaderConstantIDs.HaloAnimateSpeed, Rules.AnimateSpeed);
		}
	}

	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "HaloGenerator"), ReflectiveEditing(Explicit = true)]
	class PlanetHaloGeneratorLayerRules : PlanetTextureGeneratorLayerRules
	{
		[Serialize(Optional = true), Editable]
		public float OuterThickness { get; set; } = 0.1f;
		[Serialize(Optional = true), Editable]
		public float InnerThickness { get; set; } = 0.1f;
		[Serialize(Optional = true), Editable]
		public float AnimateSpeed { get; set; } = 1.0f;

		public PlanetHaloGeneratorLayerRules()
		{
			Material = GameApp.Rules.Planets != null ? new Material(GameApp.Rules.Planets.DefaultHaloMaterial) : null;
			// Clears the Perlin layer the base constructor added, so a halo without layers of its
			// own gets a 1x1 texture built from this white base.
			Generator.Layers.Clear();
			Generator.BaseColor = IntColor.White;
		}

		protected override Planets.PlanetLayer CreatePlanetLayerImpl(IntVector2 planetPixelSize, uint seed, IDictionary<string, Halfling.Performance.Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
		{
			return new PlanetHaloGeneratorLayer(this, planetPixelSize, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode);
		}
	}
}
