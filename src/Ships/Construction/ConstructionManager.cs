/*
 * Keeps the ship's pending work in five queues: part construction, part deconstruction, door
 * construction, door deconstruction and part repair. Each queue is indexed by key and by occupied
 * cell, and part constructions also by prohibited cell, so a change at one spot refreshes only
 * nearby entries' ready state. Public Queue and Cancel methods go through private Add and
 * TryRemove pairs. These keep the indexes, the running anticipated resource deltas and the crew
 * capacity delta in step, then raise the matching event and AnyConstructionChanged. Physical part
 * and door changes from the ship feed back in, mostly deferring queue removals through
 * Sim.EnqueueDeterministic. While anything is queued or nuggets remain, FixedUpdate pauses work on
 * a fast-moving ship, hands resources to ready sinks, may cancel everything when stuck, and routes
 * deconstruction nuggets to sinks.
 */
namespace Garvetix.Ships.Construction
{
	using Garvetix.Resources;
	using Crew.Jobs;
	using Data;
	using Doors;
	using Game.Multiplayer;
	using Halfling;
	using Halfling.Geometry;
	using Halfling.Pooling;
	using Halfling.Scene2D;
	using Halfling.Serialization.Generic;
	using Halfling.Timing;
	using Parts;
	using Parts.Construction;
	using Resources;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Fixed updates are off until RefreshFixedUpdatingEnabled finds queued work or registered
	/// nuggets.
	/// </summary>
	internal class ConstructionManager : PermanentShipComponent
	{
		#region Public Events

		/// <summary>
		/// Each Queued and Unqueued pair is raised by the matching private Add or TryRemove method
		/// after indexes and resource deltas are updated, so handlers see consistent state.
		/// </summary>
		public event Action<QueuedPartConstruction> PartConstructionQueued;
		public event Action<QueuedPartConstruction> PartConstructionUnqueued;

		public event Action<QueuedPartDeconstruction> PartDeconstructionQueued;
		public event Action<QueuedPartDeconstruction> PartDeconstructionUnqueued;

		public event Action<QueuedDoorConstruction> DoorConstructionQueued;
		public event Action<QueuedDoorConstruction> DoorConstructionUnqueued;

		public event Action<QueuedDoorDeconstruction> DoorDeconstructionQueued;
		public event Action<QueuedDoorDeconstruction> DoorDeconstructionUnqueued;

		public event Action<QueuedPartRepair> PartRepairQueued;
		public event Action<QueuedPartRepair> PartRepairUnqueued;

		/// <summary>
		/// Raised right after every kind-specific queued or unqueued event, with empty event args.
		/// </summary>
		public event EventHandler<EventArgs> AnyConstructionChanged;

		#endregion

		#region Public Interfaces

		/// <summary>
		/// AddPartDeconstruct calls OnDeconstructing on each component of the part that implements
		/// this, and TryRemovePartDeconstruct calls OnNotDeconstructing.
		/// </summary>
		public interface IDeconstructionNotify
		{
			void OnDeconstructing();

			void OnNotDeconstructing();
		}

		#endregion
		#region Private Interfaces

		/// <summary>
		/// The manager reaches these through an explicit cast. RefreshReady gets false while the
		/// ship is moving and null otherwise, and OnRemoved runs once an entry has left its
		/// indexes.
		/// </summary>
		public interface IQueuedConstructionMembers
		{
			void RefreshReady(bool? forceReady = null);

			void OnRemoved();
		}

		#endregion

		#region Private Fields

		/// <summary>
		/// While true, physical part add and remove handlers skip their RefreshPartRect, and
		/// EndBatchUpdate does one refresh for the whole region.
		/// </summary>
		private bool _isDoingBatchUpdate;
		/// <summary>
		/// Recomputed each fixed update from ship speed; while true, every RefreshReady call forces
		/// entries not ready.
		/// </summary>
		private bool _isShipMoving;
		/// <summary>
		/// Null means stale. It is cleared on every part deconstruction add or remove and on every
		/// physical part add or remove.
		/// </summary>
		private bool? _cachedHasHighPriorityParts;

		/// <summary>
		/// One entry per PartInfo; Dictionary.Add throws on a duplicate key, so a part can't be
		/// queued twice.
		/// </summary>
		private readonly Dictionary<PartInfo, QueuedPartConstruction> _partAdds = new Dictionary<PartInfo, QueuedPartConstruction>();
		/// <summary>
		/// Every cell of a queued part's Rect maps to the constructions covering it. Empty lists
		/// are deleted, so ContainsKey means at least one entry.
		/// </summary>
		private readonly Dictionary<IntVector2, List<QueuedPartConstruction>> _partAddsByCell = new Dictionary<IntVector2, List<QueuedPartConstruction>>();
		/// <summary>
		/// Keyed by (prohibit category, cell) from the queued part's rules. RefreshPartRect uses it
		/// to find constructions that a part prohibited by that category can affect.
		/// </summary>
		private readonly Dictionary<(ID<ProhibitCategory>, IntVector2), List<QueuedPartConstruction>> _partAddsByProhibited = new Dictionary<(ID<ProhibitCategory>, IntVector2), List<QueuedPartConstruction>>();
		/// <summary>
		/// Subset of _partAdds whose entries currently report blocked, kept up to date through each
		/// entry's blocked and unblocked events.
		/// </summary>
		private readonly HashSet<QueuedPartConstruction> _blockedAdds = new HashSet<QueuedPartConstruction>();
		private readonly Dictionary<Part, QueuedPartDeconstruction> _partRemoves = new Dictionary<Part, QueuedPartDeconstruction>();
		/// <summary>
		/// Same cell indexing as _partAddsByCell, for deconstructions.
		/// </summary>
		private readonly Dictionary<IntVector2, List<QueuedPartDeconstruction>> _partRemovesByCell = new Dictionary<IntVector2, List<QueuedPartDeconstruction>>();
		private readonly Dictionary<DoorInfo, QueuedDoorConstruction> _doorAdds = new Dictionary<DoorInfo, QueuedDoorConstruction>();
		/// <summary>
		/// A door is listed under both its Cell and its OppositeCell, so it can be refreshed from
		/// either side.
		/// </summary>
		private readonly Dictionary<IntVector2, List<QueuedDoorConstruction>> _doorAddsByCell = new Dictionary<IntVector2, List<QueuedDoorConstruction>>();
		/// <summary>
		/// Lets lookups by exact door location skip a DoorInfo key.
		/// </summary>
		private readonly Dictionary<DoorLocation, QueuedDoorConstruction> _doorAddsByLoc = new Dictionary<DoorLocation, QueuedDoorConstruction>();
		private readonly Dictionary<DoorInfo, QueuedDoorDeconstruction> _doorRemoves = new Dictionary<DoorInfo, QueuedDoorDeconstruction>();
		private readonly Dictionary<IntVector2, List<QueuedDoorDeconstruction>> _doorRemovesByCell = new Dictionary<IntVector2, List<QueuedDoorDeconstruction>>();
		private readonly Dictionary<Part, QueuedPartRepair> _partRepairs = new Dictionary<Part, QueuedPartRepair>();
		/// <summary>
		/// Running sum of every queued entry's anticipated deltas, kept sorted by resource id so
		/// enumeration order is fixed. CancelAll refunds negative totals when asked.
		/// </summary>
		private readonly SortedDictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new SortedDictionary<ID<ResourceRules>, int>(ResourceIDComparer.Instance);
		/// <summary>
		/// Resource nuggets from deconstruction that FixedUpdate tries to hand to construction
		/// sinks.
		/// </summary>
		private readonly List<Nugget> _deconstructionNuggets = new List<Nugget>();

		#endregion

		#region Public Constructors

		public ConstructionManager(Ship ship) : base(ship)
		{
			this.FixedUpdateBucket = -14;
			// Fixed updates stay off until something is queued.
			this.FixedUpdatingEnabled = false;

			// These subscriptions let queue entries be refreshed or retired when the sim builds or
			// destroys parts and doors.
			ship.Parts.PartAdded += OnPhysicalPartAdded;
			ship.Parts.PartRemoved += OnPhysicalPartRemoved;

			ship.Doors.DoorAdded += OnPhysicalDoorAdded;
			ship.Doors.DoorRemoved += OnPhysicalDoorRemoved;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Views over the dictionaries' values that change as the queues change, so don't enumerate
		/// them across calls that queue or cancel work.
		/// </summary>
		public IReadOnlyCollection<QueuedPartConstruction> QueuedPartConstructions => _partAdds.Values;
		public IReadOnlyCollection<QueuedPartDeconstruction> QueuedPartDeconstructions => _partRemoves.Values;
		public IReadOnlyCollection<QueuedDoorConstruction> QueuedDoorConstructions => _doorAdds.Values;
		public IReadOnlyCollection<QueuedDoorDeconstruction> QueuedDoorDeconstructions => _doorRemoves.Values;
		public IReadOnlyCollection<QueuedPartRepair> QueuedPartRepairs => _partRepairs.Values;

		public bool HasAnyQueued => _partAdds.Count > 0 || _partRemoves.Count > 0 || _doorAdds.Count > 0 || _doorRemoves.Count > 0 || _partRepairs.Count > 0;
		public bool HasAnyNonRepairsQueued => _partAdds.Count > 0 || _partRemoves.Count > 0 || _doorAdds.Count > 0 || _doorRemoves.Count > 0;
		/// <summary>
		/// Deconstructions don't count here, and FixedUpdate delivers nuggets only while this is
		/// false.
		/// </summary>
		public bool HasAnyResourceUsageQueued => _partAdds.Count > 0 || _doorAdds.Count > 0 || _partRepairs.Count > 0;
		public bool HasAnyBlocked => _blockedAdds.Count > 0;
		public IReadOnlyCollection<QueuedPartConstruction> BlockedPartConstructions => _blockedAdds;
		/// <summary>
		/// Set by each non-moving fixed update: true when a ready sink still has capacity beyond
		/// its confirmed requested delivery.
		/// </summary>
		public bool HasSinksNeedingResources { get; private set; }

		/// <summary>
		/// Net crew capacity change if the queue completes: plus for each queued part construction,
		/// minus for each queued part deconstruction.
		/// </summary>
		public int CrewCapacityDelta { get; private set; }

		public IReadOnlyList<Nugget> DeconstructionNuggets => _deconstructionNuggets;

		/// <summary>
		/// Lazily computed: true when some physical part is a low-priority deconstruction type,
		/// isn't under construction and isn't queued for removal, directly or through an underlying
		/// rebuild. The value is cached until a part or deconstruction change clears it.
		/// </summary>
		public bool HasHighPriorityParts
		{
			get
			{
				// The pattern fails only when the cache is null, and only then is the Any scan
				// run.
				if (_cachedHasHighPriorityParts is not { } cachedHasHighPriorityParts)
				{
					cachedHasHighPriorityParts = Ship.Parts.Any(p =>
						p.Rules.IsLowPriorityDeconstruction // Only low priority parts matter
						&& !p.IsUnderConstruction // Low priority parts under construction don't count
						&& !p.Ship.ConstructionManager.IsDeconstructionQueued(p, true) // Low priority parts queued for deconstruction don't count
					);

					_cachedHasHighPriorityParts = cachedHasHighPriorityParts;
					return cachedHasHighPriorityParts;
				}

				return cachedHasHighPriorityParts;
			}
		}

		#endregion

		#region Public Methods

		/// Returns true if the specified part is in the construction queue.
		public bool IsConstructionQueued(PartInfo part)
		{
			return _partAdds.ContainsKey(part);
		}

		/// Returns true if any part at the specified cell is in the construction queue.
		public bool IsConstructionQueued(IntVector2 cell)
		{
			// Because empty cell lists are deleted, a key here means some queued construction's
			// Rect covers the cell.
			return _partAddsByCell.ContainsKey(cell);
		}

		/// Returns true if the specified door is in the construction queue.
		public bool IsConstructionQueued(DoorInfo door)
		{
			return _doorAdds.ContainsKey(door);
		}

		/// Returns true if the specified door is in the construction queue.
		public bool IsConstructionQueued(DoorLocation doorLoc)
		{
			return _doorAddsByLoc.ContainsKey(doorLoc);
		}

		/// <summary>
		/// Returns true if the specified part is queued for deconstruction.
		/// </summary>
		/// <param name="includeUnderlying">True if you want to also return true if an underlying part that is about to be constructed queues this part for deconstruction.</param>
		public bool IsDeconstructionQueued(Part part, bool includeUnderlying = true)
		{
			if (_partRemoves.ContainsKey(part)) return true;

			// Also counts a part that a queued construction will replace: a non-underlying entry
			// at the part's location whose part this one underlies. Underlying entries themselves
			// are skipped.
			if (includeUnderlying && _partAddsByCell.TryGetValue(part.Location, out var qpcsAtCell))
			{
				for (int i = 0; i < qpcsAtCell.Count; i++)
				{
					var qpc = qpcsAtCell[i];
					if (!qpc.IsUnderlying && part.IsUnderlyingOf(qpc.Part, true))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// Returns true if any part at the specified cell is queued for deconstruction.
		public bool IsDeconstructionQueued(IntVector2 cell)
		{
			return _partRemovesByCell.ContainsKey(cell);
		}

		/// Returns true if the specified door is queued for deconstruction.
		public bool IsDeconstructionQueued(Door door)
		{
			return _doorRemoves.ContainsKey(door);
		}

		/// Returns true if we're allowed to deconstruct the part entirely, bypassing the tracker.
		public bool AllowFullDeconstruction(Part part)
		{
			// Only a queued deconstruction in ReadyState.Full qualifies; other ready states keep
			// the part tied to its tracker.
			return _partRemoves.TryGetValue(part, out var qpd) && qpd.IsReady == QueuedPartDeconstruction.ReadyState.Full;
		}

		/// Returns true if the specified part is queued for repair.
		public bool IsRepairQueued(Part part)
		{
			return _partRepairs.ContainsKey(part);
		}

		public QueuedPartConstruction GetQueuedConstruction(PartInfo part)
		{
			// Returns null when the part isn't queued.
			if (_partAdds.TryGetValue(part, out var qpc))
			{
				return qpc;
			}

			return null;
		}

		/// <summary>
		/// Returns the first qualifying entry in the cell's list. With includeUnderlying false,
		/// underlying entries are passed over, so a cell holding only underlying entries gives
		/// null.
		/// </summary>
		public QueuedPartConstruction GetQueuedConstruction(IntVector2 cell, bool includeUnderlying)
		{
			if (_partAddsByCell.TryGetValue(cell, out var qpcsAtCell))
			{
				for (int i = 0; i < qpcsAtCell.Count; i++)
				{
					var qpc = qpcsAtCell[i];
					if (includeUnderlying || !qpc.IsUnderlying)
					{
						return qpc;
					}
				}
			}

			return null;
		}

		public QueuedPartDeconstruction GetQueuedDeconstruction(Part part)
		{
			if (_partRemoves.TryGetValue(part, out var qpd))
			{
				return qpd;
			}

			return null;
		}

		public QueuedDoorConstruction GetQueuedConstruction(DoorInfo door)
		{
			if (_doorAdds.TryGetValue(door, out var qdc))
			{
				return qdc;
			}

			return null;
		}

		public QueuedPartRepair GetQueuedRepair(Part part)
		{
			if (_partRepairs.TryGetValue(part, out var qpr))
			{
				return qpr;
			}

			return null;
		}

		public QueuedDoorConstruction GetQueuedConstruction(DoorLocation doorLoc)
		{
			if (_doorAddsByLoc.TryGetValue(doorLoc, out var qdc))
			{
				return qdc;
			}

			return null;
		}

		public QueuedDoorDeconstruction GetQueuedDeconstruction(DoorInfo door)
		{
			if (_doorRemoves.TryGetValue(door, out var qdd))
			{
				return qdd;
			}

			return null;
		}

		/// Enqueues the specified part for construction.
		public void QueueConstructPart(PartInfo part, bool isRepair, bool allowPartialConstruction)
		{
			// Do we already have a part queued for deconstruction?
			if (TryRemovePartDeconstruct(part))
			{
				// Only remove the deconstruction but not queue up construction since that means there's already a
				// physical part there.
				var p = Ship.Parts.GetExactPart(part, PartRectType.Normal);
				// A matching physical part exists and was only waiting to be removed, so
				// cancelling that removal is enough.
				if (!p.IsUnderConstruction)
				{
					// Example: MaxHealth 100 and Health 60 give deltaHealth 40. A repair is queued
					// only if SalvageDamage is at least 40 and no repair is already queued.
					var deltaHealth = p.Rules.MaxHealth - p.Health;
					if (deltaHealth > 0 && p.SalvageDamage >= deltaHealth && !IsRepairQueued(p))
					{
						QueueRepairPart(p, allowPartialConstruction);
					}
					// A part still under construction falls through and gets a normal construction
					// entry.
					return;
				}
			}

			// Queue up the new part
			var qpc = new QueuedPartConstruction(Ship, part, false, isRepair, allowPartialConstruction);
			// Dictionary.Add inside AddPartConstruct throws if this PartInfo is already queued.
			AddPartConstruct(qpc);

			// Underlying parts are queued only when nothing occupies this part's exact spot.
			if (Ship.Parts.GetExactPart(part, PartRectType.Normal) is null)
			{
				// Queue up underlying parts
				foreach (var underlyingPart in part.GetUnderlyingConstructions())
				{
					var p = Ship.Parts.GetExactPart(underlyingPart, PartRectType.Normal);
					// Short-circuit order matters. With no physical part, the underlying part is
					// queued. Otherwise its pending removal is cancelled, and it is queued only if
					// there was nothing to cancel or it is still under construction. A finished
					// part whose removal was cancelled needs no build.
					if (p is null || !TryRemovePartDeconstruct(p) || p.IsUnderConstruction)
					{
						AddPartConstruct(new QueuedPartConstruction(Ship, underlyingPart, true, isRepair, allowPartialConstruction));
					}
				}
			}
		}

		/// Enqueues the specified part for deconstruction.
		public void QueueDeconstructPart(PartInfo part)
		{
			// Queue up underlying parts for deconstruction first
			foreach (var underlyingPartInfo in part.GetUnderlyingConstructions())
			{
				// Any queued build of the underlying part is dropped, and an existing physical one
				// is queued for removal.
				TryRemovePartConstruct(underlyingPartInfo);
				var underlyingPart = Ship.Parts.GetExactPart(underlyingPartInfo, PartRectType.Normal);
				if (underlyingPart is not null)
				{
					AddPartDeconstruct(new QueuedPartDeconstruction(underlyingPart));
				}
			}

			// Queue up the new part
			if (TryRemovePartConstruct(part))
			{
				var p = Ship.Parts.GetExactPart(part, PartRectType.Normal);
				if (p is null || !p.IsUnderConstruction)
				{
					return;
				}
			}

			var realPart = Ship.Parts.GetExactPart(part, PartRectType.Normal);
			if (realPart == null)
			{
				// Reached when there is neither a queued construction that could be cancelled nor
				// a physical part to remove.
				throw new InvalidOperationException("Attempted to queue a deconstruction for a non-existing part not queued for construction.");
			}
			// A part headed for removal keeps no pending repair, so its repair entry is dropped
			// before the deconstruction is added.
			TryRemovePartRepair(realPart);
			var qpd = new QueuedPartDeconstruction(realPart);
			AddPartDeconstruct(qpd);
		}

		/// Enqueues the specified door for construction.
		public void QueueConstructDoor(DoorInfo door, bool isRepair, bool allowPartialConstruction)
		{
			// Do we already have a door queued for deconstruction?
			if (TryRemoveDoorDeconstruct(door))
			{
				// Only remove the deconstruction but not queue up construction since that means there's already a
				// physical part there.
				return;
			}

			// Queue up the new part
			var qdc = new QueuedDoorConstruction(Ship, door, isRepair, allowPartialConstruction);
			// Dictionary.Add inside AddDoorConstruct throws if this door is already queued.
			AddDoorConstruct(qdc);
		}

		/// Enqueues the specified door for deconstruction.
		public void QueueDeconstructDoor(DoorInfo door)
		{
			// Do we already have a door queued for construction?
			if (TryRemoveDoorConstruct(door))
			{
				// Only remove the construction but not queue up deconstruction since that means the queued door was removed.
				var d = Ship.Doors.GetExactDoor(door);
				// As with parts, a cancelled build is all that's needed unless a door under
				// construction physically exists there.
				if (d is null || !d.IsUnderConstruction)
				{
					return;
				}
			}

			var realDoor = Ship.Doors.GetExactDoor(door);
			if (realDoor == null)
			{
				throw new InvalidOperationException("Attempted to queue a deconstruction for a non-existing door not queued for construction.");
			}
			var qdd = new QueuedDoorDeconstruction(Ship, realDoor);
			AddDoorDeconstruct(qdd);
		}

		/// Enqueues the specified part for repair.
		public void QueueRepairPart(Part part, bool allowPartialRepair)
		{
			if (part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}

			var qpr = new QueuedPartRepair(part, allowPartialRepair);
			// Dictionary.Add inside AddPartRepair throws if the part already has a queued repair.
			AddPartRepair(qpr);
		}

		/// Removes the specified part from the repair queue. Fails if it wasn't queued for repair.
		public void CancelRepairPart(Part part)
		{
			if (!TryRemovePartRepair(part))
			{
				throw new InvalidOperationException("No queued part repair to cancel.");
			}
		}

		/// Cancels all queued constructions and deconstructions.
		public void CancelAll(bool cancelPrePurchased = false, bool revertBlueprints = false)
		{
			// Refund pre-purchased resources first
			if (cancelPrePurchased)
			{
				// A negative total means that many units were set aside in advance.
				// CancelRefundableResources returns them and reports money, which is credited to
				// the ship's player.
				foreach (var (resType, delta) in _anticipatedResourceDeltas)
				{
					if (delta < 0) // Did we spend anticipated resources on this particular type?
					{
						Ship.Resources.CancelRefundableResources(resType, -delta, out var refundMoney);
						Game.GetPlayerState(Ship.Metadata.PlayerIndex, true).AddMoney(refundMoney);
					}
				}
			}

			// These have to be done separately to avoid List modification exceptions.
			using (var tempPartConstructions = TempList<QueuedPartConstruction>.Alloc(_partAdds.Values))
			{
				// Each pass copies its queue into a temp list and sorts it before removing, so
				// removal events and side effects happen in a fixed order.
				tempPartConstructions.Sort((a, b) => a.Part.CompareTo(b.Part));

				foreach (var qpc in tempPartConstructions)
				{
					TryRemovePartConstruct(qpc.Part);
					// A cancelled repair-flagged, non-underlying construction whose part no longer
					// exists leaves a destroyed part in its place.
					if (qpc.IsRepair && !qpc.IsUnderlying && Ship.Parts.GetExactPart(qpc.Part, PartRectType.Normal) is null)
					{
						Ship.DestroyedParts.CreateDestroyedPart(qpc.Part.Rules, qpc.Part.Location, qpc.Part.Rotation, qpc.Part.FlipX);
					}
				}

				// The nested usings keep every temp list alive until all passes finish. Passes run
				// in the order part adds, part removes, door adds, door removes, repairs.
				using (var tempPartDeconstructions = TempList<QueuedPartDeconstruction>.Alloc(_partRemoves.Values))
				{
					tempPartDeconstructions.Sort((a, b) => PartComparer<Part>.Instance.Compare(a.Part, b.Part));

					foreach (var qpd in tempPartDeconstructions)
					{
						TryRemovePartDeconstruct(qpd.Part);
					}

					using (var tempDoorConstructions = TempList<QueuedDoorConstruction>.Alloc(_doorAdds.Values))
					{
						tempDoorConstructions.Sort((a, b) => a.Door.CompareTo(b.Door));

						foreach (var qdc in tempDoorConstructions)
						{
							TryRemoveDoorConstruct(qdc.Door);

							// Same as for parts: a cancelled door repair with no physical door
							// leaves a destroyed door.
							if (qdc.IsRepair && Ship.Doors.GetExactDoor(qdc.Door) is null)
							{
								Ship.DestroyedDoors.CreateDestroyedDoor(qdc.Door.Rules, qdc.Door.Location);
							}
						}

						using (var tempDoorDeconstructions = TempList<QueuedDoorDeconstruction>.Alloc(_doorRemoves.Values))
						{
							tempDoorDeconstructions.Sort((a, b) => a.Door.Location.CompareTo(b.Door.Location));

							foreach (var qdd in tempDoorDeconstructions)
							{
								TryRemoveDoorDeconstruct(qdd.Door);
							}

							using (var tempPartRepairs = TempList<QueuedPartRepair>.Alloc(_partRepairs.Values))
							{
								tempPartRepairs.Sort((a, b) => PartComparer<Part>.Instance.Compare(a.Part, b.Part));

								foreach (var qpr in tempPartRepairs)
								{
									TryRemovePartRepair(qpr.Part);
								}

								// Nuggets are discarded without delivery.
								_deconstructionNuggets.Clear();

								if (revertBlueprints)
								{
									// Force a blueprint revert
									using var update = ShipUpdateInfo.Alloc(Ship);
									// The blueprint is matched to the physical ship, recorded in
									// build history and applied, and then blueprint validity is
									// rechecked.
									update.MatchBlueprintsToPhysical(true);
									Ship.BuildHistory.RegisterUpdate(update, false);
									update.ApplyBlueprints(null, null, false);
									Ship.Metadata.HasUnsavedChanges = true;
									Ship.UpdateBlueprintValidity();
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Lets nested callers share one batch: only a caller that gets true should call
		/// EndBatchUpdate.
		/// </summary>
		public bool TryBeginBatchUpdate()
		{
			if (_isDoingBatchUpdate)
			{
				return false;
			}
			else
			{
				BeginBatchUpdate();
				return true;
			}
		}

		public void BeginBatchUpdate()
		{
			if (_isDoingBatchUpdate)
			{
				throw new InvalidOperationException("Already doing batch update.");
			}

			_isDoingBatchUpdate = true;
		}

		/// <summary>
		/// The flag is cleared before refreshing, so RefreshPartRect runs once for all physical
		/// changes made during the batch. isUnderlying also spreads refreshes through connected
		/// parts via RefreshUnderlyingPartRemoves.
		/// </summary>
		public void EndBatchUpdate(IntRect region, IEnumerable<(ID<ProhibitCategory> Category, IntVector2 Location)> prohibitedCells, IEnumerable<ID<ProhibitCategory>> prohibitedBy, bool isUnderlying = false)
		{
			if (!_isDoingBatchUpdate)
			{
				throw new InvalidOperationException("Not doing a batch update.");
			}

			_isDoingBatchUpdate = false;
			RefreshPartRect(region, prohibitedCells, prohibitedBy, false);

			// If this part was removed, underlying parts may need to be rebuilt
			if (isUnderlying)
			{
				RefreshUnderlyingPartRemoves(region);
			}
		}

		/// <summary>
		/// Fills every physical cell of the part with a temp construction part. An existing part
		/// there first loses AvoidEnemyTargeting and takes salvage damage equal to its health. A
		/// new temp tile that matches a queued construction is refreshed; any other is queued for
		/// removal.
		/// </summary>
		public void SpawnTempConstructionTiles(PartInfo part)
		{
			// False when an outer batch is already open; in that case the outer caller does the
			// final refresh.
			bool isBatching = TryBeginBatchUpdate();

			var tempConstruction = Ship.Rules.PartsByID[part.Rules.TempConstructionPartPerTile];

			foreach (var cell in part.PhysicalRect)
			{
				var existingPart = Ship.Parts[cell, PartRectType.Normal];
				if (existingPart != null)
				{
					existingPart.Flags &= ~PartFlags.AvoidEnemyTargeting;
					existingPart.OnHit(existingPart.Health, DamageType.Salvage, null, false);
				}

				var newPart = Ship.Parts.CreatePart(tempConstruction, cell, 0, false, false, Ship.IsHumanPlayerShip, true, true);

				if (_partAdds.TryGetValue(newPart, out var existingAdd))
				{
					RefreshReady(existingAdd);
				}
				else
				{
					QueueDeconstructPart(newPart);
				}
			}

			if (isBatching)
			{
				// Refreshes using the temp part's prohibited cells and the real part's
				// ProhibitedBy categories.
				EndBatchUpdate(part.Rect, tempConstruction.GetProhibitedCells(part.Location, part.Rotation, part.FlipX), part.Rules.ProhibitedBy, tempConstruction.IsUnderlying);
			}
		}

		public bool TrySpawnTempConstructionTiles(PartInfo part)
		{
			// Parts whose rules name no temp construction type can't use this path.
			if (part.Rules.TempConstructionPartPerTile == default)
			{
				return false;
			}

			foreach (var cell in part.PhysicalRect)
			{
				var physPart = Ship.Parts[cell, PartRectType.Normal];
				if (physPart != null)
				{
					// Don't spawn temp constructions if overlapping with an existing physical part unless that part
					// is queued for deconstruction and low health
					if (physPart.Health > 1)
					{
						return false;
					}
					if (!IsDeconstructionQueued(physPart, true))
					{
						return false;
					}
				}
			}

			SpawnTempConstructionTiles(part);
			return true;
		}

		public bool TrySpawnTempConstructionTiles(IntVector2 cell)
		{
			// Tries each construction covering the cell in list order and stops at the first that
			// spawns.
			if (_partAddsByCell.TryGetValue(cell, out var partsAtCell))
			{
				for (int i = 0; i < partsAtCell.Count; i++)
				{
					var qpc = partsAtCell[i];
					if (TrySpawnTempConstructionTiles(qpc.Part))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Appends to the caller's list without clearing it. Only ready entries contribute, in the
		/// order part adds, door adds, repairs, each sorted.
		/// </summary>
		public void GetAllConstructionSinks(List<IResourceSink> sinks)
		{
			// Need to grab in a deterministic order
			using (var tempPartConstructions = TempList<QueuedPartConstruction>.Alloc(_partAdds.Values))
			{
				tempPartConstructions.Sort((a, b) => a.Part.CompareTo(b.Part));

				foreach (var qpc in tempPartConstructions)
				{
					if (qpc.IsReady)
					{
						foreach (var sink in qpc.ResourceSinks)
						{
							sinks.Add(sink);
						}
					}
				}

				using (var tempDoorConstructions = TempList<QueuedDoorConstruction>.Alloc(_doorAdds.Values))
				{
					tempDoorConstructions.Sort((a, b) => a.Door.CompareTo(b.Door));

					foreach (var qdc in tempDoorConstructions)
					{
						if (qdc.IsReady)
						{
							foreach (var sink in qdc.ResourceSinks)
							{
								sinks.Add(sink);
							}
						}
					}

					using (var tempPartRepairs = TempList<QueuedPartRepair>.Alloc(_partRepairs.Values))
					{
						tempPartRepairs.Sort((a, b) => PartComparer<Part>.Instance.Compare(a.Part, b.Part));

						foreach (var qpr in tempPartRepairs)
						{
							if (qpr.IsReady)
							{
								foreach (var sink in qpr.ResourceSinks)
								{
									sinks.Add(sink);
								}
							}
						}
					}
				}
			}
		}

		/// Gets all construction sinks looking for the specified resource type in the specified list
		public void GetAllConstructionSinks(ID<ResourceRules> resourceType, List<IResourceSink> sinks)
		{
			// Need to grab in a deterministic order
			using (var tempPartConstructions = TempList<QueuedPartConstruction>.Alloc(_partAdds.Values))
			{
				tempPartConstructions.Sort((a, b) => a.Part.CompareTo(b.Part));

				foreach (var qpc in tempPartConstructions)
				{
					if (qpc.GetConstructionSink(resourceType).CanReceive)
					{
						sinks.Add(qpc.GetConstructionSink(resourceType));
					}
				}

				using (var tempDoorConstructions = TempList<QueuedDoorConstruction>.Alloc(_doorAdds.Values))
				{
					tempDoorConstructions.Sort((a, b) => a.Door.CompareTo(b.Door));

					foreach (var qdc in tempDoorConstructions)
					{
						if (qdc.GetConstructionSink(resourceType).CanReceive)
						{
							sinks.Add(qdc.GetConstructionSink(resourceType));
						}
					}

					using (var tempPartRepairs = TempList<QueuedPartRepair>.Alloc(_partRepairs.Values))
					{
						tempPartRepairs.Sort((a, b) => PartComparer<Part>.Instance.Compare(a.Part, b.Part));

						foreach (var qpr in tempPartRepairs)
						{
							if (qpr.GetRepairSink(resourceType).CanReceive)
							{
								sinks.Add(qpr.GetRepairSink(resourceType));
							}
						}
					}
				}
			}
		}

		public int GetAnticipatedResourceDelta(ID<ResourceRules> resourceType)
		{
			return _anticipatedResourceDeltas.GetCount(resourceType);
		}

		/// <summary>
		/// Changes the running total outside any queued entry; CancelAll refunds whatever negative
		/// total results.
		/// </summary>
		public void AddAnticipatedResourceDelta(ID<ResourceRules> resourceType, int delta)
		{
			_anticipatedResourceDeltas.AddCount(resourceType, delta);
		}

		public void RegisterDeconstructionNugget(Nugget n)
		{
			if (n is null)
			{
				throw new ArgumentNullException(nameof(n));
			}
			_deconstructionNuggets.Add(n);
			// Registering turns fixed updates on so FixedUpdate can try to deliver the nugget.
			RefreshFixedUpdatingEnabled();
		}

		public bool IsDeconstructionNugget(Nugget n)
		{
			if (n is null)
			{
				throw new ArgumentNullException(nameof(n));
			}
			return _deconstructionNuggets.Contains(n);
		}

		/// <summary>
		/// Each running delta is negated before it is added, so a total of -30 adds 30 to the cost.
		/// </summary>
		public void GetTotalAnticipatedCost(ShipCost cost)
		{
			if (cost is null)
			{
				throw new ArgumentNullException(nameof(cost));
			}

			foreach (var (resType, delta) in _anticipatedResourceDeltas)
			{
				cost.Resources.Add(resType, -delta);
			}
		}

		/// <summary>
		/// Scans every queued construction and keeps one candidate. A low-priority-deconstruction
		/// part replaces a normal one, a normal one never replaces a low-priority one, and within a
		/// group the smaller by CompareTo wins. Example: normal B then low-priority A yields A.
		/// Returns null when nothing is queued.
		/// </summary>
		public PartInfo? GetFirstPartToBuild()
		{
			PartInfo? result = null;

			foreach (var p in _partAdds.Keys)
			{
				if (result is { } r)
				{
					if (r.Rules.IsLowPriorityDeconstruction)
					{
						if (p.Rules.IsLowPriorityDeconstruction && p.CompareTo(r) < 0)
						{
							result = p;
						}
					}
					else if (p.Rules.IsLowPriorityDeconstruction || p.CompareTo(r) < 0)
					{
						result = p;
					}
				}
				else
				{
					result = p;
				}
			}

			return result;
		}

		#endregion

		#region Serialization

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// Lists follow dictionary enumeration order; ReadFrom sorts them on load.
			writer.WriteToPath("PartAdds", new List<QueuedPartConstruction>(_partAdds.Values));
			writer.WriteToPath("PartRemoves", new List<QueuedPartDeconstruction>(_partRemoves.Values));
			writer.WriteToPath("DoorAdds", new List<QueuedDoorConstruction>(_doorAdds.Values));
			writer.WriteToPath("DoorRemoves", new List<QueuedDoorDeconstruction>(_doorRemoves.Values));
			writer.WriteToPath("PartRepairs", new List<QueuedPartRepair>(_partRepairs.Values));
			writer.WriteToPath("DeconstructionNuggets", _deconstructionNuggets);
		}

		/// <summary>
		/// Each section is optional. Entries are re-added through the private Add methods, after
		/// sorting, so indexes, deltas, crew capacity and events are rebuilt in a fixed order. Keys
		/// already present make Dictionary.Add throw.
		/// </summary>
		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			if (reader.HasValueAt("PartAdds"))
			{
				var constructions = reader.ReadFromPath<List<QueuedPartConstruction>>("PartAdds");
				constructions.Sort((p1, p2) => p1.Part.CompareTo(p2.Part));
				foreach (var qpc in constructions)
				{
					AddPartConstruct(qpc);
				}
			}

			if (reader.HasValueAt("PartRemoves"))
			{
				var deconstructions = reader.ReadFromPath<List<QueuedPartDeconstruction>>("PartRemoves");
				deconstructions.Sort((p1, p2) => PartComparer<Part>.Instance.Compare(p1.Part, p2.Part));
				foreach (var qpd in deconstructions)
				{
					AddPartDeconstruct(qpd);
				}
			}

			if (reader.HasValueAt("DoorAdds"))
			{
				var constructions = reader.ReadFromPath<List<QueuedDoorConstruction>>("DoorAdds");
				constructions.Sort((d1, d2) => d1.Door.CompareTo(d2.Door));
				foreach (var qdc in constructions)
				{
					AddDoorConstruct(qdc);
				}
			}

			if (reader.HasValueAt("DoorRemoves"))
			{
				var deconstructions = reader.ReadFromPath<List<QueuedDoorDeconstruction>>("DoorRemoves");
				deconstructions.Sort((d1, d2) => d1.Door.Location.CompareTo(d2.Door.Location));
				foreach (var qdd in deconstructions)
				{
					AddDoorDeconstruct(qdd);
				}
			}

			if (reader.HasValueAt("PartRepairs"))
			{
				var repairs = reader.ReadFromPath<List<QueuedPartRepair>>("PartRepairs");
				repairs.Sort((p1, p2) => PartComparer<Part>.Instance.Compare(p1.Part, p2.Part));
				foreach (var qpr in repairs)
				{
					AddPartRepair(qpr);
				}
			}

			if (reader.HasValueAt("DeconstructionNuggets"))
			{
				// Nuggets are read straight into the list, bypassing RegisterDeconstructionNugget,
				// so fixed updating is refreshed here.
				reader.ReadContentFromPath("DeconstructionNuggets", _deconstructionNuggets);
				RefreshFixedUpdatingEnabled();
			}
		}

		#endregion

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			bool wasShipMoving = _isShipMoving;
			// Compares squared lengths: a speed limit of 2 gives 4, so velocity (1,2), with
			// squared length 5, counts as moving.
			_isShipMoving = Ship.Physics.Body.LinearVelocity.LengthSquared() > Ship.Rules.MaxConstructionShipSpeed.Squared();

			// Refresh if the ship started or stopped moving
			if (_isShipMoving != wasShipMoving)
			{
				// A start or stop flips every entry's readiness, because RefreshReady forces not
				// ready while moving.
				RefreshAll();
			}

			// Don't do anything while it's flying
			if (_isShipMoving)
			{
				return;
			}

			// Collect sinks that still need resources
			using var temp = TempList<(IResourceSink Sink, int Remaining)>.Alloc();
			using var tempSinks = TempList<IResourceSink>.Alloc();
			GetAllConstructionSinks(tempSinks);
			bool hasPartialConstruction = false;
			foreach (var sink in tempSinks)
			{
				var remainingCapacity = sink.GetRemainingCapacity(sink.ResourceType, false);
				if (remainingCapacity > 0)
				{
					var requestedDelivery = Ship.Resources.GetRequestedDelivery(sink, MPValueType.Confirmed);
					if (requestedDelivery < remainingCapacity)
					{
						temp.Add((sink, remainingCapacity - requestedDelivery));
						// The flag goes true when some sink still short of resources doesn't allow
						// partial construction.
						if (!sink.AllowPartialConstruction)
						{
							hasPartialConstruction = true;
						}
					}
				}
			}
			this.HasSinksNeedingResources = temp.Count > 0;

			// At most ConstructionResourceSearchesPerTick sinks get a transfer per tick. Sinks are
			// picked and removed at random, so deliveries spread across sinks over ticks.
			for (int i = 0; i < Ship.Rules.ConstructionResourceSearchesPerTick && temp.Count > 0; i++)
			{
				var (sink, remainingCapacity) = Rand.RemoveElement(temp);
				Ship.Resources.TransferConstructionResourcesTo(sink.ResourceType, remainingCapacity, sink);
			}

			// Refresh low-priority deconstructions
			var lowPriorityDeconstructions = QueuedPartDeconstruction.GetLowPriorityDeconstructions(Ship);
			// These entries are refreshed on every tick, whether or not a physical change happened
			// nearby.
			for (int i = 0; i < lowPriorityDeconstructions.Count; i++)
			{
				var qpc = lowPriorityDeconstructions[i];
				RefreshReady(qpc);
			}

			// Cancel everything if we're waiting for resources, partials aren't possible, and there's no other way to proceed
			if (hasPartialConstruction && HasSinksNeedingResources && HasNegativeResources() &&
				!Ship.Resources.HasConstructionTransferJobs(MPValueType.Confirmed, false) && !HasFullyReadyDeconstructions()
				&& !HasFreeConstructionRepairProgress())
			{
				CancelAll(true);
			}

			// Try to deliver resource nuggets
			if (_deconstructionNuggets.Count > 0 && !HasAnyResourceUsageQueued)
			{
				using var undeliveredNuggets = TempList<Nugget>.Alloc();
				using var availableResources = TempDictionary<ID<ResourceRules>, int>.Alloc();
				// This budget caps sink searches per tick across all nuggets, not per nugget.
				int attemptReceives = Ship.Rules.ConstructionNuggetSinkSearchesPerTick;
				// Scanning starts at a random index and wraps around, so no nugget is always
				// served first.
				int firstAvailableIndex = Rand.Int32(0, _deconstructionNuggets.Count - 1);
				for (int i = 0; i < _deconstructionNuggets.Count && attemptReceives > 0; i++)
				{
					int actualIndex = Mathx.Wrap(i + firstAvailableIndex, 0, _deconstructionNuggets.Count - 1);
					var n = _deconstructionNuggets[actualIndex];

					if (n.Sim != Sim)
					{
						// Resource nugget created in previous sim
						undeliveredNuggets!.Add(n);
						continue;
					}

					if (!availableResources.TryGetValue(n.ResourceType, out int availableResource))
					{
						// Room for this resource type is computed once per tick and then reduced
						// as pickups are scheduled.
						availableResource = Ship.Resources.GetUsableConstructionResourceTotal(n.ResourceType, true, MPValueType.Confirmed) - Ship.Resources.GetResourceTotal(n.ResourceType, true, true, false, true, false, MPValueType.Confirmed);
						availableResources.Add(n.ResourceType, availableResource);
					}
					if (availableResource > 0)
					{
						int anticipated = Ship.Resources.GetAnticipatedPickUp(n, MPValueType.Confirmed);
						// The amount to route is the nugget's quantity minus pickups already
						// anticipated, capped by room. For example, quantity 20 with 5 anticipated
						// and room 8 gives 8.
						int remainingNugget = n.Quantity - anticipated;
						remainingNugget = Mathx.Min(remainingNugget, availableResource);

						while (remainingNugget > 0 && attemptReceives > 0)
						{
							var receivingSink = Ship.Resources.GetBestReceivingSink(n, remainingNugget, MPValueType.Confirmed, out var remainingConstruction, true, true, true);
							// Every search spends budget, even one that finds no sink.
							attemptReceives--;
							if (receivingSink is not null)
							{
								// Prevent over-delivery
								int actualPickUp = Mathx.Min(remainingNugget, remainingConstruction);

								var job = Ship.Resources.ManualResourceTransfer(n, receivingSink, actualPickUp, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
								job.PlayerTimeIssued = App.Clock.Time;

								remainingNugget -= actualPickUp;
								availableResource -= actualPickUp;
							}
							else if (HasAnyQueued)
							{
								// No sink right now, but one may open up later
								break;
							}
							else
							{
								// No sinks and nothing queued, so drop the nugget
								_deconstructionNuggets.RemoveAt(actualIndex);
								// The list shrank, so i is decremented to offset the removal.
								i--;
								break;
							}
						}

						// The reduced room is written back, so later nuggets of the same type see
						// what this one claimed.
						availableResources[n.ResourceType] = availableResource;
						if (remainingNugget <= 0)
						{
							// Nugget used
							_deconstructionNuggets.RemoveAt(actualIndex);
							i--;
						}
					}
				}

				if (undeliveredNuggets != null)
				{
					foreach (var n in undeliveredNuggets)
					{
						_deconstructionNuggets.Remove(n);
					}
				}
			}

			// Can only turn fixed updating off, since it recomputes from these same two
			// conditions.
			if (!HasAnyQueued && _deconstructionNuggets.Count == 0)
			{
				RefreshFixedUpdatingEnabled();
			}
		}

		/// <summary>
		/// True if any construction resource's usable confirmed total is below zero.
		/// </summary>
		private bool HasNegativeResources()
		{
			foreach (var resType in Ship.Rules.ConstructionResources)
			{
				int resTotal = Ship.Resources.GetUsableConstructionResourceTotal(resType, true, MPValueType.Confirmed);

				if (resTotal < 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Part deconstructions must reach ReadyState.Full, while door deconstructions use a plain
		/// bool.
		/// </summary>
		private bool HasFullyReadyDeconstructions()
		{
			return _partRemoves.Values.Any(qpd => qpd.IsReady == QueuedPartDeconstruction.ReadyState.Full)
				|| _doorRemoves.Values.Any(qdd => qdd.IsReady);
		}

		/// <summary>
		/// True when a ready construction's tracker is below MaxProgress or a ready repair's part
		/// is below the tracker's MaxRepairHealth. Entries with no tracker don't count.
		/// </summary>
		private bool HasFreeConstructionRepairProgress()
		{
			foreach (var qpc in _partAdds.Values)
			{
				if (qpc.IsReady)
				{
					var tracker = qpc.GetTracker(out _);
					if (tracker is not null && tracker.Progress < tracker.MaxProgress)
					{
						return true;
					}
				}
			}

			foreach (var qpr in _partRepairs.Values)
			{
				if (qpr.IsReady)
				{
					var tracker = PartRepairTracker.GetRepairTracker(qpr.Part);
					if (tracker is not null && qpr.Part.Health < tracker.MaxRepairHealth)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// The single place that turns fixed updates on or off; every queue change ends up here.
		/// </summary>
		void RefreshFixedUpdatingEnabled()
		{
			FixedUpdatingEnabled = HasAnyQueued || _deconstructionNuggets.Count > 0;
		}

		/// Adds the specified part to the queue
		void AddPartConstruct(QueuedPartConstruction qpc)
		{
			// Throws on a duplicate PartInfo before any index is touched, leaving the state
			// unchanged.
			_partAdds.Add(qpc.Part, qpc);

			foreach (var cell in qpc.Part.Rect)
			{
				if (!_partAddsByCell.TryGetValue(cell, out var qpcsAtCell))
				{
					_partAddsByCell.Add(cell, qpcsAtCell = new List<QueuedPartConstruction>());
				}
				qpcsAtCell.Add(qpc);
			}

			// Also index by each prohibited (category, cell), so a part prohibited by that
			// category can find constructions it affects.
			foreach (var (prohibitCategory, cell) in qpc.Part.Rules.GetProhibitedCells(qpc.Part.Location, qpc.Part.Rotation, qpc.Part.FlipX))
			{
				if (!_partAddsByProhibited.TryGetValue((prohibitCategory, cell), out var qdcsAtCell))
				{
					_partAddsByProhibited.Add((prohibitCategory, cell), qdcsAtCell = new List<QueuedPartConstruction>());
				}
				qdcsAtCell.Add(qpc);
			}

			CrewCapacityDelta += qpc.Part.Rules.CrewCapacity;
			AddAnticipatedResourceDeltas(qpc.AnticipatedResourceDeltas);

			RefreshReady(qpc);
			// With doorsOnly true, this refreshes only door entries in and around the rect.
			RefreshPartRect(qpc.Part.Rect, null, null, true);

			// If this is the first part on the ship, refresh all ready constructions
			if (Ship.Parts.Count <= 1 && qpc.Part.Rules.IsLowPriorityDeconstruction)
			{
				foreach (var other in _partAdds.Values)
				{
					if (other.IsReady)
					{
						RefreshReady(other);
					}
				}
			}

			RefreshFixedUpdatingEnabled();

			// The events report only later transitions, so the current blocked state is recorded
			// here.
			if (qpc.IsBlocked)
			{
				_blockedAdds.Add(qpc);
			}
			qpc.ConstructionBlocked += OnPartConstructionBlocked;
			qpc.ConstructionUnblocked += OnPartConstructionUnblocked;

			PartConstructionQueued?.Invoke(qpc);
			AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
		}

		/// Removes the specified part from the queue
		bool TryRemovePartConstruct(PartInfo part)
		{
			// The out value is the stored entry; indexes are unwound using its Part, and emptied
			// lists are deleted so ContainsKey checks stay meaningful.
			if (_partAdds.Remove(part, out var qpc))
			{
				foreach (var cell in qpc.Part.Rect)
				{
					var qpcsAtCell = _partAddsByCell[cell];
					bool removed = qpcsAtCell.Remove(qpc);
					if (qpcsAtCell.Count == 0)
					{
						_partAddsByCell.Remove(cell);
					}
				}

				foreach (var (prohibitCategory, cell) in qpc.Part.Rules.GetProhibitedCells(qpc.Part.Location, qpc.Part.Rotation, qpc.Part.FlipX))
				{
					var qdcsAtCell = _partAddsByProhibited[(prohibitCategory, cell)];
					bool removed = qdcsAtCell.Remove(qpc);
					if (qdcsAtCell.Count == 0)
					{
						_partAddsByProhibited.Remove((prohibitCategory, cell));
					}
				}

				((IQueuedConstructionMembers)qpc).OnRemoved();
				RefreshPartRect(qpc.Part.Rect, null, null, true);

				RefreshFixedUpdatingEnabled();

				// If the ship has at most one part, refresh everything
				if (Ship.Parts.Count <= 1 && qpc.IsReady)
				{
					RefreshAll();
				}

				// Resource deltas and crew capacity exactly reverse what AddPartConstruct added.
				SubtractAnticipatedResourceDeltas(qpc.AnticipatedResourceDeltas);

				CrewCapacityDelta -= qpc.Part.Rules.CrewCapacity;

				if (qpc.IsBlocked)
				{
					_blockedAdds.Remove(qpc);
				}
				// Unsubscribing stops a removed entry from changing _blockedAdds later.
				qpc.ConstructionBlocked -= OnPartConstructionBlocked;
				qpc.ConstructionUnblocked -= OnPartConstructionUnblocked;

				PartConstructionUnqueued?.Invoke(qpc);
				AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Clears the high-priority cache first, since queued deconstructions are excluded from it.
		/// Crew capacity is subtracted, the reverse of a construction.
		/// </summary>
		void AddPartDeconstruct(QueuedPartDeconstruction qpd)
		{
			_cachedHasHighPriorityParts = null;
			_partRemoves.Add(qpd.Part, qpd);

			foreach (var cell in qpd.Part.Rect)
			{
				if (!_partRemovesByCell.TryGetValue(cell, out var qpcsAtCell))
				{
					_partRemovesByCell.Add(cell, qpcsAtCell = new List<QueuedPartDeconstruction>());
				}
				qpcsAtCell.Add(qpd);
			}

			CrewCapacityDelta -= qpd.Part.Rules.CrewCapacity;
			AddAnticipatedResourceDeltas(qpd.AnticipatedResourceDeltas);

			RefreshReady(qpd);
			RefreshPartRect(qpd.Part.Rect, null, null, true);

			RefreshFixedUpdatingEnabled();

			// Notify components that the part is being deconstructed
			foreach (var c in qpd.Part.Components)
			{
				(c as IDeconstructionNotify)?.OnDeconstructing();
			}

			PartDeconstructionQueued?.Invoke(qpd);
			AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
		}

		bool TryRemovePartDeconstruct(Part part)
		{
			if (_partRemoves.Remove(part, out var qpd))
			{
				// The part is no longer excluded from the high-priority check, so the cache is
				// cleared.
				_cachedHasHighPriorityParts = null;

				foreach (var cell in qpd.Part.Rect)
				{
					var qpcsAtCell = _partRemovesByCell[cell];
					bool removed = qpcsAtCell.Remove(qpd);
					if (qpcsAtCell.Count == 0)
					{
						_partRemovesByCell.Remove(cell);
					}
				}

				((IQueuedConstructionMembers)qpd).OnRemoved();
				RefreshPartRect(qpd.Part.Rect, null, null, true);

				RefreshFixedUpdatingEnabled();

				SubtractAnticipatedResourceDeltas(qpd.AnticipatedResourceDeltas);

				// Restores the crew capacity that AddPartDeconstruct subtracted.
				CrewCapacityDelta += qpd.Part.Rules.CrewCapacity;

				foreach (var c in qpd.Part.Components)
				{
					(c as IDeconstructionNotify)?.OnNotDeconstructing();
				}

				PartDeconstructionUnqueued?.Invoke(qpd);
				AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Resolves the PartInfo to the physical part at that exact spot; returns false when none
		/// exists or it isn't queued.
		/// </summary>
		bool TryRemovePartDeconstruct(PartInfo pi)
		{
			var part = Ship.Parts.GetExactPart(pi, PartRectType.Normal);
			return part is not null && TryRemovePartDeconstruct(part);
		}

		/// Adds the specified door to the queue
		void AddDoorConstruct(QueuedDoorConstruction qdc)
		{
			// Creates a cell's list on first use and appends the entry.
			void _AddToCell(IntVector2 cell)
			{
				if (!_doorAddsByCell.TryGetValue(cell, out var qdcsAtCell))
				{
					_doorAddsByCell.Add(cell, qdcsAtCell = new List<QueuedDoorConstruction>());
				}
				qdcsAtCell.Add(qdc);
			}

			_doorAdds.Add(qdc.Door, qdc);
			_AddToCell(qdc.Door.Location.Cell);
			_AddToCell(qdc.Door.Location.OppositeCell);
			_doorAddsByLoc.Add(qdc.Door.Location, qdc);

			// Unlike parts, door entries touch neither crew capacity nor any part rect refresh.
			AddAnticipatedResourceDeltas(qdc.AnticipatedResourceDeltas);

			RefreshReady(qdc);

			RefreshFixedUpdatingEnabled();

			DoorConstructionQueued?.Invoke(qdc);
			AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
		}

		bool TryRemoveDoorConstruct(DoorInfo door)
		{
			if (_doorAdds.Remove(door, out var qdc))
			{
				// Drops the entry from one cell's list and deletes the list once it's empty.
				void _RemoveFromCell(IntVector2 cell)
				{
					var qdcsAtCell = _doorAddsByCell[cell];
					bool removed = qdcsAtCell.Remove(qdc);
					if (qdcsAtCell.Count == 0)
					{
						_doorAddsByCell.Remove(cell);
					}
				}

				// Mirrors AddDoorConstruct: both cells and the location index are unwound.
				_RemoveFromCell(door.Location.Cell);
				_RemoveFromCell(door.Location.OppositeCell);
				_doorAddsByLoc.Remove(door.Location);

				((IQueuedConstructionMembers)qdc).OnRemoved();

				RefreshFixedUpdatingEnabled();

				SubtractAnticipatedResourceDeltas(qdc.AnticipatedResourceDeltas);

				DoorConstructionUnqueued?.Invoke(qdc);
				AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
				return true;
			}

			return false;
		}

		void AddDoorDeconstruct(QueuedDoorDeconstruction qdd)
		{
			void _AddToCell(IntVector2 cell)
			{
				if (!_doorRemovesByCell.TryGetValue(cell, out var qdcsAtCell))
				{
					_doorRemovesByCell.Add(cell, qdcsAtCell = new List<QueuedDoorDeconstruction>());
				}
				qdcsAtCell.Add(qdd);
			}

			// Door removals are indexed under both cells, but not by location.
			_doorRemoves.Add(qdd.Door, qdd);
			_AddToCell(qdd.Door.Location.Cell);
			_AddToCell(qdd.Door.Location.OppositeCell);

			AddAnticipatedResourceDeltas(qdd.AnticipatedResourceDeltas);

			RefreshReady(qdd);

			RefreshFixedUpdatingEnabled();

			DoorDeconstructionQueued?.Invoke(qdd);
			AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
		}

		bool TryRemoveDoorDeconstruct(Door door)
		{
			if (_doorRemoves.Remove(door, out var qdd))
			{
				void _RemoveFromCell(IntVector2 cell)
				{
					var qdcsAtCell = _doorRemovesByCell[cell];
					bool removed = qdcsAtCell.Remove(qdd);
					if (qdcsAtCell.Count == 0)
					{
						_doorRemovesByCell.Remove(cell);
					}
				}

				_RemoveFromCell(door.Location.Cell);
				_RemoveFromCell(door.Location.OppositeCell);

				((IQueuedConstructionMembers)qdd).OnRemoved();

				RefreshFixedUpdatingEnabled();

				SubtractAnticipatedResourceDeltas(qdd.AnticipatedResourceDeltas);

				DoorDeconstructionUnqueued?.Invoke(qdd);
				AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Resolves the DoorInfo to the physical door; false when none exists or it isn't queued
		/// for removal.
		/// </summary>
		bool TryRemoveDoorDeconstruct(DoorInfo di)
		{
			var door = Ship.Doors.GetExactDoor(di);
			return door is not null && TryRemoveDoorDeconstruct(door);
		}

		/// Adds the specified part to the queue
		void AddPartRepair(QueuedPartRepair qpr)
		{
			// Repairs aren't indexed by cell, so RefreshPartRect never reaches them; they refresh
			// only here and in RefreshAll.
			_partRepairs.Add(qpr.Part, qpr);

			AddAnticipatedResourceDeltas(qpr.AnticipatedResourceDeltas);

			RefreshReady(qpr);

			RefreshFixedUpdatingEnabled();

			PartRepairQueued?.Invoke(qpr);
			AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
		}

		/// Removes the specified part from the queue
		bool TryRemovePartRepair(Part part)
		{
			if (_partRepairs.Remove(part, out var qpr))
			{
				((IQueuedConstructionMembers)qpr).OnRemoved();

				RefreshFixedUpdatingEnabled();

				SubtractAnticipatedResourceDeltas(qpr.AnticipatedResourceDeltas);

				PartRepairUnqueued?.Invoke(qpr);
				AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
				return true;
			}

			return false;
		}

		/// Invoked when a part is built in the sim
		void OnPhysicalPartAdded(Part part)
		{
			_cachedHasHighPriorityParts = null;

			// During a batch this refresh is skipped; EndBatchUpdate covers it.
			if (!_isDoingBatchUpdate)
			{
				RefreshPartRect(part.Rect, part.GetProhibitedCells(), part.Rules.ProhibitedBy);
			}
		}

		/// Invoked when a part is destroyed in the sim
		void OnPhysicalPartRemoved(Part part)
		{
			_cachedHasHighPriorityParts = null;

			// Remove deconstruction if this is the physical part being removed
			if (_partRemoves.ContainsKey(part))
			{
				// Doors around the removed part that aren't queued for removal are gathered now
				// and requeued for construction in the deferred action.
				List<DoorInfo> doorsToRebuild = null;

				// Rebuild any doors here that aren't queued for deconstruction.
				foreach (var doorLoc in DoorsManager.GetAllDoorLocationsFor(part.Rect))
				{
					var door = Ship.Doors[doorLoc];
					if (door != null)
					{
						if (!_doorRemoves.ContainsKey(door))
						{
							doorsToRebuild ??= new List<DoorInfo>();
							doorsToRebuild.Add(door);
						}
					}
				}

				// Queue changes are deferred through Sim.EnqueueDeterministic keyed by the ship's
				// id. The action checks TryRemovePartDeconstruct's result, so it does nothing if
				// the entry is already gone.
				Sim.EnqueueDeterministic(Ship.UniqueID, () =>
				{
					if (TryRemovePartDeconstruct(part))
					{
						// When the removed part had an underlying type, each physical part at its
						// cells is checked. Its pending construction is dropped if one exists;
						// otherwise, if it matches the underlying rules and isn't already queued
						// for removal, it is queued for deconstruction.
						if (part.Rules.UnderlyingPart != default || part.Rules.UnderlyingPartPerTile != default)
						{
							// Also remove parts underlying this part
							foreach (var cell in part.PhysicalRect)
							{
								var cellPart = Ship.Parts[cell, PartRectType.Normal];
								if (cellPart != null)
								{
									if (!TryRemovePartConstruct(cellPart))
									{
										if (cellPart.Rules.MatchesID(part.Rules.UnderlyingPart) || cellPart.Rules.MatchesID(part.Rules.UnderlyingPartPerTile))
										{
											if (!IsDeconstructionQueued(cellPart, true))
											{
												AddPartDeconstruct(new QueuedPartDeconstruction(cellPart));
											}
										}
									}
								}
							}
						}

						if (doorsToRebuild is not null)
						{
							foreach (var doorInfo in doorsToRebuild)
							{
								// Requeued with isRepair and allowPartialConstruction both false.
								AddDoorConstruct(new QueuedDoorConstruction(Ship, doorInfo, false, false));
							}
						}
					}
				});
			}

			// Remove any construction queued for this part (in case it's under construction)
			if (_partAdds.ContainsKey(part))
			{
				Sim.EnqueueDeterministic(Ship.UniqueID, () =>
				{
					TryRemovePartConstruct(part);
				});
			}
			// If the part has been destroyed, remove any construction or repair that might imply creating it
			// Don't include underlying constructions
			else if (part.Health <= 0)
			{
				// Only the first non-underlying construction at the location is checked. If the
				// destroyed part underlies it, that construction and its underlying entries are
				// cancelled. A destroyed part is left unless one already covers the rect.
				var qpc = GetQueuedConstruction(part.Location, false);
				if (qpc is not null)
				{
					var pi = qpc.Part;
					if (part.IsUnderlyingOf(pi, false))
					{
						Sim.EnqueueDeterministic(Ship.UniqueID, () =>
						{
							if (TryRemovePartConstruct(pi))
							{
								foreach (var underlying in pi.GetUnderlyingConstructions())
								{
									TryRemovePartConstruct(underlying);
								}

								if (!Ship.DestroyedParts.HasPartAt(pi.Rect, PartRectType.Normal))
								{
									Ship.DestroyedParts.CreateDestroyedPart(pi.Rules, pi.Location, pi.Rotation, pi.FlipX);
								}
							}
						});
					}
				}
			}

			// In case it was being repaired
			if (_partRepairs.ContainsKey(part))
			{
				Sim.EnqueueDeterministic(Ship.UniqueID, () =>
				{
					TryRemovePartRepair(part);
				});
			}

			if (!_isDoingBatchUpdate)
			{
				RefreshPartRect(part.Rect, part.GetProhibitedCells(), part.Rules.ProhibitedBy);
				// Underlying removals are propagated only for parts with no underlying type of
				// their own.
				if (part.Rules.UnderlyingPart == default && part.Rules.UnderlyingPartPerTile == default)
				{
					RefreshUnderlyingPartRemoves(part.Rect);
				}
			}
		}

		/// Invoked when a door is built in the sim
		void OnPhysicalDoorAdded(Door door)
		{
			// Only a finished door retires its queued construction; a door added while under
			// construction keeps it.
			if (!door.IsUnderConstruction)
			{
				// Remove construction if this is the physical door being built
				Sim.EnqueueDeterministic(Ship.UniqueID, () =>
				{
					TryRemoveDoorConstruct(door);
				});
			}
		}

		/// Invoked when a door is destroyed in the sim
		void OnPhysicalDoorRemoved(Door door)
		{
			// A door removed while converting to under-construction keeps its queued
			// deconstruction.
			if ((door.Flags & DoorFlags.ConvertingToUnderConstruction) == 0)
			{
				Sim.EnqueueDeterministic(Ship.UniqueID, () =>
				{
					TryRemoveDoorDeconstruct(door);
				});
			}
		}

		protected override void OnComponentActivated()
		{
			// Readiness may depend on activation, so every entry is refreshed.
			RefreshAll();
		}

		protected override void OnComponentDeactivated()
		{
			RefreshAll();
		}

		void OnPartConstructionBlocked(object sender, QueuedPartConstruction qpc)
		{
			// Updates _blockedAdds under a lock on the set itself; the unblocked handler below
			// uses the same lock.
			lock (_blockedAdds)
			{
				_blockedAdds.Add(qpc);
			}
		}

		void OnPartConstructionUnblocked(object sender, QueuedPartConstruction qpc)
		{
			lock (_blockedAdds)
			{
				_blockedAdds.Remove(qpc);
			}
		}

		/// Updates whether the specified queued construction is ready
		void RefreshReady(IQueuedConstructionMembers qcm)
		{
			// Null lets the entry work out its own readiness; false forces not ready while the
			// ship is moving.
			qcm.RefreshReady(!_isShipMoving ? null : false);
		}

		/// Updates all parts
		void RefreshAll()
		{
			// These have to be done separately to avoid List modification exceptions
			using (var tempPartConstructions = TempList<QueuedPartConstruction>.Alloc(_partAdds.Values))
			{
				tempPartConstructions.Sort((a, b) => a.Part.CompareTo(b.Part));

				foreach (var qpc in tempPartConstructions)
				{
					RefreshReady(qpc);
				}

				using (var tempPartDeconstructions = TempList<QueuedPartDeconstruction>.Alloc(_partRemoves.Values))
				{
					tempPartDeconstructions.Sort((a, b) => PartComparer<Part>.Instance.Compare(a.Part, b.Part));

					foreach (var qpd in tempPartDeconstructions)
					{
						RefreshReady(qpd);
					}

					using (var tempDoorConstructions = TempList<QueuedDoorConstruction>.Alloc(_doorAdds.Values))
					{
						tempDoorConstructions.Sort((a, b) => a.Door.CompareTo(b.Door));

						foreach (var qdc in tempDoorConstructions)
						{
							RefreshReady(qdc);
						}

						using (var tempDoorDeconstructions = TempList<QueuedDoorDeconstruction>.Alloc(_doorRemoves.Values))
						{
							tempDoorDeconstructions.Sort((a, b) => a.Door.Location.CompareTo(b.Door.Location));

							foreach (var qdd in tempDoorDeconstructions)
							{
								RefreshReady(qdd);
							}

							using (var tempPartRepairs = TempList<QueuedPartRepair>.Alloc(_partRepairs.Values))
							{
								tempPartRepairs.Sort((a, b) => PartComparer<Part>.Instance.Compare(a.Part, b.Part));

								foreach (var qpr in tempPartRepairs)
								{
									RefreshReady(qpr);
								}
							}
						}
					}
				}
			}
		}

		/// Updates ready state of adds and removes within and close to the specified region
		void RefreshPartRect(IntRect partRect, IEnumerable<(ID<ProhibitCategory> Category, IntVector2 Location)> prohibitedCells = null, IEnumerable<ID<ProhibitCategory>> prohibitedBy = null, bool doorsOnly = false)
		{
			// Handle first part specially
			if (!doorsOnly && Ship.Parts.Count <= 1)
			{
				RefreshAll();
				return;
			}

			foreach (var cell in partRect.Inflate(1))
			{
				if (!doorsOnly)
				{
					if (_partAddsByCell.TryGetValue(cell, out var qpcsAtCell))
					{
						foreach (var qpc in qpcsAtCell)
						{
							RefreshReady(qpc);
						}
					}

					if (prohibitedBy is not null)
					{
						foreach (var pc in prohibitedBy)
						{
							if (_partAddsByProhibited.TryGetValue((pc, cell), out qpcsAtCell))
							{
								foreach (var qpc in qpcsAtCell)
								{
									RefreshReady(qpc);
								}
							}
						}
					}

					if (_partRemovesByCell.TryGetValue(cell, out var qpdsAtCell))
					{
						foreach (var qpd in qpdsAtCell)
						{
							RefreshReady(qpd);
						}
					}
				}

				if (_doorAddsByCell.TryGetValue(cell, out var qpdcsAtCell))
				{
					foreach (var qdc in qpdcsAtCell)
					{
						RefreshReady(qdc);
					}
				}

				if (_doorRemovesByCell.TryGetValue(cell, out var qddsAtCell))
				{
					foreach (var qdd in qddsAtCell)
					{
						RefreshReady(qdd);
					}
				}
			}

			// Refresh constructions and deconstructions within the prohibited cells
			if (!doorsOnly && prohibitedCells is not null)
			{
				foreach (var (category, cell) in prohibitedCells)
				{
					if (_partAddsByCell.TryGetValue(cell, out var qpcsAtCell))
					{
						foreach (var qpc in qpcsAtCell)
						{
							RefreshReady(qpc);
						}
					}

					if (_partRemovesByCell.TryGetValue(cell, out var qpdsAtCell))
					{
						foreach (var qpd in qpdsAtCell)
						{
							RefreshReady(qpd);
						}
					}
				}
			}
		}

		/// Propagates outward from the affected region through connected physical parts, refreshing underlying part removals and temp constructions along the way.
		void RefreshUnderlyingPartRemoves(IntRect affectedRegion)
		{
			// A min-queue ordered by Manhattan distance from the region, so the search expands
			// from the nearest parts first.
			using var propagationQueue = TempMinQueue<Part>.Alloc(Comparer<Part>.Create((p1, p2) =>
			{
				var dist1 = p1.PhysicalRect.ManhattanDistanceTo(affectedRegion);
				var dist2 = p2.PhysicalRect.ManhattanDistanceTo(affectedRegion);
				return dist1.CompareTo(dist2);
			}));
			// Queue up physical parts at the side of the affected region to begin the process with
			using var nextGenRemovables = TempHashSet<Part>.Alloc();
			using var currentGenRemovables = TempHashSet<Part>.Alloc();
			// The first physical part found around the region seeds the search. Every other
			// distinct adjacent part goes into nextGenRemovables as a target to reach.
			foreach (var adjacentCell in affectedRegion.Inflate(1))
			{
				var p = Ship.Parts[adjacentCell, PartRectType.Physical];
				if (p != null)
				{
					if (currentGenRemovables.Count == 0)
					{
						// Start from the first adjacent physical part
						currentGenRemovables.Add(p);
						propagationQueue.Enqueue(p);
					}
					else if (!currentGenRemovables.Contains(p))
					{
						nextGenRemovables.Add(p);
					}
				}
			}

			if (nextGenRemovables.Count == 0)
			{
				// No other adjacent parts, nothing to do
				return;
			}

			while (propagationQueue.Count > 0)
			{
				var currentPart = propagationQueue.Dequeue();

				// Each reached part has its queued underlying-type removal and its location's
				// temp-construction adds refreshed.
				if (_partRemoves.TryGetValue(currentPart, out var removePart) && removePart.Part.Rules.IsUnderlying)
				{
					RefreshReady(removePart);
				}

				if (_partAddsByCell.TryGetValue(currentPart.Location, out var partsToUpdateAtCell))
				{
					for (int i = 0; i < partsToUpdateAtCell.Count; i++)
					{
						var qpc = partsToUpdateAtCell[i];
						if (qpc.Part.Rules.TempConstructionPartPerTile != default)
						{
							RefreshReady(qpc);
						}
					}
				}

				// Add any connected parts that haven't been reached yet
				var adjacency = currentPart.Rules.AllowedContiguity.RotateFlip(currentPart.Rotation, currentPart.FlipX);
				foreach (var (cell, partAdjacency) in currentPart.PhysicalRect.GetAdjacentCellsWithAdjacency(adjacency))
				{
					if (!affectedRegion.Contains(cell))
					{
						// Not inside affected region
						var p = Ship.Parts[cell, PartRectType.Physical];
						if (p != null)
						{
							// A part exists at this cell
							var theirAdjacency = p.Rules.AllowedContiguity.RotateFlip(Mathx.Wrap(p.Rotation + 2, 4), p.FlipX);
							// currentGenRemovables.Add returns false for parts already reached, so
							// each part is enqueued at most once.
							if ((partAdjacency & theirAdjacency) != 0 && currentGenRemovables.Add(p))
							{
								// Stops as soon as every target is reached; if the queue empties
								// first, some adjacent parts weren't connected through the ship.
								if (nextGenRemovables.Remove(p) && nextGenRemovables.Count == 0)
								{
									// All adjacent parts have been reached
									return;
								}
								propagationQueue.Enqueue(p);
							}
						}
					}
				}
			}
		}

		void AddAnticipatedResourceDeltas(IReadOnlyDictionary<ID<ResourceRules>, int> deltas)
		{
			foreach (var (resType, delta) in deltas)
			{
				_anticipatedResourceDeltas.AddCount(resType, delta);
			}
		}

		/// <summary>
		/// Adds the negated values, so adding a set of deltas and then subtracting it restores
		/// every total.
		/// </summary>
		void SubtractAnticipatedResourceDeltas(IReadOnlyDictionary<ID<ResourceRules>, int> deltas)
		{
			foreach (var (resType, delta) in deltas)
			{
				_anticipatedResourceDeltas.AddCount(resType, -delta);
			}
		}
	}
}
