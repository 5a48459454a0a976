using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Construction
{
	/// <summary>
	/// The building of one part under construction: the resources delivered toward its cost and the
	/// work crew have done on it (Progress, 0 to 1). Work can go only as far as the delivered share
	/// of the cost allows (MaxProgress); when it is done, the part is replaced by its finished form.
	/// It is kept outside the part, in a weak table, and made on first use.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class PartConstructionTracker
	{
		private static readonly ConditionalWeakTable<Part, PartConstructionTracker> s_trackers = new ConditionalWeakTable<Part, PartConstructionTracker>();

		[Serialize(Optional = true, ReadContentOnly = true, Alias = "StoredResources")]
		private readonly Dictionary<ID<ResourceRules>, int> _storedResources = new Dictionary<ID<ResourceRules>, int>();

		[Serialize(Optional = true, Alias = "Progress")]
		private float p_progress;

		private bool _isCompleting;

		private PartConstructionTracker(Part part)
		{
			Part = part;
		}

		public static PartConstructionTracker GetConstructionTracker(Part part)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));
			return s_trackers.GetValue(part, p => new PartConstructionTracker(p));
		}

		public Part Part { get; }

		/// <summary>
		/// The work done, from 0 to 1. Damage takes it back; it never goes past what the delivered
		/// resources pay for.
		/// </summary>
		public float Progress
		{
			get => p_progress;
			set
			{
				value = Mathx.Clamp(value, 0f, MaxProgress);
				if (value.Equals(p_progress))
					return;
				p_progress = value;
				ColorChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>The share of the part's cost delivered so far: how far the work may go.</summary>
		public float MaxProgress
		{
			get
			{
				int needed = 0, delivered = 0;
				foreach (var (type, amount) in Part.Rules.ResourcesMinusUnderlying)
				{
					needed += amount;
					delivered += Mathx.Min(GetStoredResources(type), amount);
				}
				return needed == 0 ? 1f : (float)delivered / needed;
			}
		}

		/// <summary>
		/// The state of construction as a color, for sprites that show it: red is the work left to
		/// do (1 - Progress), green the share of the cost delivered.
		/// </summary>
		public Color Color => new Color(1f - Progress, MaxProgress, 0f, 1f);

		/// <summary>Raised when the work done or the delivered resources change.</summary>
		public event EventHandler<EventArgs>? ColorChanged;

		public int GetStoredResources(ID<ResourceRules> resourceType) => _storedResources.TryGetValue(resourceType, out int stored) ? stored : 0;

		public int GetRemainingResourcesNeeded(ID<ResourceRules> resourceType)
			=> Mathx.Max(Part.Rules.ResourcesMinusUnderlying.TryGetValue(resourceType, out int needed) ? needed - GetStoredResources(resourceType) : 0, 0);

		/// <summary>
		/// Takes up to amount of the resource toward the part's cost and returns how much it took.
		/// isFromSimNetwork: the resources came through the ship's resource flow (crew delivering),
		/// which plays the receiving effects.
		/// </summary>
		public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool isFromSimNetwork = true)
		{
			int taken = Mathx.Min(amount, GetRemainingResourcesNeeded(resourceType));
			if (taken <= 0)
				return 0;
			_storedResources[resourceType] = GetStoredResources(resourceType) + taken;
			if (isFromSimNetwork)
				Part.PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
			ColorChanged?.Invoke(this, EventArgs.Empty);
			return taken;
		}

		/// <summary>
		/// A crew member's work for dt: the part's construction time (its own, or the ship's time
		/// per health) is spread over the whole progress. Finishes the part when the work is done.
		/// </summary>
		public void DoConstruction(Time dt, Vector2 crewWorldLocation)
		{
			if (Part.Ship is not { } ship)
				return;
			float duration = (float)(Part.Rules.ConstructionDuration ?? (Time)((float)ship.Rules.DefaultConstructionDurationPerHealth * Part.Rules.MaxHealth));
			float step = duration > 0f ? (float)dt / duration : 1f;
			float before = Progress;
			Progress = before + step;
			if (Progress > before && Part.Rules.ConstructionProgressMediaEffects != null)
				Part.PlayOneShotMediaEffects(Part.Rules.ConstructionProgressMediaEffects, worldLocation: crewWorldLocation);
			if (Progress >= 1f)
				CompleteConstruction(false);
		}

		/// <summary>
		/// Finishes the part at once: it is replaced on its ship by the same part, built. With
		/// fillResources, the cost not yet delivered counts as delivered (a repair that pays it).
		/// </summary>
		public void CompleteConstruction(bool fillResources)
		{
			if (_isCompleting)
				return;
			if (fillResources)
				foreach (var (type, amount) in Part.Rules.ResourcesMinusUnderlying)
					_storedResources[type] = Mathx.Max(amount, GetStoredResources(type));
			p_progress = 1f;
			ColorChanged?.Invoke(this, EventArgs.Empty);

			if (Part.Ship is not { } ship)
				return;
			_isCompleting = true;
			var part = Part;
			part.PlayOneShotMediaEffects(part.Rules.ConstructionFinishedMediaEffects);
			// The finished part takes the place of the one under construction; only who built it
			// carries over.
			ship.Parts.RemovePart(part, PartsManager.CrewAction.None, destroyed: false, removeDoors: false);
			ship.Parts.CreatePart(part.Rules, part.Location, part.Rotation, part.FlipX, builtByPlayer: part.IsBuiltByPlayer);
			s_trackers.Remove(part);
		}
	}
}
