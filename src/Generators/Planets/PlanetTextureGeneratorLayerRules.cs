/*
 * Rules for a textured layer: a colour generator, a normals generator and a material copied from
 * the default planet material when planet rules are loaded.
 */
using System.Collections.Generic;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;
using Garvetix.Generators.Textures;

namespace Garvetix.Generators.Planets
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "TextureGenerator"), ReflectiveEditing(Explicit = true)]
	class PlanetTextureGeneratorLayerRules : PlanetLayerRules
	{
		[Serialize(ReadContentOnly = true, Optional = true), Editable]
		public TextureGenerator Generator { get; } = new TextureGenerator();
		[Serialize(ReadContentOnly = true, Optional = true), Editable]
		public TextureGenerator NormalsGenerator { get; } = new TextureGenerator();
		[Serialize, Editable]
		public Material Material { get; set; } = GameApp.Rules.Planets != null ? new Material(GameApp.Rules.Planets.DefaultPlanetMaterial) : null;

		public PlanetTextureGeneratorLayerRules()
		{
			// The 8 by 4 noise grid has the same 2:1 shape as the doubled-width texture built
			// below.
			Generator.Layers.Add(new PerlinTextureLayer { PerlinNoise = { GridSize = new IntVector2(8, 4), Repeat = new IntVector2(8, 0) } });
			Generator.SampleMode = TextureSampleMode.Bilinear;
			NormalsGenerator.BaseColor = new Halfling.Graphics.IntColor(127, 127, 255, 255);
			NormalsGenerator.SampleMode = TextureSampleMode.Bilinear;
		}

		protected override Planets.PlanetLayer CreatePlanetLayerImpl(IntVector2 planetPixelSize, uint seed, IDictionary<string, Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
		{
			// The size is a value copy, so doubling X (256x256 to 512x256) leaves the caller's
			// value untouched and matches the heightmap size Planet generates.
			planetPixelSize.X *= 2;
			return new PlanetTextureGeneratorLayer(this, planetPixelSize, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode);
		}
	}
}
