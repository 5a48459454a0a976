/*
 * Builds a layer from two generated textures, colour and normals, bound into a private copy of the
 * rules' material, and sets that material when drawing. Cancellation after either generation
 * returns early and leaves the later fields unset. Dispose frees both textures and nulls them, so
 * a second call does nothing.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Timing;

namespace Garvetix.Generators.Planets
{
	class PlanetTextureGeneratorLayer : PlanetLayer
	{
		protected Texture _tex;
		protected Texture _normals;
		protected readonly Material _mat;

		public new PlanetTextureGeneratorLayerRules Rules => (PlanetTextureGeneratorLayerRules)base.Rules;

		public PlanetTextureGeneratorLayer(PlanetTextureGeneratorLayerRules rules, IntVector2 textureSize, uint seed, IDictionary<string, Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
			: base(rules, seed)
		{
			// A generator with no layers gets a 1x1 texture instead of a full-size one.
			var size = rules.Generator.Layers.Count > 0 ? textureSize : IntVector2.One;
			_tex = rules.Generator.Generate(size, seed, cancellationToken, multiThreaded, heightmaps: heightmaps);
			if (cancellationToken.IsCancellationRequested)
				return;
			// Only horizontal wrapping is set here; subclasses such as the halo change the
			// vertical mode themselves.
			_tex.UMode = TextureUVMode.Repeat;
			var nSize = rules.NormalsGenerator.Layers.Count > 0 ? textureSize : IntVector2.One;
			_normals = rules.NormalsGenerator.Generate(nSize, seed, cancellationToken, multiThreaded, heightmaps: heightmaps);
			if (cancellationToken.IsCancellationRequested)
				return;
			_normals.UMode = TextureUVMode.Repeat;
			if (overrideSampleMode != null)
			{
				_tex.SampleMode = overrideSampleMode.Value;
				_normals.SampleMode = overrideSampleMode.Value;
			}
			// This copy lets each layer bind its own textures without changing the shared rules
			// material.
			_mat = new Material(rules.Material);
			_mat.Texture = _tex;
			(_mat.ShaderConstants ??= new ShaderConstantCollection()).Add(ShaderConstantIDs.NormalsTexture, ShaderConstantType.Texture, _normals);
		}

		public override void Dispose()
		{
			base.Dispose();
			_tex?.Dispose();
			_tex = null;
			_normals?.Dispose();
			_normals = null;
		}

		protected override void SetMaterial(Time time, float planetSpin)
		{
			base.SetMaterial(time, planetSpin);
			// Spin and shading constants are set before the material is applied.
			App.Graphics.SetToMaterial(_mat);
		}
	}
}
