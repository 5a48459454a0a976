/*
 * Sets up and drives the simulation's layered 2D rendering. It builds the background, shroud, grid
 * and ship-stage renderers, then registers render hooks at fixed numeric slots whose callbacks
 * capture the background, send fog overlays into that capture, move drawing into and out of a
 * resolution-scale target, and composite a light buffer. The main view and the miniview each own a
 * parallel set of render targets, and IsRenderingMiniview picks which set the properties and hooks
 * use, so it must be set before a view is drawn. DrawSightCircles fills the sight mask from the
 * local player's sight circles, and OnCullOutOfSight hides mid-layer objects outside them.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using Garvetix.Backgrounds;
using Garvetix.GalaxyMap;
using Garvetix.Simulation.Doodads;
using Garvetix.Ships;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
	partial class SimRenderManager : SimComponent
	{
		/// <summary>
		/// Target that OnEndResScale2 binds again once the scaled scene is composited; it is set to
		/// null right after use, so each value serves only one pass.
		/// </summary>
		private RenderTarget _mainRenderTarget;
		private RenderTarget _sightMask;
		private RenderTarget _miniviewSightMask;
		private RenderTarget _stencilTarget;
		private RenderTarget _miniviewStencilTarget;
		private RenderTarget _normalsTarget;
		private RenderTarget _miniviewNormalsTarget;
		private RenderTarget _diffuseTarget;
		private RenderTarget _miniviewDiffuseTarget;
		private RenderTarget _lightBuffer;
		private RenderTarget _miniviewLightBuffer;
		private RenderTarget _roofDecalsTarget;
		private RenderTarget _miniviewRoofDecalsTarget;
		private RenderTarget _capturedBackground;
		private RenderTarget _miniviewCapturedBackground;
		private RenderTarget _regularResTarget;
		private RenderTarget _miniviewRegularResTarget;
		private RenderTarget _resScaleTarget;
		private RenderTarget _miniviewResScaleTarget;
		/// <summary>
		/// Single slot holding the target that was bound when fog overlays began, so begin and end
		/// must come in pairs; a nested begin would overwrite it.
		/// </summary>
		private RenderTarget _restoreRenderTarget;
		/// <summary>
		/// Draws a filled white disk (inner radius 0) for the solid core of each sight circle; Max
		/// blending keeps the brightest value where circles overlap instead of adding them.
		/// </summary>
		private readonly CircleRenderer _innerSightCircleRenderer;
		/// <summary>
		/// Draws the soft rim, fading from white on the inside to zero on the outside; its inner
		/// radius and thickness are set per circle in DrawSightCircles.
		/// </summary>
		private readonly CircleRenderer _outerSightCircleRenderer;
		private readonly Vector3 _defaultLightNormal;
		/// <summary>
		/// The scaling passes check it in two ways: the first-stage passes run only when it is
		/// above 1, while OnEndResScale2 runs whenever it is not exactly 1, which includes values
		/// below 1.
		/// </summary>
		private float _resMultiplier;

		public SimRules Rules { get { return Sim.Rules; } }

		[Editable] public BackgroundRenderer Background { get; private set; }
		[Editable] public ShroudRenderer Shroud { get; }
		[Editable] public GridRenderer Grid { get; }
		public ShipStageRenderer ShipLowestStage { get; }
		public ShipStageRenderer ShipLowerStage { get; }
		public ShipStageRenderer ShipCrewStage { get; }
		public ShipStageRenderer ShipUpperStage { get; }
		public ShipStageRenderer ShipIndicatorsStage { get; }

		public RenderHook UnderlayHook { get; }
		public RenderHook OverlayHook { get; }

		/// <summary>
		/// Each target property returns the miniview or the main-view field depending on
		/// IsRenderingMiniview, so the two views never share or overwrite each other's buffers.
		/// </summary>
		[Editable] public RenderTarget SightMask { get { return IsRenderingMiniview ? _miniviewSightMask : _sightMask; } }
		[Editable] public RenderTarget StencilTarget { get { return IsRenderingMiniview ? _miniviewStencilTarget : _stencilTarget; } }
		[Editable] public RenderTarget NormalsTarget { get { return IsRenderingMiniview ? _miniviewNormalsTarget : _normalsTarget; } }
		[Editable] public RenderTarget DiffuseTarget { get { return IsRenderingMiniview ? _miniviewDiffuseTarget : _diffuseTarget; } }
		[Editable] public RenderTarget LightBuffer { get { return IsRenderingMiniview ? _miniviewLightBuffer : _lightBuffer; } }
		[Editable] public RenderTarget RoofDecalsTarget { get { return IsRenderingMiniview ? _miniviewRoofDecalsTarget : _roofDecalsTarget; } }
		[Editable] public RenderTarget CapturedBackground { get { return IsRenderingMiniview ? _miniviewCapturedBackground : _capturedBackground; } }

		/// <summary>
		/// Roofs are hidden only while the ship GUI shows interiors; with no Game the fallback
		/// false makes this true.
		/// </summary>
		public bool ShowRoofs { get { return !(Game?.Gui.ShipGui.IsShowingShipInteriors ?? false); } }
		public bool IsRenderingMiniview { get; set; }
		private readonly List<ILightSource> _lightSources = new List<ILightSource>();
		/// <summary>
		/// Per-frame overrides, emptied by OnAfterShipsDraw after the upper ship stage draws, so
		/// callers must add entries again each frame before ships render.
		/// </summary>
		public Dictionary<Ship, bool> ForceShowRoofs { get; } = new Dictionary<Ship, bool>();
		public SimRenderManager(SimRoot sim, BackgroundKey? backgroundKey, Vector3 defaultLightNormal, MapNode mapNode)
			: base(sim)
		{
			_defaultLightNormal = defaultLightNormal;

			_innerSightCircleRenderer = new CircleRenderer();
			_innerSightCircleRenderer.QuadCount = 256;
			_innerSightCircleRenderer.TargetBlendMode = TargetBlendMode.Max;
			_innerSightCircleRenderer.VertexColor = Color.White;
			_innerSightCircleRenderer.InnerRadius = 0;

			_outerSightCircleRenderer = new CircleRenderer();
			_outerSightCircleRenderer.QuadCount = 256;
			_outerSightCircleRenderer.TargetBlendMode = TargetBlendMode.Max;
			_outerSightCircleRenderer.InnerVertexColor = Color.White;
			_outerSightCircleRenderer.OuterVertexColor = Color.Zero;
			_outerSightCircleRenderer.Thickness = GameApp.Rules.Game.Backgrounds.SightMaskEdgeSize;

			BackgroundStyleRules backgroundStyle;
			ulong backgroundSeed;

			// With no key, a fresh random seed drives both the style pick and the background, so
			// the style is reproducible from the seed alone.
			if (!backgroundKey.HasValue)
			{
				backgroundSeed = App.Rand.UInt64();
				backgroundStyle = new FastRand(backgroundSeed).SelectElement(GameApp.Rules.Game.Backgrounds.DefaultInGameStyles);
			}
			else
			{
				// An unknown style ID (null lookup) falls back to a default style chosen from the
				// key's own seed, and the key's seed is kept in both cases.
				backgroundStyle = GameApp.Rules.Game.Backgrounds.GetStyleByID(backgroundKey.Value.Style) ?? new FastRand(backgroundKey.Value.Seed).SelectElement(GameApp.Rules.Game.Backgrounds.DefaultInGameStyles);
				backgroundSeed = backgroundKey.Value.Seed;
			}

			// The background sits at slot -1070, the lowest value registered here; SetBackground
			// reuses the same slot.
			sim.Components.Add(Background = new BackgroundRenderer(sim, backgroundStyle, backgroundSeed, -1070));

			Shroud = new ShroudRenderer(sim);
			Grid = new GridRenderer(sim, Rules.Grid, -1040);

			ShipLowestStage = new ShipStageRenderer(sim, ShipRenderStage.Lowest);
			ShipLowerStage = new ShipStageRenderer(sim, ShipRenderStage.Low);
			ShipCrewStage = new ShipStageRenderer(sim, ShipRenderStage.Crew);
			ShipUpperStage = new ShipStageRenderer(sim, ShipRenderStage.High);
			ShipIndicatorsStage = new ShipStageRenderer(sim, ShipRenderStage.Highest);

			// The hook numbers set the pass order: background -1070, resolution stage 1 from -1065
			// to -1055, grid -1040, underlay -1020, background capture -1015, fog -1011 to -1008,
			// resolution stage 2 from -1005 to 5020, light buffer 5000, overlay 5050.
			sim.Components.Add(UnderlayHook = new RenderHook(-1020, 4));
			sim.Components.Add(OverlayHook = new RenderHook(5050, 5));

			// The capture runs after slot -1015 draws, so CapturedBackground holds everything
			// below it, such as background, grid and underlay.
			var captureBackgroundHook = new RenderHook(-1015, 0);
			sim.Components.Add(captureBackgroundHook);
			captureBackgroundHook.AfterDraw += OnCaptureBackground;

			// Fog overlays drawn between -1011 and -1008 go into the captured background copy, not
			// into the current target.
			var beginFogHook = new RenderHook(-1011, 0);
			sim.Components.Add(beginFogHook);
			beginFogHook.BeforeDraw += OnBeginFogOverlays;

			var endFogHook = new RenderHook(-1008, 0);
			sim.Components.Add(endFogHook);
			endFogHook.AfterDraw += OnEndFogOverlays;

			// Stage 1 brackets the background slot (-1070) at -1065 and -1055, and stage 2
			// brackets the main scene from -1005 to 5020, with the light buffer at 5000 inside it.
			var beginResScale1Hook = new RenderHook(-1065, 0);
			sim.Components.Add(beginResScale1Hook);
			beginResScale1Hook.BeforeDraw += OnBeginResScale1;

			var endResScale1Hook = new RenderHook(-1055, 0);
			sim.Components.Add(endResScale1Hook);
			endResScale1Hook.AfterDraw += OnEndResScale1;

			var beginResScale2Hook = new RenderHook(-1005, 0);
			sim.Components.Add(beginResScale2Hook);
			beginResScale2Hook.BeforeDraw += OnBeginResScale2;

			var renderLightBufferHook = new RenderHook(5000, 0);
			sim.Components.Add(renderLightBufferHook);
			renderLightBufferHook.BeforeDraw += OnRenderLightBuffer;

			var endResScale2Hook = new RenderHook(5020, 0);
			sim.Components.Add(endResScale2Hook);
			endResScale2Hook.AfterDraw += OnEndResScale2;

			sim.BeforeDraw += OnBeforeDraw;
			sim.CustomRenderCuller += OnCullOutOfSight;
			// Hooking the upper ship stage is what limits ForceShowRoofs entries to a single
			// frame.
			ShipUpperStage.AfterDraw += OnAfterShipsDraw;

			sim.Components.Add(this);
		}

		/// <summary>
		/// Each target is disposed and then set to null, so the null-conditional calls skip targets
		/// that were never created; the circle renderers and Background are disposed without a null
		/// check.
		/// </summary>
		public void Dispose()
		{
			_sightMask?.Dispose();
			_sightMask = null;
			_miniviewSightMask?.Dispose();
			_miniviewSightMask = null;
			_stencilTarget?.Dispose();
			_stencilTarget = null;
			_miniviewStencilTarget?.Dispose();
			_miniviewStencilTarget = null;
			_normalsTarget?.Dispose();
			_normalsTarget = null;
			_miniviewNormalsTarget?.Dispose();
			_miniviewNormalsTarget = null;
			_diffuseTarget?.Dispose();
			_diffuseTarget = null;
			_miniviewDiffuseTarget?.Dispose();
			_miniviewDiffuseTarget = null;
			_lightBuffer?.Dispose();
			_lightBuffer = null;
			_miniviewLightBuffer?.Dispose();
			_miniviewLightBuffer = null;
			_roofDecalsTarget?.Dispose();
			_roofDecalsTarget = null;
			_miniviewRoofDecalsTarget?.Dispose();
			_miniviewRoofDecalsTarget = null;
			_capturedBackground?.Dispose();
			_capturedBackground = null;
			_miniviewCapturedBackground?.Dispose();
			_miniviewCapturedBackground = null;
			_regularResTarget?.Dispose();
			_regularResTarget = null;
			_miniviewRegularResTarget?.Dispose();
			_miniviewRegularResTarget = null;
			_resScaleTarget?.Dispose();
			_resScaleTarget = null;
			_miniviewResScaleTarget?.Dispose();
			_miniviewResScaleTarget = null;
			_innerSightCircleRenderer.Dispose();
			_outerSightCircleRenderer.Dispose();
			Background.Dispose();
		}

		/// <summary>
		/// Disposes and unregisters the old renderer before adding the new one at slot -1070; a
		/// null seed draws a fresh random one.
		/// </summary>
		public void SetBackground(BackgroundStyleRules style, ulong? seed)
		{
			Background.Dispose();
			Sim.Components.Remove(Background);
			Sim.Components.Add(Background = new BackgroundRenderer(Sim, style, seed ?? App.Rand.UInt64(), -1070));
		}

		/// <summary>
		/// Clears the bound target and fills it with sight coverage: white where the local player
		/// can see, zero where not, with soft edges.
		/// </summary>
		public void DrawSightCircles(RotRect worldViewRect, float sightMaskEdgeSize)
		{
			var circlesUnInterpolated = Sim.Ships.GetSightCirclesForLocalPlayer(deterministic: false);
			using (var circles = TempList<(Circle Circle, float Alpha)>.Alloc())
			{
				for (int i = 0; i < circlesUnInterpolated.Count; i++)
				{
					var circleUnInterpolated = circlesUnInterpolated[i];
					// Circles are blended between the previous and current fixed-update state by
					// TValue for smooth motion; infinite radii are passed through unchanged
					// instead.
					var circle = float.IsInfinity(circleUnInterpolated.Circle.Radius)
						? circleUnInterpolated.Circle
						: Circle.Lerp(circleUnInterpolated.PrevCircle, circleUnInterpolated.Circle, Sim.FixedUpdater.TValue);
					circles.Add((circle, circleUnInterpolated.Alpha));
				}

				// If any fully opaque circle (alpha at least 1) contains the whole view rectangle,
				// everything is visible, so per-circle drawing is skipped.
				bool anyOpaque = false;
				for (int i = 0; i < circles.Count; i++)
				{
					var circle = circles[i];
					if (circle.Circle.Contains(ref worldViewRect) && circles[i].Alpha >= 1)
					{
						anyOpaque = true;
						break;
					}
				}

				// The shroud is switched off only in the all-visible case and is switched on again
				// on every other call.
				Shroud.SelfActive = !anyOpaque;

				if (anyOpaque)
				{
					App.Graphics.Clear(Color.White, 1, 0);
				}
				else
				{
					App.Graphics.Clear(Color.Zero, 1, 0);
					foreach (var circle in circles)
					{
						float alpha = circle.Alpha;
						if (!worldViewRect.IntersectsWith(circle.Circle))
							continue;
						// Capping the rim width at the radius keeps innerRadius at 0 or above:
						// radius 100 with edge 30 gives a core of 70 and a rim from 70 to 100,
						// while radius 20 gives r = 20, a core of 0, and a circle that is all rim.
						var r = Mathx.Min(sightMaskEdgeSize, circle.Circle.Radius);
						float innerRadius = circle.Circle.Radius - r;
						// The alpha is split into two ramps: at alpha 1 both a1 and a2 are 1, and
						// at alpha 0.5 a1 is 0 while a2 is 1, so colour rises in the upper half
						// and transparency in the lower half.
						float a1 = Mathx.InverseLerp(0.5f, 1f, alpha);
						float a2 = Mathx.InverseLerp(0f, 0.5f, alpha);

						var color = new Color(a1, a1, a1, a2);
						_innerSightCircleRenderer.Thickness = innerRadius;
						_innerSightCircleRenderer.Draw(App.Graphics, circle.Circle.Center, color);
						_outerSightCircleRenderer.InnerRadius = innerRadius;
						_outerSightCircleRenderer.Thickness = r;
						_outerSightCircleRenderer.Draw(App.Graphics, circle.Circle.Center, color);
					}
				}
			}
		}
		
		/// <summary>
		/// Null is rejected; List.Add allows the same source to be added more than once.
		/// </summary>
		public void AddLightSource(ILightSource lightSource)
		{
			if (lightSource == null) throw new ArgumentNullException(nameof(lightSource));
			_lightSources.Add(lightSource);
		}

		/// <summary>
		/// List.Remove takes out only the first matching entry and does nothing if the source is
		/// absent.
		/// </summary>
		public void RemoveLightSource(ILightSource lightSource)
		{
			if (lightSource == null) throw new ArgumentNullException(nameof(lightSource));
			_lightSources.Remove(lightSource);
		}

		private void OnAfterShipsDraw(object sender, DrawEventArgs e)
		{
			ForceShowRoofs.Clear();
		}

		/// <summary>
		/// Runs after slot -1015 and copies what has been rendered so far into a full-viewport
		/// target for the current view.
		/// </summary>
		private void OnCaptureBackground(object sender, DrawEventArgs e)
		{
			// The conditional ref lets one call create or resize whichever field matches the
			// active view.
			App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref (IsRenderingMiniview ? ref _miniviewCapturedBackground : ref _capturedBackground), 1);

			// Point sampling keeps the copy pixel-exact when it is sampled later.
			CapturedBackground.SampleMode = TextureSampleMode.Point;

			// If an offscreen target is bound, its contents are copied directly; otherwise the
			// back buffer is read from the active viewport, or from the whole viewport size at the
			// origin when none is set.
			if (App.Graphics.RenderTarget != null)
			{
				App.Graphics.RenderTarget.CopyTo(CapturedBackground);
			}
			else
			{
				var viewport = App.Graphics.Viewport ?? new IntRect(IntVector2.Zero, App.Graphics.CurrentViewportSize);
				App.Graphics.CopyBackBufferTo(CapturedBackground, viewport, IntVector2.Zero);
			}
		}

		private void OnBeginFogOverlays(object sender, DrawEventArgs e)
		{
			_restoreRenderTarget = App.Graphics.RenderTarget;
			App.Graphics.RenderTarget = CapturedBackground;
		}

		private void OnEndFogOverlays(object sender, DrawEventArgs e)
		{
			App.Graphics.RenderTarget = _restoreRenderTarget;
		}

		/// <summary>
		/// Objects with bounds and a render bucket strictly between -1009 and 5030 are kept only if
		/// they touch a local sight circle; values such as -1040 or 5050 lie outside that range and
		/// are kept, as is any object without bounds.
		/// </summary>
		private bool OnCullOutOfSight(IRenderableSceneObject obj, Rect? bounds)
		{
			if (bounds.HasValue && obj.RenderBucket is < 5030 and > -1009)
				return Sim.Ships.LocalPlayerSightCirclesIntersectWith(bounds.Value);
			return true;
		}

		/// <summary>
		/// Runs only when supersampling (multiplier above 1): it binds the scaled target, clears
		/// it, and stretches the regular-resolution target over it as a full-target quad.
		/// </summary>
		private void OnBeginResScale1(object sender, DrawEventArgs e)
		{
			if (_resMultiplier <= 1)
				return;
			App.Graphics.RenderTarget = IsRenderingMiniview ? _miniviewResScaleTarget : _resScaleTarget;
			App.Graphics.Viewport = null;
			App.Graphics.Clear();
			var resTarget = IsRenderingMiniview ? _miniviewRegularResTarget : _regularResTarget;
			resTarget.SampleMode = TextureSampleMode.Trilinear;
			App.Graphics.SetToMaterial(resTarget);
			App.Graphics.TargetBlendMode = TargetBlendMode.ReplaceNoBlend;
			// The 1x1 orthographic projection maps the unit rectangle onto the whole target, so
			// the quad covers it exactly; the texture is unbound afterwards.
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(1, 1, 1)))
				App.Graphics.Draw(new Quad(new Rect(0, 0, 1, 1)));
			App.Graphics.Texture = null;
		}

		/// <summary>
		/// Copies the scaled layer back into the regular-resolution target inside the viewport; mip
		/// levels are generated first so trilinear sampling averages the extra pixels down.
		/// </summary>
		private void OnEndResScale1(object sender, DrawEventArgs e)
		{
			if (_resMultiplier <= 1)
				return;
			App.Graphics.RenderTarget = IsRenderingMiniview ? _miniviewRegularResTarget : _regularResTarget;
			App.Graphics.Viewport = e.Viewport.GetViewportRect();
			var target = IsRenderingMiniview ? _miniviewResScaleTarget : _resScaleTarget;
			target.GenerateMipLevels();
			target.SampleMode = _resMultiplier < 1 ? TextureSampleMode.Point : TextureSampleMode.Trilinear;
			App.Graphics.SetToMaterial(target);
			App.Graphics.TargetBlendMode = TargetBlendMode.ReplaceNoBlend;
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(1, 1, 1)))
				App.Graphics.Draw(new Quad(new Rect(0, 0, 1, 1)));
			App.Graphics.Texture = null;
		}

		/// <summary>
		/// Same upscale step as stage 1, this time carrying the regular-resolution contents into
		/// the scaled target before the main scene draws at slot -1005.
		/// </summary>
		private void OnBeginResScale2(object sender, DrawEventArgs e)
		{
			if (_resMultiplier <= 1)
				return;
			App.Graphics.RenderTarget = IsRenderingMiniview ? _miniviewResScaleTarget : _resScaleTarget;
			App.Graphics.Viewport = null;
			App.Graphics.Clear();
			var resTarget = IsRenderingMiniview ? _miniviewRegularResTarget : _regularResTarget;
			resTarget.SampleMode = TextureSampleMode.Trilinear;
			App.Graphics.SetToMaterial(resTarget);
			App.Graphics.TargetBlendMode = TargetBlendMode.ReplaceNoBlend;
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(1, 1, 1)))
				App.Graphics.Draw(new Quad(new Rect(0, 0, 1, 1)));
			App.Graphics.Texture = null;
		}

		/// <summary>
		/// Skipped when fancy lighting is off. Otherwise it lays the light buffer over the whole
		/// view with the light-buffer shader at slot 5000, inside the stage 2 scaling bracket.
		/// </summary>
		private void OnRenderLightBuffer(object sender, DrawEventArgs e)
		{
			if (!Settings.FancyLighting)
				return;

			Game?.DebugTools?.DrawDebugPointLight();

			App.Graphics.SetToMaterial(LightBuffer);
			// Colour is src × (1 − destination alpha) + destination, so light shows mostly where
			// the destination alpha is low; alpha adds one-to-one.
			App.Graphics.TargetBlendMode = new TargetBlendMode(BlendFactor.InverseDestinationAlpha, BlendFactor.One, BlendOperator.Add, BlendFactor.One, BlendFactor.One, BlendOperator.Add);
			App.Graphics.Shader = GameApp.Rules.LightBufferShader;

			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(1, 1, 1)))
				App.Graphics.Draw(new Quad(new Rect(0, 0, 1, 1)));
			App.Graphics.Texture = null;
		}

		/// <summary>
		/// Runs for any multiplier other than exactly 1. It binds _mainRenderTarget again, clears
		/// the field, and draws the scaled target into the viewport: point sampling below 1 gives
		/// blocky upscaling, trilinear with mips above 1 averages down.
		/// </summary>
		private void OnEndResScale2(object sender, DrawEventArgs e)
		{
			if (_resMultiplier.Equals(1))
				return;
			App.Graphics.RenderTarget = _mainRenderTarget;
			_mainRenderTarget = null;
			App.Graphics.Viewport = e.Viewport.GetViewportRect();
			var target = IsRenderingMiniview ? _miniviewResScaleTarget : _resScaleTarget;
			target.GenerateMipLevels();
			target.SampleMode = _resMultiplier < 1 ? TextureSampleMode.Point : TextureSampleMode.Trilinear;
			App.Graphics.SetToMaterial(target);
			App.Graphics.TargetBlendMode = TargetBlendMode.ReplaceNoBlend;
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(1, 1, 1)))
				App.Graphics.Draw(new Quad(new Rect(0, 0, 1, 1)));
			App.Graphics.Texture = null;
		}

		/// <summary>
		/// Returns the user's resolution scale, capped so the scaled window still fits the maximum
		/// texture size; each axis cap is at least 1.
		/// </summary>
		private static float GetResolutionScale()
		{
			var windowSize = App.Window.Size;
			var maxTextureSize = App.Graphics.Capabilities.MaxTextureSize;

			// Example: a 1920x1080 window with a 16384 limit gives xScale 8.53 and yScale 15.17,
			// so the cap is 8.53; a window wider than the limit gives a cap of 1 rather than a
			// fraction.
			float xScale = Mathx.Max(maxTextureSize.X / (float)windowSize.X, 1);
			float yScale = Mathx.Max(maxTextureSize.Y / (float)windowSize.Y, 1);

			// A setting of 2 under that cap returns 2, and a setting below 1 passes through
			// unchanged, since only the upper bound is limited.
			return Mathx.Min(Settings.ResolutionScale, Mathx.Min(xScale, yScale));
		}
	}
}
