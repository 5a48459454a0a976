/*
 * Builds a planet's drawable layers from a style and a seed, then draws them each frame. The
 * constructor first fills a shared dictionary of named heightmaps. It then asks each layer's rules
 * to build a layer that may read those heightmaps, either in parallel or one after another. Both
 * steps stop early on cancellation and leave the planet with no layers. Disabled or chance-skipped
 * layers are dropped, and the rest keep their style order, which Draw relies on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Generators.Textures;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Timing;

namespace Garvetix.Generators.Planets
{
	class Planet : IDisposable
	{
		/// <summary>
		/// Per-planet rotation rate passed to every layer; it stays zero when the constructor
		/// returns early.
		/// </summary>
		private readonly float _spin;
		private readonly List<PlanetLayer> _layers = new List<PlanetLayer>();

		public Planet(PlanetStyleRules style, IntVector2 planetPixelSize, uint seed, CancellationToken cancellationToken = default, bool multiThreaded = true, TextureSampleMode? overrideSampleMode = null, float spinFactor = 1)
		{
			if (style == null) throw new ArgumentNullException(nameof(style));
			// In no-planets mode the planet stays empty, so Draw sets its shader constants but
			// draws nothing.
			if (GameApp.IsNoPlanetsMode)
				return;
			// Concurrent heightmap tasks write to this, hence the lock below. A later generator
			// with the same Name replaces an earlier one, and in parallel runs which one wins is
			// not fixed.
			var heightmaps = new Dictionary<string, Fast2DArray<float>>();
			// Indexed by rule position so the final order matches style.Layers whatever order
			// parallel tasks finish in; each slot is written by one iteration only.
			var layers = new PlanetLayer[style.Layers.Count];
			void generateHeightmap(int i)
			{
				var gen = style.HeightMaps[i];
				if (gen == null || !gen.Enabled)
					return;
				var size = planetPixelSize;
				// Heightmaps are twice as wide as the planet, so 256x256 becomes 512x256, the same
				// size plain texture layers are built at.
				size.X *= 2;
				lock (heightmaps)
					heightmaps[gen.Name] = gen.Generate(size, seed, cancellationToken, multiThreaded);
			}
			void generateLayer(int i)
			{
				var rules = style.Layers[i];
				if (rules == null || !rules.Enabled)
					return;
				var layer = rules.CreatePlanetLayer(planetPixelSize, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode);
				layers[i] = layer;
			}
			{
				if (multiThreaded)
				{
					var options = new ParallelOptions { CancellationToken = cancellationToken };
					// A cancel makes Parallel.For throw OperationCanceledException; it is caught so
					// the check below disposes the layers already built and leaves the planet empty.
					try
					{
						Parallel.For(0, style.HeightMaps.Count, options, generateHeightmap); // precompute heightmaps
						if (cancellationToken.IsCancellationRequested)
							return;
						Parallel.For(0, style.Layers.Count, options, generateLayer); // create layers
					}
					catch (OperationCanceledException)
					{
					}
				}
				else
				{
					for (int i = 0; i < style.HeightMaps.Count; i++)
					{
						generateHeightmap(i); // precompute heightmaps
						if (cancellationToken.IsCancellationRequested)
							return;
					}
					for (int i = 0; i < style.Layers.Count; i++)
					{
						generateLayer(i); // create layers
						if (cancellationToken.IsCancellationRequested)
						{
							Array.ForEach(layers, layer => layer?.Dispose());
							return;
						}
					}
				}
				if (cancellationToken.IsCancellationRequested)
				{
					Array.ForEach(layers, layer => layer?.Dispose());
					return;
				}
			}
			// Skipped or disabled rules leave null slots, which are dropped here.
			foreach (var layer in layers)
			{
				if (layer != null)
					_layers.Add(layer);
			}

			var rand = new FastRand((ulong)seed);
			// The magnitude is drawn from style.Spin, the sign is picked at random, and the result
			// is scaled. For example, 0.004 with a false Boolean and spinFactor 2 gives -0.008.
			_spin = rand.Single(style.Spin) * (rand.Boolean() ? 1 : -1) * spinFactor;
		}

		public void Dispose()
		{
			foreach (var layer in _layers)
				layer.Dispose();
			_layers.Clear();
		}

		public void Draw(RotRect rr, Vector3 lightNormal, Time time, Color? colorScale = null)
		{
			// Turns the light's XY by minus the rectangle's rotation, expressing the light in the
			// rectangle's own frame before the rotated quads are drawn.
			var xyRotated = lightNormal.XY.RotateAroundOrigin(-(float)rr.Rotation);
			lightNormal = new Vector3(ref xyRotated, lightNormal.Z);
			App.Graphics.SetVector3(ShaderConstantIDs.LightNormal, lightNormal);
			App.Graphics.SetFloat(ShaderConstantIDs.PlanetTime, (float)time);
			// Backs are drawn first in reverse order, then fronts in forward order, so the first
			// layer's back is the last back drawn and its front is the first front drawn.
			for (int i = _layers.Count - 1; i >= 0; i--)
				_layers[i].DrawBack(rr, time, _spin, colorScale ?? Color.White);
			for (int i = 0; i < _layers.Count; i++)
				_layers[i].Draw(rr, time, _spin, colorScale ?? Color.White);
		}
	}
}
