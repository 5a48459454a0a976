/*
 * Models a ship thruster whose activation level is clamped to buff-dependent bounds, with a short
 * history of past levels that smooths the value reported through IPartComponentValue. Force,
 * activation bounds and timing values are resolved lazily from the rules against the owning part
 * and cached until a relevant buff changes or the thruster becomes operational. Adding to a part
 * resolves fuel storages and registers the thruster in a per-part table, and removal reverses
 * both. Operational transitions notify the ship's thruster manager and subscribe or unsubscribe
 * buff events, and going non-operational also zeroes the levels unless the ship is splitting.
 * GetWRF combines the thruster's force with the torque it exerts about the body's center.
 */
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using SerializeAttribute = Halfling.Serialization.SerializeAttribute;

namespace Garvetix.Ships.Parts.Thrusters;

partial class Thruster : OperationalChainablePartComponent, IPartComponentValue
{
	public ThrusterRules Rules { get; }

	public event EventHandler<EventArgs>? ActivationLevelChanged;
	event EventHandler<EventArgs>? IPartComponentValue.ValueChanged
	{
		add => ActivationLevelChanged += value;
		remove => ActivationLevelChanged -= value;
	}

	// This will make `_fuelStorages[i]` reference the storage which is feeding fuel into `Rules.FuelUsage[i]`
	private IResourceStorage[]? _fuelStorages;

	private float p_activationLevel;
	[Serialize]
	public float ActivationLevel
	{
		get => p_activationLevel;
		set
		{
			var oldValue = p_activationLevel;
			// Shifts the history one slot toward the front, dropping the oldest entry and
			// appending the previous level, so with history [a, b] and old level c it becomes [b,
			// c].
			if (_activationHistory.Length > 0)
			{
				for (int i = 0; i < _activationHistory.Length - 1; i++)
				{
					_activationHistory[i] = _activationHistory[i + 1];
				}
				_activationHistory[^1] = oldValue;
			}
			// Clamping uses the cached bounds, so a changed buff only affects later assignments
			// once its cache entry has been cleared.
			p_activationLevel = ((float)value).Clamp(MinActivation, MaxActivation);
			if (!p_activationLevel.Equals(oldValue)) ActivationLevelChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	
	[Serialize(Optional = true)]
	private readonly float[] _accumulatedFuelUsages;

	/// <summary>
	/// Its length comes from rules.ValueOutputSmoothing, and a length of zero disables smoothing
	/// and skips the shift in the setter.
	/// </summary>
	private readonly float[] _activationHistory;

	private float p_activationRecoveryLevel;
	[Serialize(Optional = true)]
	public float ActivationRecoveryLevel
	{
		get => p_activationRecoveryLevel;
		set
		{
			if (float.IsNaN(value))
			{
				throw new ArgumentException("Attempting to set ActivationRecoveryLevel to NaN.");
			}
			p_activationRecoveryLevel = ((float)value).Clamp(MinActivation, MaxActivation);
		}
	}

	private float p_uncomittedActivationLevel;
	public float UncomittedActivationLevel
	{
		get => p_uncomittedActivationLevel;
		set
		{
			if (float.IsNaN(value))
			{
				throw new ArgumentException("Attempting to set UncomittedActivationLevel to NaN.");
			}
			p_uncomittedActivationLevel = ((float)value).Clamp(MinActivation, MaxActivation);
		}
	}

	private float? p_force;
	/// <summary>
	/// A null cache means the value is recomputed from the rules on the next read, and
	/// OnOperational and OnPartBuffsChanged set these caches back to null.
	/// </summary>
	public float Force => p_force ??= Rules.Force.GetValue(Part);

	private float? p_minActivation;
	public float MinActivation => p_minActivation ??= Rules.MinActivation.GetValue(Part);

	private float? p_maxActivation;
	public float MaxActivation => p_maxActivation ??= Rules.MaxActivation.GetValue(Part);

	private Time? p_activationIncreaseTime;
	public Time ActivationIncreaseTime => p_activationIncreaseTime ??= Rules.ActivationIncreaseTime.GetValue(Part);

	private Time? p_activationRecoveryTime;
	public Time ActivationRecoveryTime => p_activationRecoveryTime ??= Rules.ActivationRecoveryTime.GetValue(Part);

	public override bool HasSaveState => true;

	float IPartComponentValue.Value
	{
		get
		{
			if (!IsOperational)
			{
				return 0.0f;
			}
			var sum = ActivationLevel;
			for (var i = 0; i < _activationHistory.Length; i++)
			{
				sum += _activationHistory[i];
			}
			// Averages the current level with every history entry, so history [0.2, 0.4] and level
			// 0.6 give 1.2 / 3 = 0.4.
			return sum / (_activationHistory.Length + 1);
		}
	}

	public Thruster(ThrusterRules rules) : base(rules)
	{
		Rules = rules;
		_accumulatedFuelUsages = new float[rules.FuelUsage.Count];
		_activationHistory = new float[rules.ValueOutputSmoothing];
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		Part.Location.GetIntegrityHash(iHash);
		ActivationLevel.GetIntegrityHash(iHash);
		ActivationRecoveryLevel.GetIntegrityHash(iHash);
		IsOperational.GetIntegrityHash(iHash);
	}

	public Vector3 GetWRF()
	{
		var wrfCOR = (Vector2)Ship.Physics.Body.WorldCenter;
		var lrf = (Vector2)GetWRFAtThruster();
		var wrfTorqueArm = (Vector2)DetWorldLocation - wrfCOR;
		// The third component is the 2D cross product of torque arm and force: an arm of (1, 0)
		// with force (0, 2) gives 1*2 - 0*0 = 2.
		return new Vector3(lrf.X, lrf.Y, (lrf.Y * wrfTorqueArm.X - lrf.X * wrfTorqueArm.Y));
	}

	public void ClearActivationHistory()
	{
		for (var i = 0; i < _activationHistory.Length; i++)
		{
			_activationHistory[i] = 0f;
		}
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		if (_fuelStorages is not null)
		{
			for (var i = 0; i < _fuelStorages.Length; i++)
			{
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_fuelStorages[i], $"#{i}");
			}
		}
	}

	private static readonly ConditionalWeakTable<Part, List<Thruster>> s_partThrusters = new ConditionalWeakTable<Part, List<Thruster>>();

	/// <summary>
	/// Returns the live registration list rather than a copy, so it reflects later additions and
	/// removals.
	/// </summary>
	public static IEnumerable<Thruster> GetAllOnPart(Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException(nameof(part));
		}
		if (s_partThrusters.TryGetValue(part, out var result))
		{
			return result;
		}
		return Enumerable.Empty<Thruster>();
	}

	protected override void OnAddedToPart3(Part part)
	{
		if (Rules.FuelUsage.Count > 0)
		{
			_fuelStorages = new IResourceStorage[Rules.FuelUsage.Count];
			for (var i = 0; i < _fuelStorages.Length; i++)
			{
				// Entry i is looked up by the storage named in FuelUsage[i], which keeps both
				// arrays index-aligned.
				_fuelStorages[i] = part.GetComponent<IResourceStorage>(Rules.FuelUsage[i].FuelStorage);
			}
		}
		// The first thruster added to a part creates its list, and the weak table lets the entry
		// go away along with the part.
		var thrusters = s_partThrusters.GetValue(part, _ => new List<Thruster>());
		thrusters.Add(this);
	}

	protected override void OnRemovedFromPart3(Part part)
	{
		_fuelStorages = null;
		// Removal from a part that never registered this thruster, or a second removal, throws.
		if (!s_partThrusters.TryGetValue(part, out var list) || !list.Remove(this))
		{
			throw new InvalidOperationException("Wasn't associated with a part.");
		}
	}

	protected override void OnOperational()
	{
		((IThrusterManagerMembers)Ship.Thrusters).OnThrusterOperational(this);

		// Listen for potential changes in buffs that affect the force or activation levels
		if (Rules.Force.IsBuffable
			|| Rules.MinActivation.IsBuffable 
			|| Rules.MaxActivation.IsBuffable
			|| Rules.ActivationIncreaseTime.IsBuffable
			|| Rules.ActivationRecoveryTime.IsBuffable)
		{
			// OnNonOperational tests the same buffability condition before unsubscribing, so
			// subscriptions and unsubscriptions stay paired.
			Part.BuffAdded += OnPartBuffsChanged;
			Part.BuffUpdated += OnPartBuffsChanged;
			Part.BuffRemoved += OnPartBuffsChanged;

			// Invalidate all cached values derived from buffable values
			p_force = null;
			p_minActivation = null;
			p_maxActivation = null;
			p_activationIncreaseTime = null;
			p_activationRecoveryTime = null;
		}
	}
	protected override void OnNonOperational()
	{
		if (Rules.Force.IsBuffable
			|| Rules.MinActivation.IsBuffable
			|| Rules.MaxActivation.IsBuffable
			|| Rules.ActivationIncreaseTime.IsBuffable
			|| Rules.ActivationRecoveryTime.IsBuffable)
		{
			Part.BuffAdded -= OnPartBuffsChanged;
			Part.BuffUpdated -= OnPartBuffsChanged;
			Part.BuffRemoved -= OnPartBuffsChanged;
		}

		((IThrusterManagerMembers)Ship.Thrusters).OnThrusterNonOperational(this);
		// While the ship's structure is splitting, the levels and history are kept instead of
		// being reset.
		if (!Ship.StructureContiguity.IsSplitting)
		{
			ActivationLevel = 0.0f;
			ActivationRecoveryLevel = 0.0f;
			ClearActivationHistory();
		}
	}

	private void OnPartBuffsChanged(BuffType buffType, float buffValue)
	{
		// Separate ifs are used so that one buff type backing several values clears each of their
		// caches.
		var invalidated = false;
		if (buffType == Rules.Force.BuffType)
		{
			p_force = null;
			invalidated = true;
		}
		if (buffType == Rules.MinActivation.BuffType)
		{
			p_minActivation = null;
			invalidated = true;
		}
		if (buffType == Rules.MaxActivation.BuffType)
		{
			p_maxActivation = null;
			invalidated = true;
		}
		if (buffType == Rules.ActivationIncreaseTime.BuffType)
		{
			p_activationIncreaseTime = null;
			invalidated = true;
		}
		if (buffType == Rules.ActivationRecoveryTime.BuffType)
		{
			p_activationRecoveryTime = null;
			invalidated = true;
		}

		// If any of these values changed on an operational thruster, the entire ship thrust and torque must be recalculated
		if (invalidated && IsOperational)
		{
			// A buff on a thruster that is not operational only clears its own caches and leaves
			// the ship's cached accelerations untouched.
			Ship.Thrusters.ClearCachedAccelerations();
		}
	}

	/// <summary>
	/// Ship.Thrusters is cast to this interface so the thruster can report its operational changes
	/// to the manager.
	/// </summary>
	public interface IThrusterManagerMembers
	{
		void OnThrusterOperational(Thruster thruster);
		void OnThrusterNonOperational(Thruster thruster);
	}
}
