/*
 * Each fixed tick, this code finds resource sources for the ship's sinks and turns what it finds
 * into automatic transfer jobs. A budgeted search fills each sink's Sources list with (source,
 * distance or priority, time) entries. The job update then reads those lists in parallel and
 * records job changes per sink. These changes are applied on the calling thread in sink-index
 * order. Sinks that stop being satisfied are queued for a priority search next tick. Deactivation
 * cancels other ships' transfer jobs and refunds pre-purchased resources.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Resources;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Timing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Scene2D;

namespace Garvetix.Ships.Resources;

internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
{
	protected override void OnComponentDeactivated()
	{
		// Without a game there are no player states to credit, so nothing is cancelled or
		// refunded.
		if(this.Game is null)
			return;
		
		foreach(ResourceTransferJob job in ResourceTransferJob.GetTransferJobsFor(this.Ship, MPValueType.Confirmed))
		{
			// Jobs owned by this same ship are left alone; only jobs belonging to other ships are
			// cancelled and paid back.
			if(job.Ship == this.Ship)
				continue;
			
			// Cancel reports a cost through its out parameter, and that cost is credited to the
			// job's ship's player only while the job still has a ship.
			job.Cancel(int.MaxValue, false, out int cost);
			if(job.Ship != null)
			{
				PlayerState state = this.Game.GetPlayerState(job.Ship.Metadata.PlayerIndex, true);
				state.AddMoney(cost);
			}
		}

		foreach((Ship ship, Dictionary<ID<ResourceRules>, List<(int cost, int count)>> dict) in _prePurchasedResources)
		{
			PlayerState state = this.Game.GetPlayerState(ship.Metadata.PlayerIndex, true);
			foreach(List<(int cost, int count)> list in dict.Values)
			{
				foreach((int cost, int count) in list)
				{
					// Each entry holds a unit cost and a count, so an entry of (5, 3) refunds 15.
					int totalCost = cost * count;
					state.AddMoney(totalCost);
				}
			}
		}

		// Clearing the table means a later deactivation cannot refund the same purchases twice.
		_prePurchasedResources.Clear();
	}
	
	private static SourceInfo GetSourceInfo(IResourceSource source)
		=> s_infosBySource.GetValue(source, s => new SourceInfo(s));
	private static SinkInfo GetSinkInfo(IResourceSink sink)
		=> s_infosBySink.GetValue(sink, s => new SinkInfo(s));
	
	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// Order matters: the search fills sink.Sources, and UpdateSinkJobs reads those lists in
		// the same tick.
		SearchForSources(fixedUpdater);
		UpdateSinkJobs(fixedUpdater.Interval);
		ExpireManualTransferJobs(fixedUpdater.Interval);
		ExpireSalvageJobs(fixedUpdater.Interval);
		RefundExpiredPrePurchasedResources();
	}

	private void SearchForSources(FixedUpdater fixedUpdater)
	{
		// Fractional searches carry over between ticks. At 10 per second and a 0.016 s interval,
		// each tick adds 0.16, so the seventh tick reaches 1.12, runs one search and keeps 0.12.
		_accumulatedSearches += (float)GameApp.Rules.Crew.ResourceSearchesPerSecond * (float)fixedUpdater.Interval;
		int searches = (int)Halfling.Mathx.Floor(_accumulatedSearches);
		_accumulatedSearches -= searches;

		// Sinks taken from the priority queue go into this set so the round-robin pass below does
		// not add them to _toSearch a second time.
		using(TempHashSet<SinkInfo> searched = TempHashSet<SinkInfo>.Alloc())
		{
			// add sinks with high priority to search queue
			if(_prioritySearchQueue.Count > 0)
			{
				int count = Halfling.Mathx.Min(searches, _prioritySearchQueue.Count);
				for(int i = 0; i < count; i++)
				{
					SinkInfo sink = _prioritySearchQueue[i];
					_toSearch.Add(sink);
					// Clearing the flag lets UpdateSinkJobs queue this sink again if it later
					// becomes unsatisfied.
					sink.HighPriority = false;
					searched.Add(sink);
				}
				_prioritySearchQueue.RemoveRange(0, count);
				searches -= count;
			}

			// round robin search the rest
			if(_sinks.Count > searches)
			{
				// The cursor wraps with the modulo, which keeps it valid even if sinks were
				// removed. With 5 sinks, cursor 4 and 2 searches, sinks 4 and 0 are searched and
				// the cursor ends at 1.
				for(int i = 0; i < searches; i++)
				{
					int index = _nextSearchIndex % _sinks.Count;
					SinkInfo sink = _sinks[index];
					if(!searched.Contains(sink))
						_toSearch.Add(sink);
					_nextSearchIndex = index + 1;
				}
			}
			else
			{
				// When the budget covers every sink, all of them are searched and the round-robin
				// cursor starts over.
				for(int i = 0; i < _sinks.Count; i++)
				{
					SinkInfo sink = _sinks[i];
					if(!searched.Contains(sink))
						_toSearch.Add(sink);
				}
				_nextSearchIndex = 0;
			}

			// Each sink in _toSearch is searched on a worker thread, and each search writes only
			// that sink's own Sources list.
			FastParallel.For(0, _toSearch.Count, (start, end, data) => ((ResourceManager)data).SearchForSourcesAsync(
				start, end), this, dbg_name: nameof(SearchForSources));
			
			// Requested resources expire only after all parallel searches have finished, and this
			// runs on the calling thread.
			for(int i = 0; i < _toSearch.Count; i++)
				_toSearch[i].ExpireRequestedResources();

			_toSearch.Clear();
		}
	}
	
	private void SearchForSourcesAsync(int fromInclusive, int toExclusive)
	{
		for(int i = fromInclusive; i < toExclusive; ++i)
			SearchForSources(_toSearch[i]);
	}
	
	/// <summary>
	/// Candidates are gathered in three stages: a tile path search near the sink, then contiguous
	/// path sets ordered by door count, then sets reached through airlocks. The later stages are
	/// skipped once the stock found covers the request.
	/// </summary>
	private void SearchForSources(SinkInfo sink)
	{
		var io = new SourceCheckArgs(sink);
		io.sink.Sources.Clear();
		// The desired type may be Stackable, a wildcard that gets narrowed to the type of the
		// first source accepted.
		io.sink.SourceType = io.sink.GetDesiredResourceType();
		int consignedAmount = io.sink.AnticipatedDelivery.Confirmed;
		// For a wildcard, one unit is requested until the type is known. Otherwise the request is
		// the remaining capacity minus confirmed deliveries, with a floor of 1. Capacity 10 and 4
		// consigned gives 6; 12 consigned gives 1.
		int requestedAmount = io.sink.SourceType == ResourceRules.Stackable 
			? 1 
			: Halfling.Mathx.Max(io.sink.Sink.GetRemainingCapacity(io.sink.SourceType, false) - consignedAmount, 1);
		if(requestedAmount <= 0)
			return;

		var dest = io.sink.Sink.GetDeliveryDestination(null, null);
		var part = dest.Part;
		IntRect cellsToCheck;
		// A specific delivery point limits the search start to one cell; otherwise it starts from
		// the whole part rectangle.
		if(dest.SpecificPoint.HasValue)
		{
			var loc = Ship.GetCellFromShipLoc(dest.SpecificPoint.Value);
			cellsToCheck = new IntRect(ref loc, ref IntVector2.One);
		}
		else
			cellsToCheck = part.PhysicalRect;
		
		// Times are estimated at the base crew speed.
		float fastestCrewSpeed = GameApp.Rules.Crew.BaseSpeed;
		int providedSoFar = 0;
		float maximumTime = 0;
		
		using TempHashSet<SourceInfo> addedSources = TempHashSet<SourceInfo>.Alloc();
		
		// Cells come back in order of increasing path distance, capped at the ship's iteration
		// limit, so sources are added nearest first.
		if(_tileSources.TryGetValue(io.sink.SourceType, out Dictionary<IntVector2, TempList<SourceInfo>> tileToSourceDict))
		{
			foreach((IntVector2 cell, float dist) in
				    Ship.Paths.SearchCellsFrom(cellsToCheck, true,
					    Ship.Rules.MaxPartSearchIterations))
			{
				float time = dist / fastestCrewSpeed;
				
				if(tileToSourceDict.TryGetValue(cell, out TempList<SourceInfo> sourcesAtTile))
				{
					for(int i = 0; i < sourcesAtTile.Count; i++)
					{
						SourceInfo source = sourcesAtTile[i];

						// The set stops a source that covers several tiles from being added or
						// counted more than once.
						if(addedSources.Add(source) && CheckSource(source, ref io))
						{
							// must narrow search type if delivery type is stackable
							if(io.sink.SourceType == ResourceRules.Stackable)
							{
								// Narrowing switches to the tables for the source's real type and
								// sets i to -1, so the loop restarts at index 0 of this cell's
								// list for the new type.
								io.sink.SourceType = source.Source.ResourceType;
								requestedAmount = Halfling.Mathx.Max(io.sink.Sink.GetRemainingCapacity(io.sink.SourceType, true) - consignedAmount, 1);
								tileToSourceDict = _tileSources[io.sink.SourceType];
								sourcesAtTile = tileToSourceDict[cell];
								i = -1;
							}
							
							io.sink.Sources.Add((source, dist, time));
                            // Available stock is the source's resources minus pickups this ship
                            // has already confirmed from it.
                            int availableSourceAmount = source.Source.Resources
                                                        - (source.AnticipatedPickUp?.GetCount(Ship, MPValueType.Confirmed) ?? 0);
							
							providedSoFar += availableSourceAmount;
							// maximumTime records the latest time accepted; it is reused as the
							// time for sources found through airlocks.
							maximumTime = time;
						}
					}
				}
			}
		}

		// Avoid the external search at all if the requested amount of resources is already found.
		if(providedSoFar >= requestedAmount)
			return;
		
		float slowestCrewSpeed = Ship.Rules.SlowestCrewSpeedFactor;
		if(s_pathSetSources.TryGetValue(io.sink.SourceType, out var pathSetToSourceDict))
		{
			// Each reachable path set comes with the number of doors between it and the sink.
			foreach((ContiguousPathSet reachableSet, int doorCount) in this.Ship.PathContiguity.SearchSetsFrom(part, cellsToCheck))
			{
				// The priority grows with door count and shrinks with crew speed. With 2 doors and
				// a factor of 0.5, it is 2 × SORT_PRIORITY_ADD_EXTERNAL / 0.5. Zero doors count as
				// one.
				float additionalPriority = Halfling.Mathx.Max(doorCount, 1) * SORT_PRIORITY_ADD_EXTERNAL / slowestCrewSpeed;
				float normalized = additionalPriority / fastestCrewSpeed;
				if(pathSetToSourceDict.TryGetValue(reachableSet, out TempList<SourceInfo> sourcesAtTile) && sourcesAtTile.Count > 0)
				{
					using TempList<(SourceInfo sourceInfo, int dist)> sorted = TempList<(SourceInfo sourceInfo, int dist)>.Alloc();

					// When the sink has a tile rect, sources are ranked by their path distance to
					// their nearest exit cell plus that cell's Manhattan distance to the sink.
					// Sources without a part or rect get int.MaxValue and sort last.
					if(io.sink.Sink.TileRect is { } cellsToReachFrom)
					{
						for(int i = 0; i < sourcesAtTile.Count; i++)
						{
							SourceInfo sourceInfo = sourcesAtTile[i];
							int dist;
							// The ??= stores the nearest-door result on the SourceInfo, so the
							// search runs only once per source.
							if(sourceInfo.Source.Part is { } sourcePart &&
							   sourceInfo.Source.TileRect is { } sourceRect &&
							   (sourceInfo.NearestDoorAndDist ??= GetNearestDoorAndDist(sourcePart, sourceRect)) is { } nearest)
							{
								(IntVector2 nearestDoor, int distance) = nearest;
								dist = distance + nearestDoor.ManhattanDistanceTo(ref cellsToReachFrom);
							}
							else
							{
								dist = int.MaxValue;
							}
							sorted.Add((sourceInfo, dist));
						}
						
						sorted.Sort((s1, s2) => s1.dist.CompareTo(s2.dist));
						
					}
					else
					{
						// Without a sink rect, the list keeps its stored order and every source
						// gets distance 0.
						for(int i = 0; i < sourcesAtTile.Count; i++)
						{
							SourceInfo sourceInfo = sourcesAtTile[i];
							sorted.Add((sourceInfo, 0));
						}
					}
					
					for(int i = 0; i < sorted.Count; i++)
					{
						SourceInfo source = sorted[i].sourceInfo;
						// Once the type is fixed, sources of other types are skipped; this also
						// filters the sorted list again after a narrowing restart.
						if(io.sink.SourceType != ResourceRules.Stackable && source.Source.ResourceType != io.sink.SourceType)
							continue;
						if(addedSources.Add(source) && CheckSource(source, ref io))
						{
							if(io.sink.SourceType == ResourceRules.Stackable)
							{
								io.sink.SourceType = source.Source.ResourceType;
								requestedAmount = Halfling.Mathx.Max(io.sink.Sink.GetRemainingCapacity(io.sink.SourceType, true) - consignedAmount, 1);

								// The narrowed type must have its own table and an entry for this
								// set; if either is missing, an exception is thrown.
								if(!s_pathSetSources.TryGetValue(io.sink.SourceType, out pathSetToSourceDict))
									throw new Exception("Internal error: Set table not found for narrowed search type.");
								if(!pathSetToSourceDict.TryGetValue(reachableSet, out sourcesAtTile))
									throw new Exception("Internal error: Set list not found for narrowed search type.");
								i = -1;
							}
							io.sink.Sources.Add((source, additionalPriority, normalized));
							int availableSourceAmount = source.Source.Resources
							                            - (source.AnticipatedPickUp?.GetCount(this.Ship, MPValueType.Confirmed) ?? 0);
							providedSoFar += availableSourceAmount;
							// Unlike the tile stage, this stage stops as soon as the stock found
							// covers the request.
							if(providedSoFar >= requestedAmount)
								return;
							maximumTime = normalized;
						}
					}
				}
			}
			
			if(io.sink.Sink.AllowNonContiguousSourceSearch)
			{
				using TempHashSet<int> visitedContiguityNumbers = TempHashSet<int>.Alloc();
				// Sets that overlap the sink's cells are marked as visited, so the airlock stage
				// does not search from them again.
				if(part.ContiguousPathSets != null)
				{
					foreach((ContiguousPathSet requestSet, IntRect requestRect) in part.ContiguousPathSets)
					{
						if(requestRect.IntersectsWith(ref cellsToCheck))
							visitedContiguityNumbers.Add(requestSet.ContiguityNumber);
					}
				}
				
				// Airlock routes are used only if the sink accepts external delivery or its
				// location connects to an airlock.
				if(io.sink.Sink.AllowExternalDelivery || 
				   Airlock.HasContiguousWith(part, cellsToCheck.Location))
				{
					foreach(Airlock airlock in Airlock.GetAllOnShip(this.Ship))
					{
						if(airlock.Part.ContiguousPathSets == null) continue;
						
						var loc = Ship.GetCellFromShipLoc(airlock.LocalEnterExitPoint);
						foreach((ContiguousPathSet airlockSet, IntRect airlockRect) in airlock.Part.ContiguousPathSets)
						{
							// Each airlock set that contains its enter/exit point is searched
							// once; Add returns false for a contiguity number already visited.
							if(airlockRect.Contains(ref loc) &&
							   visitedContiguityNumbers.Add(airlockSet.ContiguityNumber))
							{
								foreach((ContiguousPathSet reachableSet, var _) in this.Ship.PathContiguity.SearchSetsFrom(loc))
								{
									if(providedSoFar >= requestedAmount)
										return;
										
									if(pathSetToSourceDict.TryGetValue(reachableSet, out TempList<SourceInfo> list))
									{
										for(int i = 0; i < list.Count; i++)
										{
											SourceInfo source = list[i];
											if(addedSources.Add(source) && CheckSource(source, ref io))
											{
												// must narrow
												if(io.sink.SourceType == ResourceRules.Stackable)
												{
													io.sink.SourceType = source.Source.ResourceType;
													requestedAmount = Halfling.Mathx.Max(io.sink.Sink.GetRemainingCapacity(io.sink.SourceType, true) - consignedAmount, 1);

													if(!s_pathSetSources.TryGetValue(io.sink.SourceType, out pathSetToSourceDict))
														throw new Exception("Internal error: Set table not found for narrowed search type.");
													if(!pathSetToSourceDict.TryGetValue(reachableSet, out list))
														throw new Exception("Internal error: Set list not found for narrowed search type.");
													i = -1;
												}
												
												// Sources reached this way get infinite distance and
												// the latest time seen so far, so they rank behind
												// all closer finds.
												io.sink.Sources.Add((source, float.PositiveInfinity, maximumTime));
												int availableSourceAmount = source.Source.Resources
												                            - (source.AnticipatedPickUp?.GetCount(this.Ship, MPValueType.Confirmed) ?? 0);
												providedSoFar += availableSourceAmount;
												if(providedSoFar >= requestedAmount)
													return;
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}

	private static (IntVector2 cell, int dist)? GetNearestDoorAndDist(Part part, IntRect r)
	{
		// The breadth-first search spreads outward from the rect. The first cell not occupied by
		// the part, with its distance, is returned; null means none was found.
		foreach((IntVector2 cell, int dist) in part.Ship.Paths.BreadthFirstPassabilitySearch(r, int.MaxValue))
			if(part.Ship.Parts[cell] != part)
				return (cell, dist);

		return null;
	}
	
	private void UpdateSinkJobs(Time dt)
	{
		// The per-sink work runs in parallel. It only collects changes, and those changes are
		// applied below on this thread.
		FastParallel.For(0, _sinks.Count, (start, end, data) => ((ResourceManager)data).UpdateSinkJobsAsync(
			start, end), this, dbg_name: nameof(UpdateSinkJobs));

		if(_jobUpdates.Count > 0)
		{
			// Sorting by sink index makes the order in which jobs are applied independent of when
			// each thread finished.
			_jobUpdates.Sort((a, b) => a.Item1.CompareTo(b.Item1));
			for(int i = 0; i < _jobUpdates.Count; i++)
			{
				(_, var changes) = _jobUpdates[i];
				for(int j = 0; j < changes.Count; j++)
				{
					var (job, mode, newInt, newFloat) = changes[j];
					switch(mode)
					{
						case JobUpdateMode.Add:
							this.Ship.Jobs.AddJob(job);
							break;
						case JobUpdateMode.Remove:
							this.Ship.Jobs.RemoveJob(job, true);
							break;
						case JobUpdateMode.Update:
							job.ResourcesRequested = new MPValue<int>(newInt);
							job.Distance = newFloat;
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}
				}
				// Each sink's temporary change list is disposed once it has been applied.
				changes.Dispose();
			}
			_jobUpdates.Clear();
		}
		
		if(_highPriorityFlags.Count > 0)
		{
			_highPriorityFlags.Sort();
			for(int i = 0; i < _highPriorityFlags.Count; i++)
			{
				SinkInfo sink = _sinks[_highPriorityFlags[i]];
				// The flag check keeps a sink from being queued more than once.
				if(!sink.HighPriority)
				{
					sink.HighPriority = true;
					_prioritySearchQueue.Add(sink);
				}
			}
			_highPriorityFlags.Clear();
		}
	}

	private void UpdateSinkJobsAsync(int fromInclusive, int toExclusive)
	{
		for(int i = fromInclusive; i < toExclusive; ++i)
			UpdateSinkJobs(i);
	}

	private void UpdateSinkJobs(int index)
	{
		SinkInfo sink = _sinks[index];
		TempList<(ResourceTransferJob job, JobUpdateMode mode, int newInt, float newFloat)>? jobUpdates = null;
		if(sink.Sources.Count > 0)
		{
			ID<ResourceRules> resType = sink.SourceType;
			ID<ResourceRules> sinkType = sink.Sink.ResourceType;
			// Need is the remaining capacity minus confirmed requests. It becomes -1 when the
			// found type does not match a typed sink, which fails the threshold check and marks
			// the sink unsatisfied.
			int additionalNeeded = resType == sinkType || sinkType == ResourceRules.Stackable
				? sink.Sink.GetRemainingCapacity(resType, false) - sink.RequestedDelivery.Confirmed
				: -1;
			int satisfactionAmount = sink.Sink.ResupplyThreshold;

			if(additionalNeeded >= satisfactionAmount)
			{
				float sofarAdditional = 0;
				float time = 0;
				float extraGen = 0;
				// The loop steps through sources by arrival time. Between arrivals, earlier
				// sources generate at their combined rate. Example: need 10; A arrives at t=2 with
				// 4 and rate 1; B arrives at t=6 with 1 and rate 0. After B the total is 9, so the
				// final pass gives a target of 6 + 1/1 = 7. A is asked for 4 + 5 = 9 and B for 1.
				for(int i = 0; i <= sink.Sources.Count; i++)
				{
					if(i == sink.Sources.Count)
					{
						float targetTime = time + (additionalNeeded - sofarAdditional) / extraGen;
						DoRequestsForSource(targetTime);
						break;
					}
					SourceInfo info = sink.Sources[i].Item1;
					float sinkTime = sink.Sources[i].Item3;
					
					if(!info.Source.IsValidResourceSource ||
					   !sink.Sink.CheckPriority(info.Source, false, MPValueType.Confirmed) ||
					   info.Source.ResourceType != resType ||
					   !info.Source.IsSinkReachable(sink.Sink, false, true))
					{
						// Invalid, lower-priority, mistyped or unreachable sources are dropped
						// from the list for good, and i-- keeps the index on the next entry.
						sink.Sources.RemoveAt(i);
						i--;
						continue;
					}

					float timeDiff = sinkTime - time;
					float potentialGeneration = timeDiff * extraGen;
					if(sofarAdditional + potentialGeneration >= additionalNeeded)
					{
						float targetTime = time + (additionalNeeded - sofarAdditional) / extraGen;
						DoRequestsForSource(targetTime);
						break;
					}
					sofarAdditional += potentialGeneration;

					int actualAmount = info.Source.Resources - (info.AnticipatedPickUp?.GetCount(this.Ship, MPValueType.Confirmed) ?? 0);
					if(sofarAdditional + actualAmount >= additionalNeeded)
					{
						DoRequestsForSource(sinkTime);
						break;
					}
					sofarAdditional += actualAmount;

					time = sinkTime;
					extraGen += info.Source.ExpectedResourceGenerationRate;

					// Goes through sources in list order and asks each for its stock plus its
					// generation up to targetTime, rounded up and capped by the remaining need.
					void DoRequestsForSource(float targetTime)
					{
						for(int j = 0; j < sink.Sources.Count; j++)
						{
							SourceInfo source = sink.Sources[j].Item1;
							float sourceDistance = sink.Sources[j].Item2;
							float sourceTime = sink.Sources[j].Item3;
							
							int availableNow = source.Source.Resources - (source.AnticipatedPickUp?.GetCount(this.Ship, MPValueType.Confirmed) ?? 0);
							float sourcePartialGenerationTime = targetTime - sourceTime;
							float sourceExpectedGenerationRate = source.Source.ExpectedResourceGenerationRate;
							if(sourceExpectedGenerationRate > 0)
							{
								float futureGeneration = sourcePartialGenerationTime * sourceExpectedGenerationRate;
                        
								availableNow += (int)Halfling.Mathx.Ceiling(futureGeneration);
							}

							if(availableNow > 0)
							{
								int amount = Halfling.Mathx.Min(additionalNeeded, availableNow);
								// Changes are collected into jobUpdates instead of being made to
								// the ship's job list from this worker thread.
								sink.CreateOrIncreaseAutoJob(source.Source, amount, sourceDistance, ref jobUpdates);
								additionalNeeded -= amount;
								if(additionalNeeded <= 0)
									break;
							}
						}
					}
				}
			}

			// The sink counts as satisfied when the need left after these requests is between 0
			// and the threshold.
			bool satisfied = additionalNeeded >= 0 && additionalNeeded <= satisfactionAmount;
			if(sink.WasSatisfied && !satisfied)
			{
				// The lock is needed because worker threads add to this shared list at the same
				// time.
				lock(_highPriorityFlags)
					_highPriorityFlags.Add(index);
			}
			sink.WasSatisfied = satisfied;
		}
		
		// Removing finished auto jobs also goes through jobUpdates, so it is applied later with
		// the other changes.
		sink.RemoveFinishedAutoJobs(ref jobUpdates);

		if(jobUpdates != null)
		{
			lock(_jobUpdates) _jobUpdates.Add((index, jobUpdates));
		}
	}
}
