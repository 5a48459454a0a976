/*
 * Tracks every physical part on one ship on top of the generic parts base. It keeps side state for
 * repair, blueprint matching, per-cell listeners, buffs and per-bucket update callbacks. AddPart
 * and RemovePart wrap the base add and remove with actions that hook or unhook each part's health
 * and destroy events, then update counts, crew, cell handlers and saved links to other parts.
 * OnPartDestroyed picks an underlying part and a crew action, removes the part, spawns any
 * underlying parts, drops resource nuggets and clears doors that are no longer allowed. Blueprint
 * events are hooked once the ship's components exist, and construction events only after
 * OnConstructionManagerCreated is called; the handlers for both keep the damaged and unmatched
 * sets in step.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Repairs;
using Garvetix.Modes;
using Garvetix.Resources;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Math = System.Math;
using Mathf = Halfling.Mathx;

#pragma warning disable CS1591

namespace Garvetix.Ships.Parts
{
	internal class PartsManager : CommonBasePartsManager<Part>
	{
		/// <summary>
		/// Tells RemovePart what happens to crew standing inside the removed part's rect; every
		/// value, including None, refreshes or replaces those crew members.
		/// </summary>
		public enum CrewAction
		{
			None,
			Delete,
			Kill,
			Reset,
			Eject,
			EjectWithKillChance
		}
		
		/// <summary>
		/// Raised as a part enters DamagedRepairableParts, whether from being added damaged, a
		/// health change or leaving a construction queue.
		/// </summary>
		public event Action<Part>? DamagedPartAdded;
		public event Action<Part>? DamagedPartRemoved;

		public IReadOnlyCollection<Part> DamagedRepairableParts => _damagedRepairableParts;
		public IReadOnlyCollection<Part> UnmatchedParts => _unmatchedParts;
		/// <summary>
		/// True only when neither this manager nor the ship's blueprint parts report anything
		/// unmatched.
		/// </summary>
		public bool MatchesBlueprints
			=> _unmatchedParts.Count == 0 && Ship.BlueprintParts.UnmatchedParts.Count == 0;
		/// <summary>
		/// Counts kept by AddPart and RemovePart from the part's HealthType; every part adds to
		/// exactly one of the two.
		/// </summary>
		public int OperationalCount {get; private set;}
		public int StructuralCount {get; private set;}

		/// <summary>
		/// Parts with DamageFraction above zero that are not queued for construction,
		/// deconstruction or repair; the health and construction handlers keep this rule.
		/// </summary>
		private readonly HashSet<Part> _damagedRepairableParts = new HashSet<Part>();
		/// <summary>
		/// Parts with no matching blueprint part that are not queued for deconstruction.
		/// </summary>
		private readonly HashSet<Part> _unmatchedParts = new HashSet<Part>();
		/// <summary>
		/// Filled on demand by GetBuffManager, one manager per buff type.
		/// </summary>
		private readonly Dictionary<BuffType, BuffManager<PartBuffProvider, Part>> _buffManagers = new Dictionary<BuffType, BuffManager<PartBuffProvider, Part>>();
		/// <summary>
		/// Multicast delegates per cell; an entry is removed once its last callback leaves, so a
		/// key here always has at least one handler.
		/// </summary>
		private readonly Dictionary<IntVector2, Action<Part>> _cellAddHandlers = new Dictionary<IntVector2, Action<Part>>();
		private readonly Dictionary<IntVector2, Action<Part>> _cellRemoveHandlers = new Dictionary<IntVector2, Action<Part>>();
		/// <summary>
		/// Keyed by bucket number; each bucket owns one scene component on the ship that runs all
		/// of that bucket's callbacks.
		/// </summary>
		private readonly SortedDictionary<int, UpdateCallbacks> _updateCallbacks = new SortedDictionary<int, UpdateCallbacks>();
		private readonly SortedDictionary<int, FixedUpdateCallbacks> _fixedUpdateCallbacks = new SortedDictionary<int, FixedUpdateCallbacks>();

		public PartsManager(Ship ship) : base(ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			
			// Blueprint events are hooked later, in OnShipComponentsCreated.
			ship.ComponentsCreated += OnShipComponentsCreated;

			PartAdded += OnPhysicalPartAdded;
			PartRemoved += OnPhysicalPartRemoved;
		}

		/// <summary>
		/// Folds in the part count, the bounding circle's center and radius when there is one, and
		/// the mass, in that order. Hashes only agree when both sides add the same values in the
		/// same order, and a ship with no bounding circle adds nothing for it.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			Garvetix.Extensions.GetIntegrityHash(Count, iHash);
			if (BoundingCircle is Circle centerCircle) Garvetix.Extensions.GetIntegrityHash(centerCircle.Center, iHash);
			if (BoundingCircle is Circle radiusCircle) Garvetix.Extensions.GetIntegrityHash(radiusCircle.Radius, iHash);
			Garvetix.Extensions.GetIntegrityHash(Mass, iHash);
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			
			// Serializes a list copy of the current parts under the "Parts" path.
			writer.WriteToPath("Parts", new List<Part>(this));
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			var parts = reader.ReadFromPath<Part[]>("Parts");
			// Parts are put into CompareParts order before being added, so the add-time handlers
			// run in that order rather than in saved order; null entries are skipped.
			Array.Sort(parts, CompareParts);
			
			foreach (var part in parts)
				if (part != null)
					AddPart(part);
		}

		/// <summary>
		/// Turns the three bool options into PartFlags; for example builtByPlayer and
		/// underConstruction give BuiltByPlayer | UnderConstruction. defaultToMinHealth goes
		/// straight to the Part constructor, and the new part passes through AddPart before it is
		/// returned.
		/// </summary>
		public Part CreatePart(PartRules rules, IntVector2 loc, int rot, bool flipX, bool spawnedFromDestroyed = false, bool builtByPlayer = false, bool defaultToMinHealth = false, bool underConstruction = false)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			var flags = PartFlags.None;
			if (spawnedFromDestroyed)
				flags |= PartFlags.SpawnedFromDestroyed;
			if (builtByPlayer)
				flags |= PartFlags.BuiltByPlayer;
			if (underConstruction)
				flags |= PartFlags.UnderConstruction;

			var part = new Part(rules, loc, rot, flipX, flags, defaultToMinHealth);
			AddPart(part);
			return part;
		}

		public void AddPart(Part part)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			// The action given to the base add puts an already damaged, unqueued part into the
			// damaged set and subscribes to its health and destroy events.
			AddPart(part, (Action)(() =>
			{
				if (part.DamageFraction > 0 && !IsInConstructionManager(part))
				{
					_damagedRepairableParts.Add(part);
					DamagedPartAdded?.Invoke(part);
				}
				part.HealthChanged += OnPartHealthChanged;
				part.Destroyed += OnPartDestroyed;
			}));
			switch (part.Rules.HealthType)
			{
				case HealthType.Operational:
					OperationalCount++;
					break;
				case HealthType.Structural:
					StructuralCount++;
					break;
				default:
					// Any HealthType other than Operational or Structural throws.
					throw new ArgumentOutOfRangeException();
			}
			using (var crew = TempList<ShipCrew>.Alloc())
			{
				// Crew inside the new part's rect re-evaluate which part they stand on.
				crew.AddRange(Ship.Crew.GetCrewAt(part.Rect));
				for (var i = 0; i < crew.Count; i++)
					crew[i].UpdateCurrentPart();

				// Rects run from Left and Top up to but not including Right and Bottom, so Left 2,
				// Right 4, Top 0, Bottom 1 visits cells (2,0) and (3,0) and fires each cell's
				// handler once.
				var rect = part.Rect;
				for (var y = rect.Top; y < rect.Bottom; y++)
				{
					for (var x = rect.Left; x < rect.Right; x++)
					{
						var cell = new IntVector2(x, y);
						if (_cellAddHandlers.TryGetValue(cell, out var callback))
							callback(part);
					}
				}

				// Restores saved self-targets: metadata maps this part's save data to weapon parts
				// and component IDs that targeted it. A weapon gets this part queued as an
				// explicit target only when its current confirmed target is gone from the sim and
				// its rules save this part's categories.
				if (Ship.Metadata.WeaponSelfTargets
				   .TryGetKeys(new PartSaveData(part), out var weapontargetCompIDs))
				{
					using (var pairs = TempList<(PartSaveData Target, ID<PartComponentRules> TargetComponentRulesID)>.Alloc(weapontargetCompIDs))
					{
						foreach (var (target, targetComponentRulesID) in pairs)
						{
							var targetPart = GetExactPart(target, PartRectType.Normal);
							if (targetPart != null &&
								targetPart.TryGetComponent<Weapon>(targetComponentRulesID, out var weapon) &&
								(weapon.ExplicitTargets.CurConfirmedTarget?.Target?.ExistsInSim(Sim) != true) &&
								weapon.Rules.ShouldSaveSelfTargetPartCategories(part))
							{
								var weaponTarget = new WeaponTarget(weapon, part, new CommandID(null, int.MaxValue),
									true);
								weapon.ExplicitTargets.EnqueueTarget(weaponTarget, false, true);
							}
						}
					}
				}

				// Relinks crew sources recorded in metadata as targeting this part, for parts
				// whose rules allow it.
				if (part.Rules.CanBeCrewSourceTarget &&
					Ship.Metadata.CrewSourceTargets.TryGetKeys(new PartSaveData(part),
						out var crewSourcePartSaveData))
				{
					foreach (var saveData in crewSourcePartSaveData)
					{
						var sourcePart = Ship.Parts.GetExactPart(saveData, PartRectType.Normal);
						if (sourcePart != null)
						{
							var crewSource = CrewSource.GetOnPart(sourcePart);
							crewSource?.AddPartTarget(part);
						}
					}
				}

				// For each part recorded against this one, every resource type that part can
				// target and this part can supply is matched up. Each consumer of that type on it
				// gains this part as a supplier unless it already targets it.
				if (part.Rules.CanBeResourceSupplierForTypes != null &&
					Ship.Metadata.ResourceSupplierTargets.TryGetValues(new PartSaveData(part),
						out var resourceSupplierPartSaveData))
					foreach (var saveData in resourceSupplierPartSaveData)
					{
						var supplierPart = Ship.Parts.GetExactPart(saveData, PartRectType.Normal);
						if (supplierPart != null && part.Rules.CanBeResourceSupplierOf(supplierPart.Rules))
						{
							foreach (var canBeResourceSupplierType in supplierPart.Rules
										.CanBeResourceSupplierTargetForTypes)
							{
								if (part.Rules.CanBeResourceSupplierForType(canBeResourceSupplierType))
								{
									foreach (var consumer in BaseResourceConsumer.GetAllOfTypeOnPart(
										canBeResourceSupplierType, supplierPart))
									{
										if (!consumer.IsTargetingSupplier(part))
											consumer.AddSupplierTarget(part);
									}
								}
							}
						}
					}
			}
		}

		public void RemovePart(Part part, CrewAction crewAction, bool destroyed, bool removeDoors)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			// Doors are removed before the part, using the destroyed flag for each door.
			if (removeDoors)
			{
				foreach (var door in part.GetDoors())
					Ship.Doors.RemoveDoor(door, destroyed);
			}
			
			// Unhooking here stops later health or destroy events from the removed part reaching
			// the sets; leaving the damaged set raises DamagedPartRemoved.
			RemovePart(part, (Action) (() =>
			{
				part.HealthChanged -= OnPartHealthChanged;
				part.Destroyed -= OnPartDestroyed;
				if (_damagedRepairableParts.Remove(part))
					DamagedPartRemoved?.Invoke(part);
			}));
			switch (part.Rules.HealthType)
			{
				case HealthType.Operational:
					OperationalCount--;
					break;
				case HealthType.Structural:
					StructuralCount--;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// Each branch copies the crew found in the part's rect into a pooled list and then
			// acts on that list.
			switch (crewAction)
			{
				case CrewAction.None:
					using (var crew = TempList<ShipCrew>.Alloc())
					{
						crew.AddRange(Ship.Crew.GetCrewAt(part.Rect));
						for (var i = 0; i < crew.Count; i++)
							crew[i].UpdateCurrentPart();
					}
					break;
				case CrewAction.Delete:
				case CrewAction.Kill:
					using (var crew = TempList<ShipCrew>.Alloc())
					{
						crew.AddRange(Ship.Crew.GetCrewAt(part.Rect));
						for (var i = 0; i < crew.Count; i++)
						{
							if (crewAction == CrewAction.Kill)
								crew[i].Soul.Kill(DeathCause.LostInSpace);
							else
								crew[i].Soul.Delete();
						}
					}
					break;
				case CrewAction.Reset:
					using (var crew = TempList<ShipCrew>.Alloc())
					{
						crew.AddRange(Ship.Crew.GetCrewAt(part.Rect));
						for (var i = 0; i < crew.Count; i++)
						{
							var soul = crew[i].Soul;
							// A soul that cannot be reset to its source is deleted instead.
							if (!soul.ResetToSource())
								soul.Delete();
						}
					}
					break;
				case CrewAction.Eject:
				case CrewAction.EjectWithKillChance:
					using (var crew = TempList<ShipCrew>.Alloc())
					{
						crew.AddRange(Ship.Crew.GetCrewAt(part.Rect));
						for (var i = 0; i < crew.Count; i++)
						{
							// Each crew member rolls separately; with a kill chance of 0.25, a
							// roll of 0.1 kills and a roll of 0.6 ejects.
							if (crewAction == CrewAction.EjectWithKillChance &&
								Rand.Single() < part.Rules.CrewKillChanceWhenDestroyed)
							{
								crew[i].Soul.Kill(DeathCause.LostInSpace);
								continue;
							}

							var spaceCrew = crew[i].ConvertToSpaceCrew();
							var body = spaceCrew.Physics.Body;
							// The throw is added to the body's existing velocity, in a random
							// direction at the rules' throw speed.
							body.LinearVelocity += (System.Numerics.Vector2)Vector2.FromAngle((float)Rand.Direction()) * part.Rules.CrewThrowSpeedWhenDestroyed;
						}
					}
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(crewAction), crewAction, null);
			}
			
			if (part.Rules.CanBeCrewSourceTarget)
				CrewSource.RemoveTargetPartFromAllSources(part);

			
			// Remove handlers fire per covered cell, the same way as in AddPart.
			var rect = part.Rect;
			for (var y = rect.Top; y < rect.Bottom; y++)
			{
				for (var x = rect.Left; x < rect.Right; x++)
				{
					var cell = new IntVector2(x, y);
					if (_cellRemoveHandlers.TryGetValue(cell, out var callback))
						callback(part);
				}
			}
			
			// A destroyed marker is left only for a destroyed part that was not itself spawned
			// from a destroyed part, has no marker already in its rect and is not queued for
			// deconstruction.
			if (destroyed && (part.Flags & PartFlags.SpawnedFromDestroyed) == 0 &&
				!Ship.DestroyedParts.HasPartAt(part.Rect) &&
				(Ship.OptionalConstructionManager?.IsDeconstructionQueued(part) != true))
			{
				Ship.DestroyedParts.CreateDestroyedPart(part.Rules, part.Location, part.Rotation, part.FlipX);
			}
		}

		/// <summary>
		/// Takes the given share of the part's full health from it (at least one point for any
		/// share above zero), as a hit of the damage type, and plays the effects on it.
		/// </summary>
		public void DamagePartByFractionOfMaxHealth(Part part, float fraction, ID<DamageType>? damageType = null, Simulation.MediaEffects.MultiMediaEffectRules? mediaEffects = null)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			// The share is rounded up: a fraction of 0.1 on a part with MaxHealth 25 gives 2.5,
			// which becomes a hit of 3.
			part.OnHit((int)Math.Ceiling(fraction * part.Rules.MaxHealth), damageType);
			part.PlayOneShotMediaEffects(mediaEffects);
		}

		public void RepairAllParts()
		{
			// Each pass sets the first part to full health. The loop ends only because
			// OnPartHealthChanged then drops that part from the set.
			while (_damagedRepairableParts.Count > 0)
			{
				var part = _damagedRepairableParts.First();
				part.Health = part.Rules.MaxHealth;
			}
		}

		public int GetTotalCostToRepairDamagedParts()
		{
			int result = 0;
			if (_damagedRepairableParts.Count > 0)
			{
				foreach (var damagedRepairablePart in _damagedRepairableParts)
				{
					// Parts spawned from destroyed parts add nothing; an empty set gives 0.
					if ((damagedRepairablePart.Flags & PartFlags.SpawnedFromDestroyed) == 0)
						result += damagedRepairablePart.CreditCostToRepair;
				}
			}
			return result;
		}

		public BuffManager<PartBuffProvider, Part> GetBuffManager(BuffType buffType)
		{
			if (buffType == null)
				throw new ArgumentNullException(nameof(buffType));
			
			// Creates and stores a manager the first time a buff type is asked for, then always
			// returns that same instance.
			if (!_buffManagers.TryGetValue(buffType, out var buffManager))
				_buffManagers.Add(buffType, buffManager = new BuffManager<PartBuffProvider, Part>(buffType));
			return buffManager;
		}

		public void RegisterCellAddHandler(IntVector2 cell, Action<Part> callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			// A missing cell leaves handler null, and adding to null gives just the callback;
			// registering the same callback twice makes it run twice.
			_cellAddHandlers.TryGetValue(cell, out var handler);
			handler += callback;
			_cellAddHandlers[cell] = handler;
		}

		public void UnregisterCellAddHandler(IntVector2 cell, Action<Part> callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			// Unknown cells or callbacks are ignored; removing the last callback leaves null, so
			// the cell's entry is dropped.
			if (_cellAddHandlers.TryGetValue(cell, out var handler))
			{
				handler -= callback;
				if (handler != null)
					_cellAddHandlers[cell] = handler;
				else
					_cellAddHandlers.Remove(cell);
			}
		}

		public void RegisterCellRemoveHandler(IntVector2 cell, Action<Part> callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			// Same combining rule as RegisterCellAddHandler.
			_cellRemoveHandlers.TryGetValue(cell, out var handler);
			handler += callback;
			_cellRemoveHandlers[cell] = handler;
		}

		public void UnregisterCellRemoveHandler(IntVector2 cell, Action<Part> callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			// Same removal rule as UnregisterCellAddHandler.
			if (_cellRemoveHandlers.TryGetValue(cell, out var handler))
			{
				handler -= callback;
				if (handler != null)
					_cellRemoveHandlers[cell] = handler;
				else
					_cellRemoveHandlers.Remove(cell);
			}
		}

		public void RegisterUpdateCallback(int bucket, SceneComponent.UpdateCallback callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			// The first callback for a bucket creates its component. While a simulation exists,
			// adding it to the ship is queued on the non-deterministic queue; otherwise it is
			// added at once.
			if (!_updateCallbacks.TryGetValue(bucket, out var callbacks))
			{
				_updateCallbacks.Add(bucket, callbacks = new UpdateCallbacks(bucket));
				if (Sim != null)
					Sim.EnqueueNonDeterministic(() => Ship.Components.Add(callbacks));
				else
					Ship.Components.Add(callbacks);
			}
			callbacks.Callbacks.Add(callback);
		}

		public void RegisterFixedUpdateCallback(int bucket, SceneComponent.FixedUpdateCallback callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			if (!_fixedUpdateCallbacks.TryGetValue(bucket, out var callbacks))
			{
				_fixedUpdateCallbacks.Add(bucket, callbacks = new FixedUpdateCallbacks(bucket));
				// Fixed-update components go through the deterministic queue keyed by the ship's
				// unique ID instead.
				if (Sim != null)
					Sim.EnqueueDeterministic(Ship.UniqueID, () => Ship.Components.Add(callbacks));
				else
					Ship.Components.Add(callbacks);
			}
			callbacks.Callbacks.Add(callback);
		}

		public void UnregisterUpdateCallback(int bucket, SceneComponent.UpdateCallback callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			// Unlike the cell handlers, removing a callback that was never registered throws.
			if (!_updateCallbacks.TryGetValue(bucket, out var callbacks) ||
			    !callbacks.Callbacks.Remove(callback))
			{
				throw new InvalidOperationException(
					"The specified callback was not registered for the specified update bucket.");
			}

			// An emptied bucket is forgotten, and its component is taken off the ship, deferred in
			// the same way it was added.
			if (callbacks.Callbacks.Count == 0)
			{
				_updateCallbacks.Remove(bucket);
				if (Sim != null)
					Sim.EnqueueNonDeterministic(() => Ship.Components.Remove(callbacks));
				else
					Ship.Components.Remove(callbacks);
			}
		}

		public void UnregisterFixedUpdateCallback(int bucket, SceneComponent.FixedUpdateCallback callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			
			if (!_fixedUpdateCallbacks.TryGetValue(bucket, out var callbacks) ||
			    !callbacks.Callbacks.Remove(callback))
			{
				throw new InvalidOperationException(
					"The specified callback was not registered for the specified fixed-update bucket.");
			}

			// Same teardown as UnregisterUpdateCallback, on the deterministic queue.
			if (callbacks.Callbacks.Count == 0)
			{
				_fixedUpdateCallbacks.Remove(bucket);
				if (Sim != null)
					Sim.EnqueueDeterministic(Ship.UniqueID, () => Ship.Components.Remove(callbacks));
				else
					Ship.Components.Remove(callbacks);
			}
		}

		/// <summary>
		/// Until this runs, construction, deconstruction and repair queue changes do not reach the
		/// damaged or unmatched sets.
		/// </summary>
		public void OnConstructionManagerCreated(ConstructionManager cm)
		{
			cm.PartConstructionQueued += OnPartConstructionQueued;
			cm.PartConstructionUnqueued += OnPartConstructionUnqueued;
			cm.PartDeconstructionQueued += OnPartDeconstructionQueued;
			cm.PartDeconstructionUnqueued += OnPartDeconstructionUnqueued;
			cm.PartRepairQueued += OnPartRepairQueued;
			cm.PartRepairUnqueued += OnPartRepairUnqueued;
		}

		private void OnShipComponentsCreated(object? sender, EventArgs e)
		{
			Ship.BlueprintParts.PartAdded += OnBlueprintPartAdded;
			Ship.BlueprintParts.PartRemoving += OnBlueprintPartRemoving;
		}

		private void OnBlueprintPartAdded(BlueprintPart blueprintPart)
		{
			// A physical part that now has a blueprint match stops being unmatched.
			var part = GetMatchingPart(blueprintPart);
			if (part != null)
				_unmatchedParts.Remove(part);
		}

		private void OnBlueprintPartRemoving(BlueprintPart blueprintPart)
		{
			var part = GetMatchingPart(blueprintPart);
			if (part != null)
			{
				// A physical part losing its blueprint becomes unmatched unless it is queued for
				// deconstruction.
				if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(part) != true)
					_unmatchedParts.Add(part);
			}
		}

		private void OnPhysicalPartAdded(Part part)
		{
			// A new part with no blueprint match counts as unmatched unless deconstruction is
			// already queued for it.
			var matchingBlueprintPart = Ship.BlueprintParts.GetMatchingPart(part);
			if (matchingBlueprintPart == null)
			{
				if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(part) != true)
					_unmatchedParts.Add(part);
			}
		}

		private void OnPhysicalPartRemoved(Part part)
		{
			_unmatchedParts.Remove(part);
		}

		private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
		{
			// Re-checks set membership after every health change; the events fire only when the
			// set actually changes.
			if (part.DamageFraction > 0 && !IsInConstructionManager(part))
			{
				if (_damagedRepairableParts.Add(part))
					DamagedPartAdded?.Invoke(part);
			}
			else if (_damagedRepairableParts.Remove(part))
				DamagedPartRemoved?.Invoke(part);
		}

		private void OnPartDestroyed(object? sender, EventArgs e)
		{
			var part = (Part) sender!;

			PartRules? underlyingPartRules;
			// No underlying part is made unless the rules create one or the part is salvaged, the
			// SpawnUnderlying flag is set and the part is not self-destructing. After that,
			// UnderlyingPart is preferred over UnderlyingPartPerTile.
			if (!part.Rules.CreateUnderlyingWhenDestroyed && (part.Flags & PartFlags.Salvaged) == 0)
				underlyingPartRules = null;
			else if ((part.Flags & PartFlags.SpawnUnderlying) == 0)
				underlyingPartRules = null;
			else if ((part.Flags & PartFlags.SelfDestructing) != 0)
				underlyingPartRules = null;
			
			else if (part.Rules.UnderlyingPart != default)
				underlyingPartRules = Ship.Rules.PartsByID[part.Rules.UnderlyingPart];
			else if (part.Rules.UnderlyingPartPerTile != default)
				underlyingPartRules = Ship.Rules.PartsByID[part.Rules.UnderlyingPartPerTile];
			else
				underlyingPartRules = null;

			// salvaged holds true when the Salvaged flag is clear; it is passed on as is to
			// DropNuggets.
			var salvaged = (part.Flags & PartFlags.Salvaged) == 0;
			CrewAction crewAction;
			// With no underlying part, or an external one, crew are ejected: plainly when the
			// Salvaged flag is set, and with a kill chance otherwise. On an internal underlying
			// part crew stay if it has a nonzero crew speed factor, and are killed if not.
			if (underlyingPartRules == null || underlyingPartRules.IsExternal)
				crewAction = !salvaged ? CrewAction.Eject : CrewAction.EjectWithKillChance;
			else
			{
				if (underlyingPartRules.CrewSpeedFactor.IsNonZero)
					crewAction = CrewAction.None;
				else
					crewAction = CrewAction.Kill;
			}

			// A batch update started here is ended at the end of this method with the part's rect
			// and prohibited cells.
			var inConstructionBatchUpdate = Ship.OptionalConstructionManager?.TryBeginBatchUpdate() == true;
			var removeDoors = Ship.OptionalConstructionManager?.IsDeconstructionQueued(part) != true;
			// removeDoors fills RemovePart's destroyed argument, and RemovePart removes no doors
			// here; doors are handled by the loop below.
			RemovePart(part, crewAction, removeDoors, false);

			var builtByPlayer = (part.Flags & PartFlags.BuiltByPlayer) != 0;

			TempDictionary<ID<ResourceRules>, int>? underlyingResources = null;
			if (underlyingPartRules != null)
			{
				if (part.Rules.UnderlyingPart != default)
				{
					// Rotation and flip carry over only when the underlying rules allow them.
					var rotation = underlyingPartRules.IsRotateable ? part.Rotation : 0;
					var flipX = underlyingPartRules.IsFlippable ? part.FlipX : false;
					
					// Health is scaled by a lerp from the destroyed-health fraction toward 1. For
					// example 0.5 and SalvageFraction 0.5 give 0.75, so MaxHealth 40 gives 30
					// after truncation.
					var salvageFraction = Mathf.Lerp(part.Rules.DestroyedPartHealthFraction, 1, part.SalvageFraction);
					var underlyingHealth = (int) (underlyingPartRules.MaxHealth * salvageFraction);
					// Created with spawnedFromDestroyed set, so destroying it later leaves no
					// destroyed marker.
					var underlyingPart = CreatePart(underlyingPartRules, part.Location, rotation, flipX,
						true, builtByPlayer);
					underlyingPart.Health = underlyingHealth;

					// Tallies the underlying parts' resources so they are not dropped again as
					// nuggets.
					underlyingResources ??= TempDictionary<ID<ResourceRules>, int>.Alloc();
					foreach (var (resourceType, resourceCount) in underlyingPart.Rules.Resources)
						underlyingResources.AddCount(resourceType, resourceCount);
				}
				else if (part.Rules.UnderlyingPartPerTile != default)
				{
					var rotation = underlyingPartRules.IsRotateable ? part.Rotation : 0;
					var flipX = underlyingPartRules.IsFlippable ? part.FlipX : false;
					
					var salvageFraction = Mathf.Lerp(part.Rules.DestroyedPartHealthFraction, 1, part.SalvageFraction);
					var underlyingHealth = (int) (underlyingPartRules.MaxHealth * salvageFraction);
					// One underlying part per physical cell, each given the same health.
					foreach (var cell in part.PhysicalRect)
					{
						var underlyingPart = CreatePart(underlyingPartRules, cell, rotation, flipX, true, builtByPlayer);
						underlyingPart.Health = underlyingHealth;
						
						underlyingResources ??= TempDictionary<ID<ResourceRules>, int>.Alloc();
						foreach (var (resourceType, resourceCount) in underlyingPart.Rules.Resources)
							underlyingResources.AddCount(resourceType, resourceCount);
					}
				}
			}

			// The world rect is shrunk by 0.25 on each axis. Nuggets take the ship's velocity at
			// its center.
			var tightRect = Ship.DetTransformShapeToWorld<RotRect>(part.PhysicalRect).Inflate(-0.25f, -0.25f);
			var velocity = (Vector2)Ship.Physics.Body.GetLinearVelocityFromWorldPoint(tightRect.Center);
			if (part.Rules.Resources.Length > 0)
			{
				var constructionTracker = part.IsUnderConstruction
					? PartConstructionTracker.GetConstructionTracker(part)
					: null;
				foreach (var (resourceType, count) in part.Rules.Resources)
				{
					int salvageCount;
					// A part under construction drops only what its tracker has stored. Otherwise
					// it drops its rule count less what the underlying parts use: 10 of a resource
					// with 4 underlying drops 6, and a negative result throws.
					if (constructionTracker != null)
						salvageCount = constructionTracker.GetStoredResources(resourceType);
					else
					{
						salvageCount = count;
						if (underlyingResources != null)
						{
							salvageCount -= underlyingResources.GetCount(resourceType);
							if (salvageCount < 0)
							{
								throw new InvalidOperationException(
									$"The underlying parts of {part.Rules.ID} use more {resourceType} resources than it does.");
							}
						}
					}
					
					Sim.Nuggets.DropNuggets(resourceType,
						salvageCount,
						tightRect,
						NuggetDropSource.Part,
						part.SalvageFraction,
						salvaged,
						builtByPlayer, 
						Ship,
						velocity);
				}
			}
			// Returns the pooled dictionary; it is only allocated when an underlying part was
			// made.
			underlyingResources?.Dispose();
			underlyingResources = null;
			
			// Remove the doors around this part that are no longer allowed
			foreach (var doorLoc in DoorsManager.GetAllDoorLocationsFor(part.Rect))
			{
				var door = Ship.Doors[doorLoc];
				if (door != null)
				{
					// Checks whether the parts now on both sides of the door location, either of
					// which may be missing, still allow a door.
					var parta = this[doorLoc.Cell, PartRectType.Normal];
					var partb = this[doorLoc.OppositeCell, PartRectType.Normal];
					if (!PartRules.AllowsDoorBetween(doorLoc, parta?.Rules, parta?.Location ?? IntVector2.Zero, parta?.Rotation ?? 0, parta?.FlipX ?? false, partb?.Rules, partb?.Location ?? IntVector2.Zero, partb?.Rotation ?? 0, partb?.FlipX ?? false))
					{
						Ship.Doors.RemoveDoor(door, removeDoors);

						// A door under construction drops its tracker's stored resources; a
						// finished door drops its full rule count.
						var constructionTracker = door.IsUnderConstruction
							? DoorConstructionTracker.GetConstructionTracker(door)
							: null;
						if (door.Rules.Resources.Length > 0)
						{
							var doorBuiltByPlayer = (door.Flags & DoorFlags.BuiltByPlayer) != 0;
							foreach (var (resourceType, count) in door.Rules.Resources)
							{
								int salvageCount;
								if (constructionTracker != null)
									salvageCount = constructionTracker.GetStoredResources(resourceType);
								else
									salvageCount = count;
								
								Sim.Nuggets.DropNuggets(resourceType,
									salvageCount,
									tightRect,
									NuggetDropSource.Part,
									part.SalvageFraction,
									salvaged,
									doorBuiltByPlayer,
									Ship,
									velocity);
							}
						}
					}
				}
			}

			// Spawn temp construction tiles for a salvaged part that is queued for deconstruction
			if (part.Rules.TempConstructionPartPerTile != default && 
			    (part.Flags & PartFlags.Salvaged) != 0 && 
			    ((part.Flags & PartFlags.SpawnUnderlying) != 0))
			{
				// Temp tiles are spawned only while deconstruction is still queued.
				if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(part) == true)
					Ship.OptionalConstructionManager?.SpawnTempConstructionTiles(part);
			}

			if (inConstructionBatchUpdate)
				Ship.OptionalConstructionManager?.EndBatchUpdate(part.Rect, part.GetProhibitedCells(), part.Rules.ProhibitedBy, part.Rules.IsUnderlying);
		}

		private bool IsInConstructionManager(Part part)
		{
			// Without a construction manager nothing counts as queued.
			var cm = Ship.OptionalConstructionManager;
			if (cm == null)
				return false;

			return cm.IsConstructionQueued(part) || cm.IsDeconstructionQueued(part) || cm.IsRepairQueued(part);
		}

		private void OnPartConstructionQueued(QueuedPartConstruction qpc)
		{
			// Queuing construction takes the exact part and every part overlapping the queued rect
			// out of the damaged set. Overlapping parts also leave the unmatched set.
			var exactPart = GetExactPart(qpc.Part, PartRectType.Normal);
			if (exactPart != null)
			{
				if (_damagedRepairableParts.Remove(exactPart))
					DamagedPartRemoved?.Invoke(exactPart);
			}
			
			foreach (var cell in qpc.Part.Rect)
			{
				var part = this[cell, PartRectType.Normal];
				if (part != null)
				{
					_unmatchedParts.Remove(part);
					if (_damagedRepairableParts.Remove(part))
						DamagedPartRemoved?.Invoke(part);
				}
			}
		}

		private void OnPartConstructionUnqueued(QueuedPartConstruction qpc)
		{
			var exactPart = GetExactPart(qpc.Part, PartRectType.Normal);
			if (exactPart != null)
			{
				// Unqueuing re-applies both set rules to the exact part and to the overlapping
				// parts.
				if (exactPart.DamageFraction > 0 && !IsInConstructionManager(exactPart) && 
				    _damagedRepairableParts.Add(exactPart))
					DamagedPartAdded?.Invoke(exactPart);
			}
			foreach (var cell in qpc.Part.Rect)
			{
				var part = this[cell, PartRectType.Normal];
				if (part != null)
				{
					if (part.MatchingBlueprintPart == null &&
						Ship.ConstructionManager.IsDeconstructionQueued(part) != true)
					{
						_unmatchedParts.Add(part);
					}
					if (part.DamageFraction > 0 && !IsInConstructionManager(part) && _damagedRepairableParts.Add(part))
						DamagedPartAdded?.Invoke(part);
				}
			}
		}

		private void OnPartDeconstructionQueued(QueuedPartDeconstruction qpd)
		{
			// A part queued for deconstruction leaves both sets.
			if (_damagedRepairableParts.Remove(qpd.Part))
				DamagedPartRemoved?.Invoke(qpd.Part);
			_unmatchedParts.Remove(qpd.Part);
		}

		private void OnPartDeconstructionUnqueued(QueuedPartDeconstruction qpd)
		{
			// Only parts still on this ship are put back into the sets.
			if (qpd.Part.Ship == Ship)
			{
				if (qpd.Part.DamageFraction > 0 && !IsInConstructionManager(qpd.Part) &&
					_damagedRepairableParts.Add(qpd.Part))
				{
					DamagedPartAdded?.Invoke(qpd.Part);
				}

				if (qpd.Part.MatchingBlueprintPart == null &&
					Ship.ConstructionManager.IsDeconstructionQueued(qpd.Part) != true)
				{
					_unmatchedParts.Add(qpd.Part);
				}
			}
		}

		private void OnPartRepairQueued(QueuedPartRepair qpr)
		{
			// A part queued for repair leaves the damaged set until unqueued.
			if (_damagedRepairableParts.Remove(qpr.Part))
				DamagedPartRemoved?.Invoke(qpr.Part);
		}

		private void OnPartRepairUnqueued(QueuedPartRepair qpr)
		{
			if (qpr.Part.Ship == Ship)
			{
				if (qpr.Part.DamageFraction > 0 && !IsInConstructionManager(qpr.Part) && _damagedRepairableParts.Add(qpr.Part))
					DamagedPartAdded?.Invoke(qpr.Part);
			}
		}
		
		/// <summary>
		/// One scene component per update bucket that runs every callback registered for it.
		/// </summary>
		private class UpdateCallbacks : SceneComponent
		{
			public List<UpdateCallback> Callbacks {get;} = new List<UpdateCallback>();

			public UpdateCallbacks(int bucket)
			{
				UpdateBucket = bucket;
			}
			
			protected override void Update(SceneRoot root)
			{
				// Runs a pooled copy, so callbacks may register or unregister during the loop
				// without disturbing it.
				using var callbacks = TempList<UpdateCallback>.Alloc(Callbacks);
				for (var i = 0; i < callbacks.Count; i++)
					callbacks[i](root);
			}
		}

		private class FixedUpdateCallbacks : SceneComponent
		{
			public List<FixedUpdateCallback> Callbacks {get;} = new List<FixedUpdateCallback>();

			public FixedUpdateCallbacks(int bucket)
			{
				FixedUpdateBucket = bucket;
			}

			protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
			{
				// Copied for the same reason as in UpdateCallbacks.
				using var callbacks = TempList<FixedUpdateCallback>.Alloc(Callbacks);
				for (var i = 0; i < callbacks.Count; i++)
					callbacks[i](fixedUpdater, root);
			}
		}
	}
}
