/*
 * Keeps a per-scene list of active indicator sources so GetAllInScene can enumerate every
 * indicator under a scene root. Virtual members supply default appearance, minimap and click
 * behavior for subclasses to override. Activation registers the source before running the subclass
 * hook. Deactivation runs the hook first, then unregisters, and throws if the source was not found
 * in its root's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Scene2D;
using Halfling.Input;

namespace Garvetix.Simulation
{
	abstract class ObjectIndicatorSource : SceneComponent
	{
		public SimRoot Sim => RootNode as SimRoot;

		public GameRoot Game => Sim?.Game;

		public virtual Vector2 WorldLocation => Node.WorldLocation;

		public virtual float WorldRadius => 0;

		public virtual float UISize => 38;

		public virtual bool IsPingable => false;

		public virtual bool IsEnemy => false;

		/// <summary>
		/// Follows IsEnemy by default, so overriding only IsEnemy also changes this value.
		/// </summary>
		public virtual bool SuppressFutureAutoSlow => IsEnemy;

		public virtual Color Color => Color.White;

		public virtual Color ArrowColor => Color;

		public virtual Direction IconRotation => Direction.Zero;

		public virtual Color TextColor => Color;

		/// <summary>
		/// Defaults to the opposite of HasCustomIcon; a subclass that reports a custom icon needs
		/// to override DrawCustomIcon, which otherwise throws.
		/// </summary>
		public virtual bool HasDefaultIcon => !HasCustomIcon;

		public virtual bool HasCustomIcon => false;

		public virtual int Sort => 0;

		public virtual ObjectID SortTiebreaker => default;

		public virtual bool ShowDistance => true;

		public virtual bool ShowPulse => false;

		public virtual bool ShowOnMinimap => false;

		public virtual float? MinimapRadius => 0;

		/// <summary>
		/// Has no default sprite and throws unless a subclass overrides it.
		/// </summary>
		public virtual ISprite MinimapSprite => throw new NotSupportedException();

		public virtual Color MinimapSpriteColor => Color;

		public virtual Direction MinimapSpriteRot => Sim.Camera.WorldRotation;

		public virtual CommandContext CommandContext => null;

		public bool WasPingable { get; set; }

		public virtual bool AllowInteractions => true;

		public abstract void GetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed);

		public virtual bool ShouldShow(bool isCenterOnScreen, out bool allowOffScreen)
		{
			allowOffScreen = true;
			return true;
		}

		public virtual void DrawCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale, InputState inputState) =>
			throw new NotSupportedException("DrawCustomIcon() is not implemented.");

		public virtual string GetMouseoverText() => null;

		public virtual string GetNonMouseoverText() => null;

		public virtual void OnClicked() { }

		public virtual void OnFocusClicked() { }

		public static System.Collections.Generic.IEnumerable<ObjectIndicatorSource> GetAllInScene(SceneRoot scene)
		{
			if (scene == null)
				throw new ArgumentNullException("scene");
			// A scene with no activated sources yields an empty sequence rather than null;
			// otherwise the registry's own list is returned, not a snapshot.
			return s_sources.TryGetValue(scene, out var sources) ? sources : Enumerable.Empty<ObjectIndicatorSource>();
		}

		sealed protected override void OnComponentActivated()
		{
			// The first activation under a given root creates that root's list.
			var sources = s_sources.GetValue(RootNode, _ => new());
			sources.Add(this);
			OnComponentActivated2();
		}

		protected virtual void OnComponentActivated2() { }

		sealed protected override void OnComponentDeactivated()
		{
			// The subclass hook runs while this source is still registered, so it can still be
			// found through GetAllInScene.
			OnComponentDeactivated2();
			if (!s_sources.TryGetValue(RootNode, out var sources) || !sources.Remove(this))
				throw new InvalidOperationException("Was not associated with a scene.");
		}

		protected virtual void OnComponentDeactivated2() { }

		/// <summary>
		/// Keys are held weakly, so a scene's list is released together with its SceneRoot.
		/// </summary>
		static readonly ConditionalWeakTable<SceneRoot, List<ObjectIndicatorSource>> s_sources = new();
	}
}
