/*
 * Draws the background for one style and seed as a scene component, keeping separate GPU caches
 * for the main view and the miniview. The constructor sets up one region map per object and, when
 * the style has one, a static texture generated from the seed. Each Draw picks the cache for the
 * view being drawn. When animation is on and the scene is undimmed and not a miniview, it draws
 * live; otherwise it renders into a full-viewport target whenever
 * UpdateOrCreateFullViewportRenderTarget returns true, then draws that target over the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Scene2D;

namespace Garvetix.Backgrounds
{
	partial class BackgroundRenderer : SceneComponent, IDisposable
	{
		public BackgroundStyleRules Rules { get; }
		public BackgroundKey Key => new(Rules.ID, _randSeed);
		public Vector2 Offset { get; set; }

		readonly IBackgroundScene _scene;
		readonly Dictionary<IntVector2, BackgroundRegion>[] _regions;

		readonly Texture? _bgTexture;
		readonly Direction _bgTextureRot;

		readonly ulong _randSeed;

		readonly FastRand _rand = new();

		public BackgroundRenderer(IBackgroundScene scene, BackgroundStyleRules rules, ulong seed, int bucket)
		{
			_scene = scene;
			_randSeed = seed;

			Rules = rules ?? throw new ArgumentNullException(nameof(rules));
			RenderBucket = bucket;
			RenderLayer = 3;

			// One region map per entry in the style's Objects, in the same order.
			_regions = new Dictionary<IntVector2, BackgroundRegion>[rules.Objects.Length];
			for (int i = 0; i < _regions.Length; i++)
				_regions[i] = new();

			if (rules.StaticBackgroundTexture != null)
			{
				// The cast keeps only the low 32 bits of the seed, while the rotation below comes
				// from a FastRand on the full seed; both follow from the seed alone.
				_bgTexture = rules.StaticBackgroundTexture.Generate(GameApp.Rules.Game.Backgrounds.StaticBackgroundTextureSize,
						(uint)seed, true, 1, default(CompressionFormat), default(PerformanceMode), null);
				_bgTexture.UVMode = TextureUVMode.Mirror;
				var dirRand = new FastRand(seed);
				_bgTextureRot = dirRand.Direction();
			}
		}

		//-------------------------------------------------------------------------

		private class StateCache : IDisposable
		{
			public readonly GraphicsArray<BGQuad>[] Quads;
			public readonly IntRect?[] CurCells;

			public RenderTarget? StaticBackground;

			public StateCache(int objectCount)
			{
				Quads = new GraphicsArray<BGQuad>[objectCount];
				CurCells = new IntRect?[objectCount];
			}

			public void Dispose()
			{
				for (int i = 0; i < Quads.Length; i++)
				{
					Quads[i]?.Dispose();
				}

				StaticBackground?.Dispose();
			}
		}

		StateCache? _mainState;
		StateCache? _miniviewState;

		public void Dispose()
		{
			_mainState?.Dispose();
			_miniviewState?.Dispose();
			_bgTexture?.Dispose();
		}

		//-------------------------------------------------------------------------

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			BackgroundRenderer.StateCache state;
			// A null scene fails this pattern and uses the main cache; it also fails the pattern
			// below, so it is never animated.
			if (_scene is { IsRenderingMiniview: true })
			{
				state = InitStateCache(ref _miniviewState, camera);
			}
			else
			{
				state = InitStateCache(ref _mainState, camera);
			}
			
			var animate = Settings.AnimateBackgrounds && _scene is
			{
				IsRenderingMiniview: false,
				BackgroundDimOpacity: <= 0,
			};

			// The live path drops any cached static target, so switching back to static mode
			// builds a fresh one.
			if (animate)
			{
				if (state.StaticBackground != null)
				{
					state.StaticBackground.Dispose();
					state.StaticBackground = null;
				}

				DrawBackground(state, viewport, camera, viewRect);
			}
			else
			{
				if (App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref state.StaticBackground))
				{
					using (App.Graphics.PushRenderTarget(state.StaticBackground))
					using (App.Graphics.PushViewport())
						DrawBackground(state, viewport, camera, viewRect);
				}

				// The quad from (-1,-1) with size 2 spans -1 to 1 on both axes, covering the whole
				// viewport.
				using (App.Graphics.PushTransform(Matrix.YFlip))
				{
					App.Graphics.SetToMaterial(state.StaticBackground);
					App.Graphics.Draw(new Quad(new(-1f, -1f, 2, 2)));
				}
			}
		}

		//-------------------------------------------------------------------------

		StateCache InitStateCache([NotNull] ref StateCache? state, SceneCamera camera)
		{
			// Creates the cache on first use for that view and stores it through the ref, so later
			// draws reuse its quads and render target.
			return state ??= new StateCache(Rules.Objects.Length);
		}

		//-------------------------------------------------------------------------
	}

	class BackgroundRegion
	{
		public BGQuad[] Quads { get; }
	}
}
