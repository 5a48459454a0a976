/*
 * Gives part components a location and rotation in rules space, each computed lazily and cached
 * until invalidated. A component whose rules name a ChainedTo ID looks up that component when it
 * is added to a part. It then subscribes to that component's change events. Invalidating a
 * component clears its cache, runs its hook and raises its event, so a change reaches every
 * component chained below it. Removal from a part unsubscribes from those events. Subclasses get
 * their own add and remove steps through the OnAddedToPart2 and OnRemovedFromPart2 hooks.
 */
using System;

namespace Garvetix.Ships.Parts
{
	internal abstract partial class ChainablePartComponent : PartComponent
	{
		private Halfling.Geometry.Vector2 _rulesLoc;

		private Halfling.Geometry.Direction _rulesRot;

		/// <summary>
		/// When false, the next read of RulesLocation recomputes the value and caches it.
		/// </summary>
		private volatile bool _hasRulesLoc;

		private volatile bool _hasRulesRot;

		public ChainablePartComponentRules Rules { get; }

		public ChainablePartComponent ChainedComponent { get; private set; }

		public override Halfling.Geometry.Vector2 RulesLocation
		{
			get
			{
				// The value is stored before the flag is set to true, so a reader that sees the
				// flag also finds a computed value.
				if (!_hasRulesLoc)
				{
					Halfling.Geometry.Vector2 rulesLocation = GetRulesLocation();
					_rulesLoc = rulesLocation;
					_hasRulesLoc = true;
					return rulesLocation;
				}
				return _rulesLoc;
			}
		}

		public override Halfling.Geometry.Direction RulesRotation
		{
			get
			{
				if (!_hasRulesRot)
				{
					Halfling.Geometry.Direction rulesRotation = GetRulesRotation();
					_rulesRot = rulesRotation;
					_hasRulesRot = true;
					return rulesRotation;
				}
				return _rulesRot;
			}
		}

		public event EventHandler<EventArgs> LocationChanged;

		public event EventHandler<EventArgs> RotationChanged;

		protected ChainablePartComponent(ChainablePartComponentRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		protected sealed override void OnAddedToPart(Part part)
		{
			if (Rules.ChainedTo.HasValue)
			{
				ChainedComponent = part.GetComponent<ChainablePartComponent>(Rules.ChainedTo.Value);
				ChainedComponent.LocationChanged += OnAttachedLocationChanged;
				ChainedComponent.RotationChanged += OnAttachedRotationChanged;
				// Clears any value cached before the chain existed and tells this component's own
				// dependents that it may have moved.
				InvalidateLocation();
				InvalidateRotation();
			}
			OnAddedToPart2(part);
		}

		protected virtual void OnAddedToPart2(Part part)
		{
		}

		protected sealed override void OnRemovedFromPart(Part part)
		{
			if (Rules.ChainedTo.HasValue)
			{
				// Without unsubscribing, later changes to the old parent would still invalidate
				// this removed component.
				ChainedComponent.LocationChanged -= OnAttachedLocationChanged;
				ChainedComponent.RotationChanged -= OnAttachedRotationChanged;
				ChainedComponent = null;
			}
			OnRemovedFromPart2(part);
		}

		protected virtual void OnRemovedFromPart2(Part part)
		{
		}

		protected void InvalidateLocation()
		{
			_hasRulesLoc = false;
			OnLocationChanged();
			this.LocationChanged?.Invoke(this, EventArgs.Empty);
		}

		protected void InvalidateRotation()
		{
			_hasRulesRot = false;
			OnRotationChanged();
			this.RotationChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual Halfling.Geometry.Direction GetRulesRotation()
		{
			if (ChainedComponent != null)
			{
				// The parent's rotation is the base and this component's own Rotation is an
				// offset; a parent turned 90 with Rotation 45 gives 135.
				return ChainedComponent.GetParentRulesRotationForChild(this) + Rules.Rotation;
			}
			return Rules.Rotation;
		}

		protected virtual void OnAttachedLocationChanged(object sender, EventArgs e)
		{
			InvalidateLocation();
		}

		protected virtual void OnLocationChanged()
		{
		}

		protected virtual void OnRotationChanged()
		{
		}

		/// <summary>
		/// Subclasses can override this to give each child its own reference point instead of the
		/// parent's location.
		/// </summary>
		protected virtual Halfling.Geometry.Vector2 GetParentRulesLocationForChild(ChainablePartComponent child)
		{
			return RulesLocation;
		}

		protected virtual Halfling.Geometry.Direction GetParentRulesRotationForChild(ChainablePartComponent child)
		{
			return RulesRotation;
		}
	}
}
