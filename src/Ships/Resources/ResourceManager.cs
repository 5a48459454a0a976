using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MP = Garvetix.Game.Multiplayer;

namespace Garvetix.Ships.Resources
{
	internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
	{
		public const int
			SORT_PRIORITY_WRONG_TYPE = -20,
			SORT_PRIORITY_PRODUCER_HAS_LIMIT = -1,
			SORT_PRIORITY_ANY_TYPE = 0,
			SORT_PRIORITY_PRODUCER_NO_LIMIT = 1,
			SORT_PRIORITY_IMPLICIT_TYPE = 2,
			SORT_PRIORITY_PREFERRED_TYPE = 3,
			SORT_PRIORITY_CONSUMER = 4,
			SORT_PRIORITY_ADD_EXTERNAL = 10;

		public event Action<ResourceTransferJob> ManualJobAdded;

		private float _accumulatedSearches;
		private int _nextSearchIndex;
		private int _sourceCount;
		private float _accumulatedManualJobExpensiveChecks;
		private int _nextManualJobExpensiveCheckIndex;
		private float _accumulatedSalvageJobExpensiveChecks;
		private int _nextSalvageJobExpensiveCheckIndex;
		private bool _needsRefreshFixedUpdatingEnabled;

		/// <summary>
		/// These are lazy views, so enumerating them while sources or sinks are registered or
		/// unregistered throws.
		/// </summary>
		public IEnumerable<IResourceSource> Sources => _sources.Select(s => s.Source);
		public IEnumerable<IResourceSink> Sinks => _sinks.Select(s => s.Sink);
		public IReadOnlyList<ResourceTransferJob> ManualTransferJobs => _manualTransferJobs;

		/// <summary>
		/// Carried and in-transit resources count too, so moving stock between places leaves the
		/// total unchanged. For example, 3 stored and 2 in transit at a buy price of 10 give 50.
		/// </summary>
		public int TotalMoneyValue
		{
			get
			{
				var total = 0;
				foreach (var (resType, count) in _storedResourceTotals)
					total += resType.GetResourceRules().BuyPrice * count;
				foreach (var (resType, count) in _heldResourceTotals)
					total += resType.GetResourceRules().BuyPrice * count;
				foreach (var (resType, count) in _inTransitResourceTotals)
					total += resType.GetResourceRules().BuyPrice * count;
				return total;
			}
		}
		/// <summary>
		/// Same three buckets as TotalMoneyValue, priced by the game mode's sell refund instead of
		/// the buy price.
		/// </summary>
		public int TotalSellValue
		{
			get
			{
				var total = 0;
				foreach (var (resType, count) in _storedResourceTotals)
					total += Sim.Mode.GetResourceSellRefund(resType, Ship.Metadata.PlayerIndex) * count;
				foreach (var (resType, count) in _heldResourceTotals)
					total += Sim.Mode.GetResourceSellRefund(resType, Ship.Metadata.PlayerIndex) * count;
				foreach (var (resType, count) in _inTransitResourceTotals)
					total += Sim.Mode.GetResourceSellRefund(resType, Ship.Metadata.PlayerIndex) * count;
				return total;
			}
		}
		public bool HasPendingPrePurchasedResources => _prePurchasedResources.Count > 0;

		private readonly Dictionary<ID<ResourceRules>, Dictionary<IntVector2, TempList<SourceInfo>>> _tileSources = new Dictionary<ID<ResourceRules>, Dictionary<IntVector2, TempList<SourceInfo>>>();
		private readonly List<SinkInfo> _sinks = new List<SinkInfo>();
		private readonly List<SourceInfo> _sources = new List<SourceInfo>();
		private readonly List<SinkInfo>
			_prioritySearchQueue = new List<SinkInfo>(),
			_toSearch = new List<SinkInfo>();
		private readonly List<(int JobIdx, TempList<(ResourceTransferJob, JobUpdateMode, int, float)>)> _jobUpdates = new List<(int, TempList<(ResourceTransferJob, JobUpdateMode, int, float)>)>();
		private readonly List<int> _highPriorityFlags = new List<int>();
		private readonly List<ResourceTransferJob> _manualTransferJobs = new List<ResourceTransferJob>();
		private readonly Dictionary<Commands.CommandID, ResourceTransferJob> _manualTransferJobsByID = new Dictionary<Commands.CommandID, ResourceTransferJob>();
		private readonly List<SalvageJob> _salvageJobs = new List<SalvageJob>();
		private readonly Dictionary<Parts.Part, SalvageJob> _salvageJobsByPart = new Dictionary<Parts.Part, SalvageJob>();
		private readonly Dictionary<ID<ResourceRules>, int>
			_storedResourceTotals = new Dictionary<ID<ResourceRules>, int>(),
			_heldResourceTotals = new Dictionary<ID<ResourceRules>, int>(),
			_inTransitResourceTotals = new Dictionary<ID<ResourceRules>, int>(),
			_explicitCapacityTotals = new Dictionary<ID<ResourceRules>, int>(),
			_implicitCapacityTotals = new Dictionary<ID<ResourceRules>, int>();
		private readonly Dictionary<ID<ResourceRules>, MP::MPValue<int>>
			_anticipatedResourceDeliveries = new Dictionary<ID<ResourceRules>, MP::MPValue<int>>(),
			_anticipatedResourcePickups = new Dictionary<ID<ResourceRules>, MP::MPValue<int>>();
		private readonly Dictionary<Ship, Dictionary<ID<ResourceRules>, List<(int amount, int pricePerResource)>>> _prePurchasedResources = new Dictionary<Ship, Dictionary<ID<ResourceRules>, List<(int, int)>>>();

		public ResourceManager(Ship ship)
			: base(ship)
		{
			FixedUpdateBucket = -15;
			SetNeedsRefreshFixedUpdatingEnabled();
			ship.StructureContiguity.ShipSplitting += OnShipSplitting;
			// Crew assignment changes can alter whether updates are needed, so both events request
			// a refresh.
			ship.Crew.CrewAssigned += (a, b) => SetNeedsRefreshFixedUpdatingEnabled();
			ship.Crew.CrewUnassigned += (a, b) => SetNeedsRefreshFixedUpdatingEnabled();

			// The manager adds itself only after all event handlers are attached.
			ship.Components.Add(this);
		}

		/// <summary>
		/// Changing which values are hashed, or their order, changes the resulting hash.
		/// </summary>
		public void GetIntegrityHash(MP::IntegrityHash iHash)
		{
			base.FixedUpdatingEnabled.GetIntegrityHash(iHash);
			_sinks.Count.GetIntegrityHash(iHash);
			_sourceCount.GetIntegrityHash(iHash);
			_accumulatedSearches.GetIntegrityHash(iHash);
			_nextSearchIndex.GetIntegrityHash(iHash);
			_accumulatedManualJobExpensiveChecks.GetIntegrityHash(iHash);
			_accumulatedSalvageJobExpensiveChecks.GetIntegrityHash(iHash);
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			// Only active jobs are saved. Auto jobs come from each sink, and manual jobs are added
			// after them.
			var transferJobs = new List<ResourceTransferJob>();
			foreach (var sink in _sinks)
				transferJobs.AddRange(sink.AutoJobs.Where(j => !j.IsNonActive));
			transferJobs.AddRange(_manualTransferJobs.Where(j => !j.IsNonActive));
			writer.WriteToPath("TransferJobs", transferJobs);
			writer.WriteToPath("SalvageJobs", new List<SalvageJob>(_salvageJobs.Where(j => !j.IsNonActive)));
			// The key is omitted when empty, and ReadFrom checks HasValueAt, so older saves
			// without it still load.
			if (_prePurchasedResources.Count > 0)
				writer.WriteToPath("PrePurchasedResources", _prePurchasedResources);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			if (reader.HasValueAt("TransferJobs"))
			{
				var transferJobs = reader.ReadFromPath<List<ResourceTransferJob>>("TransferJobs");
				foreach (var job in transferJobs)
				{
					var sinkInfo = GetSinkInfo(job.Sink);
					// A job whose registration throws is skipped entirely. It never reaches the
					// manual lists or Ship.Jobs.
					try
					{
						sinkInfo.RegisterJob(job);
					}
					catch
					{
						// Ignore jobs that fail to load.
						continue;
					}
					// Manual jobs are kept here even when the sink belongs to another ship. Auto
					// jobs are only queued when this manager owns the sink.
					if (job.IsManual)
					{
						_manualTransferJobs.Add(job);
						// Dictionary.Add throws on a duplicate ManualID, and this is outside the
						// try, so two loaded jobs sharing an ID abort the load.
						_manualTransferJobsByID.Add(job.ManualID.Value, job);
						Ship.Jobs.AddJob(job);
						ManualJobAdded?.Invoke(job);
					}
					else if (sinkInfo.Owner == this)
						Ship.Jobs.AddJob(job);
				}
			}
			if (reader.HasValueAt("SalvageJobs"))
			{
				var salvageJobs = reader.ReadFromPath<List<SalvageJob>>("SalvageJobs");
				foreach (var job in salvageJobs)
				{
					_salvageJobs.Add(job);
					// As with manual IDs, two loaded salvage jobs for the same part make Add
					// throw.
					_salvageJobsByPart.Add(job.SalvagePart, job);
					Ship.Jobs.AddJob(job);
				}
			}
			if (reader.HasValueAt("PrePurchasedResources"))
			{
				reader.ReadContentFromPath("PrePurchasedResources", _prePurchasedResources);
				foreach (var dict in _prePurchasedResources.Values)
					foreach (var (resType, amounts) in dict)
						foreach (var (amount, pricePerResource) in amounts)
						{
							// When no pickup is tallied yet for this type, mp is the default
							// value, so the tally starts at zero. Displayed and confirmed both
							// grow by the same amount because loaded lots are already settled. For
							// example, lots of 5 and 3 of one type give 8 displayed and 8
							// confirmed.
							_anticipatedResourcePickups.TryGetValue(resType, out var mp);
							_anticipatedResourcePickups[resType] = new MP::MPValue<int>(mp.Displayed + amount, mp.Confirmed + amount);
						}
			}

			SetNeedsRefreshFixedUpdatingEnabled();
		}

		/// <summary>
		/// Adds a certain amount of a resource to the ship's stores, and
		/// returns how much of the resource was actually added.
		/// </summary>
		public int AddResources(ID<ResourceRules> resourceType, int amount, bool ignoreAllowManualReceiveToggles = true)
		{
			// Zero returns 0 without searching any sink.
			if (amount < 0)
				throw new ArgumentOutOfRangeException(nameof(amount));
			var amountReq = amount;
			// Each pass picks the best sink for what is left, because a sink may accept less than
			// asked. Asking for 10 where one sink takes 6 and another takes 4 returns 10. If no
			// second sink exists, the result is 6.
			while (amount > 0)
			{
				var receiver = GetBestReceivingSink(resourceType, amount, MPValueType.Confirmed, out var payScore, false, false, false, ignoreAllowManualReceiveToggles);
				if (receiver == null)
					break;
				var added = receiver.ReceiveResources(resourceType, amount, false);
				amount -= added;
			}
			return amountReq - amount;
		}

		/// <summary>
		/// Subtracts a certain amount of a resource from the ship's stores, and
		/// returns how much of the resource was actually subtracted.
		/// 
		/// Note that no attempt to cancel out any other resource transfer jobs
		/// is made. If you use this, you will probably want to call CancelJobs
		/// on the resource type first to cancel out any existing transfer jobs.
		/// </summary>
		public int RemoveResources(ID<ResourceRules> resourceType, int amount)
		{
			if (amount < 0)
				throw new ArgumentOutOfRangeException(nameof(amount));
			var amountReq = amount;
			while (amount > 0)
			{
				// Confirmed values are used, so removal follows the settled state rather than the
				// displayed one.
				var sender = GetBestSendingSource(resourceType, MPValueType.Confirmed, out var score);
				if (sender == null)
					break;
				var subtracted = sender.SubtractResources(amount);
				amount -= subtracted;
			}
			return amountReq - amount;
		}
		
		/// <summary>
		/// Adds an IResourceSource that was just created to the game's resource
		/// flow management system.
		/// </summary>
		public void RegisterSource(IResourceSource source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			var info = GetSourceInfo(source);
			if (info.Owner != null)
				throw new InvalidOperationException("The specified source already belongs to a ship.");
			info.Owner = this;
			var resType = source.ResourceType;
			var rr = GameApp.Rules.GetResourceRules(resType);
			_sources.Add(info);

			// Sources are indexed by tile only if they have a TileRect, and by path only if they
			// have ContiguousPathSets. UnregisterSource must mirror the same tests.
			if (source.TileRect is IntRect rect)
			{
				AddToTileSources(resType);
				// Stackable types are also filed under ResourceRules.Stackable, so a search for
				// stackable resources finds this source too.
				if (rr.IsStackable)
					AddToTileSources(ResourceRules.Stackable);
			}
			if (source.ContiguousPathSets is IEnumerable<ContiguousPathSet> sets)
			{
				AddToPathSources(resType);
				if (rr.IsStackable)
					AddToPathSources(ResourceRules.Stackable);
			}
			// The handlers are stored on the info so the same delegate instances can be detached
			// in UnregisterSource.
			source.AddedToContiguousPathSet += info.OnAddedToSet = OnSourceAddedToContiguousPathSet;
			source.RemovedFromContiguousPathSet += info.OnRemovedFromSet = OnSourceRemovedFromContiguousPathSet;

			// This count feeds the integrity hash, so every register must be matched by an
			// unregister.
			_sourceCount += 1;

			// Files the source under each tile it covers, so a sink's path search meets it cell by
			// cell.
			void AddToTileSources(ID<ResourceRules> type)
			{
				if (!_tileSources.TryGetValue(type, out var tiles))
					_tileSources.Add(type, tiles = new Dictionary<IntVector2, TempList<SourceInfo>>());
				for (int y = rect.Top; y < rect.Bottom; y++)
				{
					for (int x = rect.Left; x < rect.Right; x++)
					{
						var tile = new IntVector2(x, y);
						if (!tiles.TryGetValue(tile, out var tileSources))
							tiles.Add(tile, tileSources = TempList<SourceInfo>.Alloc());
						tileSources.Add(info);
					}
				}
			}

			// Files the source under each path set it lies in, once for each of its segments there,
			// as RemoveSourceFromPathSets takes it out once for each.
			void AddToPathSources(ID<ResourceRules> type)
			{
				foreach (var set in sets)
					AddToPathSet(type, set);
			}

			void AddToPathSet(ID<ResourceRules> type, ContiguousPathSet set)
			{
				var setSources = s_pathSetSources.GetOrAdd(type, _ => new ConditionalWeakTable<ContiguousPathSet, TempList<SourceInfo>>());
				setSources.GetValue(set, _ => TempList<SourceInfo>.Alloc()).Add(info);
			}

			// The source's part joins or leaves path sets as the ship's paths change; the index
			// follows it.
			void OnSourceAddedToContiguousPathSet(ContiguousPathSet set, IntRect segment)
			{
				AddToPathSet(resType, set);
				if (rr.IsStackable)
					AddToPathSet(ResourceRules.Stackable, set);
			}

			void OnSourceRemovedFromContiguousPathSet(ContiguousPathSet set, IntRect segment)
			{
				var a = new SourceRemovalArgs(info, segment, new[] { set });
				RemoveSourceFromPathSets(resType, ref a);
				if (rr.IsStackable)
					RemoveSourceFromPathSets(ResourceRules.Stackable, ref a);
			}
		}

		/// <summary>
		/// Removes an IResourceSource that was just destroyed from the game's
		/// resource flow management system.
		/// </summary>
		public void UnregisterSource(IResourceSource source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			var info = GetSourceInfo(source);
			if (info.Owner != this)
				throw new InvalidOperationException("The specified source does not belong to this ship.");
			info.Owner = null;
			var removed = _sources.Remove(info);

			var resType = source.ResourceType;
			var rr = GameApp.Rules.GetResourceRules(resType);
			if (source.TileRect is IntRect rect)
			{
				RemoveFromTileSources(resType);
				if (rr.IsStackable)
					RemoveFromTileSources(ResourceRules.Stackable);
			}
			if (source.ContiguousPathSets is IEnumerable<ContiguousPathSet> sets)
			{
				RemoveFromPathSources(resType);
				if (rr.IsStackable)
					RemoveFromPathSources(ResourceRules.Stackable);

				source.AddedToContiguousPathSet -= info.OnAddedToSet;
				source.RemovedFromContiguousPathSet -= info.OnRemovedFromSet;
			}

			_sourceCount -= 1;

			void RemoveFromTileSources(ID<ResourceRules> type)
			{
				var a = new SourceRemovalArgs(info, rect, null);
				RemoveSourceFromTiles(type, ref a);
			}

			void RemoveFromPathSources(ID<ResourceRules> type)
			{
				var a = new SourceRemovalArgs(info, default, sets);
				RemoveSourceFromPathSets(type, ref a);
			}
		}

		/// <summary>
		/// Returns true if the specified source has been registered by this ship.
		/// </summary>
		public bool IsSourceRegistered(IResourceSource source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));

			return s_infosBySource.TryGetValue(source, out var info) && info.Owner == this;
		}

		/// <summary>
		/// Adds an IResourceSink that was just created to the game's resource
		/// flow management system.
		/// </summary>
		public void RegisterSink(IResourceSink sink)
		{
			if (sink == null)
				throw new ArgumentNullException(nameof(sink));
			var info = GetSinkInfo(sink);
			if (info.Owner != null)
				throw new InvalidOperationException("The specified sink already belongs to a ship.");
			info.Owner = this;
			_sinks.Add(info);
			info.OnAdded(Ship);
		}

		/// <summary>
		/// Removes an IResourceSink that was just destroyed from the game's
		/// resource flow management system.
		/// </summary>
		public void UnregisterSink(IResourceSink sink)
		{
			if (sink == null)
				throw new ArgumentNullException(nameof(sink));
			var info = GetSinkInfo(sink);
			if (info.Owner != this)
				throw new InvalidOperationException("The specified sink does not belong to this ship.");
			info.Owner = null;
			var removed = _sinks.Remove(info);
			// A high-priority sink also sits in the priority queue. It is removed from there and
			// the flag is cleared so nothing treats it as still queued.
			if (info.HighPriority)
			{
				_prioritySearchQueue.Remove(info);
				info.HighPriority = false;
			}
			info.OnRemoved(Ship);
		}

		/// <summary>
		/// Returns true if the specified sink has been registered by this ship.
		/// </summary>
		public bool IsSinkRegistered(IResourceSink sink)
		{
			if (sink == null)
				throw new ArgumentNullException(nameof(sink));

			return s_infosBySink.TryGetValue(sink, out var info) && info.Owner == this;
		}
		
		/// <summary>
		/// Returns the amount of resources anticipated to be delivered to the
		/// specified sink.
		/// </summary>
		public int GetAnticipatedDelivery(IResourceSink sink, MPValueType valueType)
		{
			if (sink == null)
				throw new ArgumentNullException(nameof(sink));
			var result = GetSinkInfo(sink).AnticipatedDelivery.GetValue(valueType);
			return result;
		}

		/// <summary>
		/// Returns the amount of resources requested to be delivered to the
		/// specified sink.
		/// </summary>
		public int GetRequestedDelivery(IResourceSink sink, MPValueType valueType)
		{
			if (sink == null)
				throw new ArgumentNullException(nameof(sink));
			var result = GetSinkInfo(sink).RequestedDelivery.GetValue(valueType);
			return result;
		}

		/// <summary>
		/// Returns the amount of resources anticipated to be picked up by any
		/// sinks from the specified source.
		/// </summary>
		public int GetAnticipatedPickUp(IResourceSource source, MPValueType valueType)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			// A source with no pickup tracking reports 0.
			return GetSourceInfo(source).AnticipatedPickUp?.GetCount(Ship, valueType) ?? 0;
		}

		/// <summary>
		/// Returns the amount of resources requested to be picked up by any
		/// sinks from the specified source.
		/// </summary>
		public int GetRequestedPickUp(IResourceSource source, MPValueType valueType)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			return GetSourceInfo(source).RequestedPickUp?.GetCount(Ship, valueType) ?? 0;
		}

		/// <summary>
		/// Returns all ResourceTransferJobs owned by this ship.
		/// </summary>
		public IEnumerable<ResourceTransferJob> GetTransferJobs(bool autoJobs = true, bool manualJobs = true, MPValueType? onlyUnfinished = null)
		{
			if (autoJobs)
				for (var i = 0; i < _sinks.Count; i += 1)
					foreach (var job in _sinks[i].AutoJobs)
					{
						// HasValue was just checked, so GetValueOrDefault yields the requested
						// type.
						if (onlyUnfinished.HasValue && job.GetFinished(onlyUnfinished.GetValueOrDefault()))
							continue;
						yield return job;
					}
			if (manualJobs)
				foreach (var job in _manualTransferJobs)
				{
					if (onlyUnfinished.HasValue && job.GetFinished(onlyUnfinished.GetValueOrDefault()))
						continue;
					yield return job;
				}
		}

		/// <summary>
		/// Creates a manual resource transfer job, or increases an existing one.
		/// </summary>
		public ResourceTransferJob ManualResourceTransfer(IResourceSource source, IResourceSink sink, int amount, bool sticky, TradeType tradeType, int pricePerResource, bool autoCancel, bool confirmed, Commands.CommandID manualID)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (sink == null)
				throw new ArgumentNullException(nameof(sink));
			if (amount <= 0)
				throw new ArgumentOutOfRangeException(nameof(amount));
			var info = GetSinkInfo(sink);
			// Only a confirmed transfer cancels the sink's auto jobs for other resource types,
			// leaving the sink to the type being sent.
			if (confirmed)
				info.CancelAutoJobsOtherThan(source.ResourceType);
			var job = info.CreateOrIncreaseManualJob(Ship, source, amount, sticky, tradeType, pricePerResource, autoCancel, confirmed, manualID);
			SetNeedsRefreshFixedUpdatingEnabled();
			return job;
		}

		/// <summary>
		/// Creates a manual transfer job from the crew member's carried resources
		/// to the specified sink and assigns the crew member to it.
		/// </summary>
		public ResourceTransferJob CarriedResourceTransfer(Garvetix.Crew.CrewSoul crew, IResourceSink sink, int amount, TradeType tradeType = TradeType.None, int pricePerResource = 0)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));
			if (crew.CarriedResource.Quantity <= 0)
				throw new ArgumentException("Crew is not carrying any resources.", nameof(crew));
			if (sink == null)
				throw new ArgumentNullException(nameof(sink));
			// The amount may not exceed what the crew member carries.
			if (amount < 0 || amount > crew.CarriedResource.Quantity)
				throw new ArgumentOutOfRangeException(nameof(amount));

			// The crew member is itself the source. The job is non-sticky, not auto-cancelling,
			// confirmed, and gets a fresh global job ID.
			var job = ManualResourceTransfer(crew, sink, amount, false, tradeType, pricePerResource, false, true, Ship.Jobs.AllocGlobalJobID());
			job.AssignCrew(crew);
			return job;
		}

		/// <summary>
		/// Cancels the specified manual resource transfer job.
		/// </summary>
		public void RemoveManualTransferJob(ResourceTransferJob job)
		{
			if (job == null)
				throw new ArgumentNullException(nameof(job));
			if (job.ManualID is not Commands.CommandID manualID)
				throw new ArgumentException("The specified job is not a manual job.", nameof(job));
			// The ID is checked first, so an unknown job throws before any list, ship job or sink
			// state changes.
			if (!_manualTransferJobsByID.Remove(manualID))
				throw new ArgumentException("The specified job was not registered with this ResourceManager.", nameof(job));
			
			var removed = _manualTransferJobs.Remove(job);
			Ship.Jobs.RemoveJob(job, true);
			GetSinkInfo(job.Sink).UnregisterJob(job);
			SetNeedsRefreshFixedUpdatingEnabled();
		}

		/// <summary>
		/// Returns true if there is a manual resource transfer job between two
		/// different ships.
		/// </summary>
		public bool HasManualExternalTransferJobs(MPValueType valueType = MPValueType.Confirmed, bool pendingPickupOnly = false)
		{
			foreach (var job in _manualTransferJobs)
			{
				// With pendingPickupOnly, a job counts only while it still needs resources beyond
				// those in hand. A job requesting 10 with 10 in hand is ignored then but counted
				// otherwise.
				var held = pendingPickupOnly ? job.ResourcesInHand : 0;
				if (job.ResourcesRequested.GetValue(valueType) > held
					&& !job.GetFinished(valueType))
					if (job.Source?.Ship != Ship
						|| job.Sink.Ship != Ship)
						return true;
			}
			return false;
		}
	}
}
