/*
 * Keeps a ship's weapons and drives their per-tick aiming, firing and beam emission. Weapons,
 * emitters and beam emitters report their changes through the explicit interface callbacks, which
 * update the set and lists and switch three fixed-update hooks on or off so each runs only while
 * it has work. The manager's own FixedUpdate culls explicit targets and adjusts aim, one proxy
 * fires delayed emitters and weapons, and another emits beams. Aiming and firing each run a
 * parallel async pass over the operational list, then a sequential sync pass. Two target-ID
 * counters are serialized and copied on ship split, and the local one is also copied on resync.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Halfling.Random;
using Halfling.Timing;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Performance;
using Garvetix.Simulation.Overlays;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
internal class WeaponManager : PermanentShipComponent, IEnumerable<Weapon>, IEnumerable, Weapon.IWeaponManagerMembers, Emitter.IWeaponManagerMembers, BeamEmitter.IWeaponManagerMembers, TargetManager.IWeaponManagerMembers
{
	/// <summary>
	/// Emitters implement this; FireWeapons casts each queued emitter to it to trigger its delayed
	/// shot.
	/// </summary>
	public interface IEmitterMembers
	{
		void DoDelayedFire();
	}

	public interface IBeamEmitterMembers
	{
		void DoEmitBeam();
	}

	private readonly CustomFixedUpdateProxy _fireWeaponsProxy;

	private readonly CustomFixedUpdateProxy _emitBeamsProxy;

	/// <summary>
	/// Every registered weapon; as a HashSet it ignores a duplicate add, and the index-based
	/// parallel passes use _operationalWeapons instead.
	/// </summary>
	private readonly HashSet<Weapon> _weapons = new HashSet<Weapon>();

	private readonly List<Weapon> _operationalWeapons = new List<Weapon>();

	/// <summary>
	/// Weapons whose rules both allow an explicit target and allow ship-wide explicit targets; the
	/// same rule test is used on add and on remove.
	/// </summary>
	private readonly List<Weapon> _shipWideTargetableWeapons = new List<Weapon>();

	private readonly List<Emitter> _delayedEmitters = new List<Emitter>();

	private readonly List<BeamEmitter> _emittingBeams = new List<BeamEmitter>();

	/// <summary>
	/// Counters begin at int.MinValue and post-increment, so the first IDs are -2147483648, then
	/// -2147483647; serialized data without the field loads 0.
	/// </summary>
	[Serialize(Alias = "NextGlobalTargetID", Optional = true, DefaultValue = 0)]
	private int _nextGlobalTargetID = -2147483648;

	[Serialize(Alias = "NextLocalTargetID", Optional = true, DefaultValue = 0)]
	private int _nextLocalTargetID = -2147483648;

	/// <summary>
	/// Drawn once per FixedUpdate before the parallel aim pass, so every weapon's async step in
	/// that tick gets the same value and no worker calls Rand itself.
	/// </summary>
	private ulong _randSeed;

	/// <summary>
	/// Raised and lowered by TargetManager callbacks; each loss must match an earlier gain, and a
	/// count below zero throws.
	/// </summary>
	private int _weaponsWithExplicitTargetsDisplayed;

	private int _operationalSalvageWeapons;

	/// <summary>
	/// Set while a deferred fire-hook refresh is queued, so repeated requests queue only one
	/// callback.
	/// </summary>
	private bool _needsRefreshFireWeaponsEnabled;

	public int Count => _weapons.Count;

	public bool AutoRotate { get; set; }

	public ReadOnlyCollection<Weapon> OperationalWeapons { get; }

	[Serialize(Optional = true)]
	public Time LastWeaponFireTime { get; private set; }

	public bool HasExplicitTargetsDisplayed => _weaponsWithExplicitTargetsDisplayed > 0;

	public WeaponDirectControlInput? DirectControlInput { get; set; }

	public bool HasOperationalSalvageWeapons => _operationalSalvageWeapons > 0;

	public bool SuppressAllWeapons { get; set; }

	public WeaponManager(Ship ship)
		: base(ship)
	{
		base.FixedUpdateBucket = 15;
		RefreshAimWeaponsEnabled();
		// RefreshFireWeaponsEnabled and RefreshEmitBeamsEnabled write to their proxies, so each
		// must run after its proxy is created.
		_fireWeaponsProxy = new CustomFixedUpdateProxy(-5, FireWeapons, ship);
		ship.Components.Add(_fireWeaponsProxy);
		RefreshFireWeaponsEnabled();
		_emitBeamsProxy = new CustomFixedUpdateProxy(-4, EmitBeams, ship);
		ship.Components.Add(_emitBeamsProxy);
		RefreshEmitBeamsEnabled();
		OperationalWeapons = _operationalWeapons.AsReadOnly();
		ship.Components.Add(this);
		ship.StructureContiguity.ShipSplit += OnShipSplit;
		// Only the aim and fire hooks are recomputed here; the beam hook depends on the beam list
		// alone.
		ship.Metadata.PlayerIndexChanged += delegate
		{
			RefreshAimWeaponsEnabled();
			RefreshFireWeaponsEnabled();
		};
	}

	/// <summary>
	/// Folds enable flags, counts, each operational weapon, each delayed emitter and the global
	/// target counter into the hash; _nextLocalTargetID is not hashed.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		base.FixedUpdatingEnabled.GetIntegrityHash(iHash);
		_emitBeamsProxy.FixedUpdatingEnabled.GetIntegrityHash(iHash);
		_fireWeaponsProxy.FixedUpdatingEnabled.GetIntegrityHash(iHash);
		_weapons.Count.GetIntegrityHash(iHash);
		_operationalWeapons.Count.GetIntegrityHash(iHash);
		_shipWideTargetableWeapons.Count.GetIntegrityHash(iHash);
		for (int i = 0; i < _operationalWeapons.Count; i++)
		{
			_operationalWeapons[i].GetIntegrityHash(iHash);
		}
		for (int j = 0; j < _delayedEmitters.Count; j++)
		{
			_delayedEmitters[j].GetIntegrityHash(iHash);
		}
		_nextGlobalTargetID.GetIntegrityHash(iHash);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		reader.ReflectiveRead(this);
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		writer.ReflectiveWrite(this);
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public IEnumerator<Weapon> GetEnumerator()
	{
		return _weapons.GetEnumerator();
	}

	/// <summary>
	/// Lazy iterator: a weapon is yielded unless its rules suppress ship-wide targeting for its
	/// current confirmed or displayed target, and, when the rules name a toggle, only while that
	/// part toggle is on.
	/// </summary>
	public IEnumerable<Weapon> GetShipWideTargetableWeapons(bool confirmed)
	{
		foreach (Weapon shipWideTargetableWeapon in _shipWideTargetableWeapons)
		{
			ITarget target = (confirmed ? shipWideTargetableWeapon.ExplicitTargets.CurConfirmedTarget?.Target : shipWideTargetableWeapon.ExplicitTargets.CurDisplayedTarget?.Target);
			if (shipWideTargetableWeapon.Rules.IsShipWideExplicitTargetingSuppressed(Ship, target))
			{
				continue;
			}
			if (shipWideTargetableWeapon.Rules.AllowShipWideExplicitTargetsToggle.HasValue)
			{
				IPartComponentToggle partComponentToggle = shipWideTargetableWeapon.Part.GetComponent<IPartComponentToggle>(shipWideTargetableWeapon.Rules.AllowShipWideExplicitTargetsToggle.Value);
				if (partComponentToggle.IsToggleOn)
				{
					yield return shipWideTargetableWeapon;
				}
			}
			else
			{
				yield return shipWideTargetableWeapon;
			}
		}
	}

	/// <summary>
	/// A null condition includes every weapon.
	/// </summary>
	public void GetTargetInfo(Dictionary<TargetOverlayInfo, Time> targets, IDictionary<TargetLineOverlayInfo, Time> targetLines, bool isWholeShip, Predicate<Weapon> condition = null)
	{
		if (targets == null)
		{
			throw new ArgumentNullException("targets");
		}
		if (targetLines == null)
		{
			throw new ArgumentNullException("targetLines");
		}
		foreach (Weapon weapon in _weapons)
		{
			if (condition == null || condition(weapon))
			{
				weapon.ExplicitTargets.GetTargetInfo(targets, targetLines, isWholeShip);
			}
		}
	}

	/// <summary>
	/// Only weapons targeting a part of this same ship are added; with a Dictionary, a weapon
	/// already in the map makes Add throw.
	/// </summary>
	public void GetSelfTargetMap(IDictionary<Weapon, Part> selfTargetMap, bool confirmed)
	{
		if (selfTargetMap == null)
		{
			throw new ArgumentNullException("selfTargetMap");
		}
		foreach (Weapon weapon in _weapons)
		{
			ITarget target = (confirmed ? weapon.ExplicitTargets.CurConfirmedTarget?.Target : weapon.ExplicitTargets.CurDisplayedTarget?.Target);
			if (target is Part part && part.Ship == Ship)
			{
				selfTargetMap.Add(weapon, part);
			}
		}
	}

	public void InstantAimAtTargets()
	{
		foreach (Weapon weapon in _weapons)
		{
			weapon.InstantAimAtTarget();
		}
	}

	public void OnResyncedFrom(WeaponManager from)
	{
		_nextLocalTargetID = from._nextLocalTargetID;
	}

	public CommandID AllocGlobalTargetID()
	{
		return new CommandID(default(MessengerID?), _nextGlobalTargetID++);
	}

	/// <summary>
	/// Global IDs carry no messenger; local IDs carry the local player ID, or the default ID when
	/// Game is null.
	/// </summary>
	public CommandID AllocLocalTargetID()
	{
		return new CommandID(Game?.NetManager.LocalPlayerID ?? default(MessengerID), _nextLocalTargetID++);
	}

	void Weapon.IWeaponManagerMembers.OnWeaponAdded(Weapon weapon)
	{
		if (weapon == null)
		{
			throw new ArgumentNullException("weapon");
		}
		_weapons.Add(weapon);
		if (weapon.Rules.CanBeGivenExplicitTarget && weapon.Rules.AllowShipWideExplicitTargets)
		{
			_shipWideTargetableWeapons.Add(weapon);
		}
		RefreshAimWeaponsEnabled();
	}

	void Weapon.IWeaponManagerMembers.OnWeaponRemoved(Weapon weapon)
	{
		if (weapon == null)
		{
			throw new ArgumentNullException("weapon");
		}
		if (weapon.Rules.CanBeGivenExplicitTarget && weapon.Rules.AllowShipWideExplicitTargets)
		{
			_shipWideTargetableWeapons.Remove(weapon);
		}
		_weapons.Remove(weapon);
		RefreshAimWeaponsEnabled();
	}

	void Weapon.IWeaponManagerMembers.OnWeaponOperational(Weapon weapon)
	{
		if (weapon == null)
		{
			throw new ArgumentNullException("weapon");
		}
		_operationalWeapons.Add(weapon);
		RefreshFireWeaponsEnabled();
		// Salvage-capable weapons are counted so HasOperationalSalvageWeapons needs no scan.
		if (weapon.Rules.CanSalvage)
		{
			_operationalSalvageWeapons++;
		}
	}

	void Weapon.IWeaponManagerMembers.OnWeaponNonOperational(Weapon weapon)
	{
		if (weapon == null)
		{
			throw new ArgumentNullException("weapon");
		}
		_operationalWeapons.Remove(weapon);
		RefreshFireWeaponsEnabled();
		if (weapon.Rules.CanSalvage)
		{
			_operationalSalvageWeapons--;
		}
	}

	void Emitter.IWeaponManagerMembers.AddFireDelayedEmitter(Emitter emitter)
	{
		if (emitter == null)
		{
			throw new ArgumentNullException("emitter");
		}
		_delayedEmitters.Add(emitter);
		RefreshFireWeaponsEnabled();
	}

	void Emitter.IWeaponManagerMembers.RemoveFireDelayedEmitter(Emitter emitter)
	{
		if (emitter == null)
		{
			throw new ArgumentNullException("emitter");
		}
		_delayedEmitters.Remove(emitter);
		RefreshFireWeaponsEnabled();
	}

	void Emitter.IWeaponManagerMembers.OnEmitterFired(Emitter emitter)
	{
		LastWeaponFireTime = Sim.LogicalTime;
	}

	void BeamEmitter.IWeaponManagerMembers.AddEmittingBeam(BeamEmitter beamEmitter)
	{
		_emittingBeams.Add(beamEmitter);
		RefreshEmitBeamsEnabled();
	}

	void BeamEmitter.IWeaponManagerMembers.RemoveEmittingBeam(BeamEmitter beamEmitter)
	{
		_emittingBeams.Remove(beamEmitter);
		RefreshEmitBeamsEnabled();
	}

	void TargetManager.IWeaponManagerMembers.OnWeaponGainedExplicitTargetDisplayed()
	{
		_weaponsWithExplicitTargetsDisplayed++;
	}

	void TargetManager.IWeaponManagerMembers.OnWeaponLostExplicitTargetDisplayed()
	{
		_weaponsWithExplicitTargetsDisplayed--;
		if (_weaponsWithExplicitTargetsDisplayed < 0)
		{
			throw new Exception("Too many calls to OnWeaponLostExplicitTargetDisplayed.");
		}
	}

	/// <summary>
	/// Targets are culled even while weapons are suppressed; only the aim adjustment is skipped.
	/// </summary>
	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		foreach (Weapon weapon in _weapons)
		{
			weapon.ExplicitTargets.CullInvalid();
		}
		if (SuppressAllWeapons)
		{
			return;
		}
		if (_operationalWeapons.Count > 0)
		{
			_randSeed = Rand.UInt64();
			// The delegate captures nothing and reaches the manager through the data argument;
			// each worker gets an index range [start, end) of the operational list.
			FastParallel.For(0, _operationalWeapons.Count, delegate(int start, int end, object data)
			{
				((WeaponManager)data).AdjustAimAsyncStep(start, end);
			}, this);
			// After the parallel pass, each weapon's sync step runs one at a time in list order.
			for (int i = 0; i < _operationalWeapons.Count; i++)
			{
				_operationalWeapons[i].AdjustAimSyncStep();
			}
		}
	}

	private void AdjustAimAsyncStep(int startIndex, int endIndex)
	{
		for (int i = startIndex; i < endIndex; i++)
		{
			_operationalWeapons[i].AdjustAimAsyncStep(Sim.FixedUpdater.Interval, _randSeed);
		}
	}

	private void FireWeapons(FixedUpdater fixedUpdater, SceneRoot root)
	{
		if (SuppressAllWeapons)
		{
			return;
		}
		if (_delayedEmitters.Count > 0)
		{
			// A copy is iterated so the loop stays valid if a delayed fire adds or removes queued
			// emitters; an emitter that is no longer operational when its turn comes is skipped.
			using (TempList<Emitter> tempList = TempList<Emitter>.Alloc())
			{
				tempList.AddRange(_delayedEmitters);
				for (int i = 0; i < tempList.Count; i++)
				{
					Emitter emitter = tempList[i];
					if (emitter.IsOperational)
					{
						((IEmitterMembers)emitter).DoDelayedFire();
					}
				}
			}
		}
		if (_operationalWeapons.Count > 0)
		{
			FastParallel.For(0, _operationalWeapons.Count, delegate(int start, int end, object data)
			{
				((WeaponManager)data).TryFireAsyncStep(start, end);
			}, this);
			// As with emitters, the copy lets the operational list change during sync firing, and
			// IsOperational is checked again for each weapon.
			using (TempList<Weapon> tempList = TempList<Weapon>.Alloc())
			{
				tempList.AddRange(_operationalWeapons);
				for (int i = 0; i < tempList.Count; i++)
				{
					Weapon weapon = tempList[i];
					if (weapon.IsOperational)
					{
						weapon.TryFireSyncStep();
					}
				}
			}
		}
	}

	private void EmitBeams(FixedUpdater fixedUpdater, SceneRoot root)
	{
		if (!SuppressAllWeapons && _emittingBeams.Count > 0)
		{
			// Beams are emitted from a copy so callbacks may change _emittingBeams safely during
			// the loop.
			using (TempList<BeamEmitter> tempList = TempList<BeamEmitter>.Alloc())
			{
				tempList.AddRange(_emittingBeams);
				for (int i = 0; i < tempList.Count; i++)
				{
					((IBeamEmitterMembers)tempList[i]).DoEmitBeam();
				}
			}
		}
	}

	private void TryFireAsyncStep(int startIndex, int endIndex)
	{
		for (int i = startIndex; i < endIndex; i++)
		{
			_operationalWeapons[i].TryFireAsyncStep();
		}
	}

	/// <summary>
	/// The split-off ship's counters continue from this ship's values instead of restarting at
	/// int.MinValue.
	/// </summary>
	private void OnShipSplit(Ship oldShip, Ship newShip)
	{
		newShip.Weapons._nextGlobalTargetID = _nextGlobalTargetID;
		newShip.Weapons._nextLocalTargetID = _nextLocalTargetID;
	}

	private void RefreshAimWeaponsEnabled()
	{
		// Aiming runs only while at least one weapon is registered and the ship is not junk.
		base.FixedUpdatingEnabled = _weapons.Count > 0 && !Ship.IsJunk;
	}

	private void RefreshFireWeaponsEnabled()
	{
		void _Refresh()
		{
			// Queued delayed emitters keep the fire hook on even on a junk ship; operational
			// weapons alone need a non-junk ship.
			_fireWeaponsProxy.FixedUpdatingEnabled = _delayedEmitters.Count > 0 || (_operationalWeapons.Count > 0 && !Ship.IsJunk);
			_needsRefreshFireWeaponsEnabled = false;
		}
		// With no Sim the flag is set at once; otherwise one deterministic callback keyed by the
		// ship's ID is queued, and it reads the lists when it runs, so several changes before then
		// collapse into a single update.
		if (Sim == null)
		{
			_Refresh();
		}
		else if (!_needsRefreshFireWeaponsEnabled)
		{
			_needsRefreshFireWeaponsEnabled = true;
			Sim.EnqueueDeterministic(Ship.UniqueID, _Refresh);
		}
	}

	private void RefreshEmitBeamsEnabled()
	{
		// The beam hook is on exactly while some beam is emitting.
		_emitBeamsProxy.FixedUpdatingEnabled = _emittingBeams.Count > 0;
	}
}
