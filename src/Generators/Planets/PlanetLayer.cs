/*
 * Base for one drawable planet layer. It keeps its rules and draws a random per-layer spin at
 * construction. Draw sets shader constants, draws one rotated quad, then calls UnsetMaterial;
 * subclasses extend SetMaterial and UnsetMaterial, and DrawBack does nothing here.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Timing;

namespace Garvetix.Generators.Planets
{
	abstract class PlanetLayer : IDisposable
	{
		public PlanetLayerRules Rules { get; }
		private readonly float _layerSpin;

		protected PlanetLayer(PlanetLayerRules rules, uint seed)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			Rules = rules;
			// The seed arriving here has already been XORed with rules.Seed, so LayerParamsSeed
			// varies the spin without changing that seed.
			var rand = new FastRand((ulong)(seed ^ rules.LayerParamsSeed));
			_layerSpin = rand.Single(rules.LayerSpin) * (rand.Boolean() ? 1 : -1);
		}

		public virtual void Dispose()
		{
		}

		/// <summary>
		/// Draws the layer's material over the planet's rectangle, scaled about its centre by the
		/// layer's Scale and turned with it.
		/// </summary>
		public virtual void Draw(RotRect rect, Time time, float planetSpin, Color colorScale)
		{
			SetMaterial(time, planetSpin);
			Vector2 center = rect.Center;
			// Half of the rectangle's size times Scale; with Scale 0.9, a 100-wide rectangle gives
			// a 90-wide quad.
			Vector2 halfSize = rect.Size * (Rules.Scale / 2);
			var vertex = new Vector2P2C4(center - halfSize, center + halfSize, colorScale);
			vertex.Rotate(rect.Rotation, center);
			App.Graphics.Draw(vertex);
			UnsetMaterial();
		}

		public virtual void DrawBack(RotRect rect, Time time, float planetSpin, Color colorScale)
		{
		}

		protected virtual void SetMaterial(Time time, float planetSpin)
		{
			// Total spin is the planet's rate plus this layer's own signed offset.
			App.Graphics.SetFloat(ShaderConstantIDs.Spin, planetSpin + _layerSpin);
			App.Graphics.SetFloat(ShaderConstantIDs.DiffuseDarkness, Rules.InvertDarkness ? -Rules.DiffuseDarkness : Rules.DiffuseDarkness);
			App.Graphics.SetFloat(ShaderConstantIDs.DiffuseDarknessExponent, Rules.DarknessExponent);
			App.Graphics.SetFloat(ShaderConstantIDs.SpecularStrength, Rules.SpecularStrength);
			App.Graphics.SetFloat(ShaderConstantIDs.SpecularShine, Rules.SpecularShine);
		}

		protected virtual void UnsetMaterial()
		{
		}
	}
}
