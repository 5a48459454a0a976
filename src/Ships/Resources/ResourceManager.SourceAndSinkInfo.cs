/*
 * Keeps the per-sink and per-source bookkeeping that the resource manager uses to plan transfers.
 * Each sink holds automatic transfer jobs keyed by source, and manual jobs keyed by source, trade
 * type and price. Sinks put these jobs on ships through ship.Jobs. Automatic-job changes are not
 * applied here; they are queued in a lazily allocated TempList of (job, mode, amount, dist)
 * entries for the caller to apply. Source records hold pickup counts per ship. PerShipCount adds
 * these counts up across ships held by weak reference, skipping ships that are enemies of the
 * asking ship.
 */
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Microsoft.Scripting.Utils;
using Garvetix.Data;
using Garvetix.Ships.Crew.Pathing;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Resources
{
	internal partial class ResourceManager : PermanentShipComponent, ResourceTransferJob.IResourceManagerMembers
	{
		private void RefreshFixedUpdatingEnabled()
		{
			// Fixed updating stays on while crew is assigned or any salvage or manual transfer job
			// exists, and clearing the flag stops the recompute until something sets it again.
			FixedUpdatingEnabled = Ship.Crew.Assigned.Count > 0 || _salvageJobs.Count > 0 || _manualTransferJobs.Count > 0;
			_needsRefreshFixedUpdatingEnabled = false;
		}
		private class SourceInfo
		{
			public readonly IResourceSource Source;
			public ResourceManager Owner;

			public PerShipCount AnticipatedPickUp;
			public PerShipCount RequestedPickUp;
			public Dictionary<CrewSoul,int> WaitingCrewPriorities;

			public Action<ContiguousPathSet, IntRect> OnAddedToSet;
			public Action<ContiguousPathSet, IntRect> OnRemovedFromSet;

			/// <summary>
			/// Null until assigned elsewhere; when set it pairs a door position with a distance.
			/// </summary>
			public (IntVector2 doorPos,int dist)? NearestDoorAndDist;

			public SourceInfo(IResourceSource source)
			{
				Source = source;
			}
		}

		private class SinkInfo
		{
			public readonly IResourceSink Sink;
			public ResourceManager Owner;
			public ID<ResourceRules> SourceType;
			private readonly List<ResourceTransferJob> _autoJobs = new List<ResourceTransferJob>();
			private readonly Dictionary<IResourceSource,ResourceTransferJob> _autoJobsBySource = new Dictionary<IResourceSource,ResourceTransferJob>();
			/// <summary>
			/// Because the key includes trade type and price, one source can have several manual
			/// jobs at once if they differ in either.
			/// </summary>
			private readonly Dictionary<(IResourceSource,TradeType,int),ResourceTransferJob> _manualJobsBySource = new Dictionary<(IResourceSource,TradeType, int), ResourceTransferJob>();

			public readonly List<(SourceInfo,float,float)> Sources = new List<(SourceInfo, float, float)>();
			public MPValue<int> AnticipatedDelivery;
			public MPValue<int> RequestedDelivery;
			public bool HighPriority;
			public bool WasSatisfied;
			public SinkInfo(IResourceSink sink)
			{
				Sink = sink;
			}

			public IEnumerable<ResourceTransferJob> AutoJobs => _autoJobs;

			/// <summary>
			/// Re-adds every automatic job this sink owns, so the jobs survive the sink leaving a
			/// ship and coming back.
			/// </summary>
			public void OnAdded(Ship ship)
			{
				for (int i = 0; i < _autoJobs.Count; i++)
				{
					ResourceTransferJob job = _autoJobs[i];
					ship.Jobs.AddJob(job);
				}
			}

			public void OnRemoved(Ship ship)
			{
				for (int i = 0; i < _autoJobs.Count; i++)
				{
					ResourceTransferJob job = _autoJobs[i];
					ship.Jobs.RemoveJob(job, false);
				}
			}

			/// <summary>
			/// For an existing job the new request is min(confirmed request, anticipated delivery)
			/// + amount. For example, confirmed 10, anticipated 6 and amount 3 give 9, and an
			/// Update is queued because 9 differs from 10. If the result equals the confirmed
			/// value, nothing is queued. A new job is indexed right away but only queued as Add,
			/// not put on the ship.
			/// </summary>
			public void CreateOrIncreaseAutoJob(IResourceSource source, int amount, float dist, ref TempList<(ResourceTransferJob job, JobUpdateMode mode, int amount, float dist)> jobUpdates)
			{
				jobUpdates ??= TempList<(ResourceTransferJob job, JobUpdateMode mode, int amount, float dist)>.Alloc();
				if (_autoJobsBySource.TryGetValue(source, out ResourceTransferJob? job))
				{
					int display = Mathx.Min(job.ResourcesRequested.Confirmed, job.AnticipatedDelivery) + amount;
					if (display != job.ResourcesRequested.Confirmed)
					{
						jobUpdates.Add((job, JobUpdateMode.Update, display,dist));
					}
				}
				else
				{
					job = Sink.CreateJob(source, new MPValue<int>(amount), dist);
					_autoJobs.Add(job);
					_autoJobsBySource.Add(source, job);
					jobUpdates.Add((job, JobUpdateMode.Add, 0,0f));
				}
			}

			/// <summary>
			/// A confirmed request moves the job to the given ship and caps the amount at
			/// source.Resources - confirmed request + in hand. For example, 20, 15 and 5 allow at
			/// most 10 more. The job is moved between the ships' manual lists, and the ID map is
			/// re-keyed when the ID or the ship changed. An unconfirmed request changes only the
			/// displayed values and keeps the confirmed ones.
			/// </summary>
			public ResourceTransferJob CreateOrIncreaseManualJob(Ship ship, IResourceSource source, int amount, bool sticky, TradeType tradeType, int pricePerResource, bool autoCancel, bool confirmed, CommandID manualID)
			{
				(IResourceSource, TradeType, int) key = (source, tradeType, pricePerResource);
				if (_manualJobsBySource.TryGetValue(key, out ResourceTransferJob? job))
				{
					if (confirmed)
					{
						Ship? oldShip = job.Ship;
						oldShip?.Jobs.RemoveJob(job, false);
						amount = Mathx.Min(amount, source.Resources - job.ResourcesRequested.Confirmed + job.ResourcesInHand);
						job.ResourcesRequested = new MPValue<int>(job.ResourcesRequested.Confirmed + amount);
						job.IsSticky |= sticky;
						job.AutoCancel = new MPValue<bool>(autoCancel);
						ship.Jobs.AddJob(job);
						oldShip?.Resources._manualTransferJobs.Remove(job);
						ship.Resources._manualTransferJobs.Add(job);
						if (manualID != job.ManualID!.Value || oldShip != ship)
						{
							oldShip?.Resources._manualTransferJobsByID.Remove(job.ManualID!.Value);
							((IResourceTransferJobMembers)job).ManualID = manualID;
							ship.Resources._manualTransferJobsByID.Add(manualID, job);
						}
						ship.Resources.ManualJobAdded?.Invoke(job);
					}
					else
					{
						amount = Mathx.Min(amount, source.Resources - job.ResourcesRequested.Displayed + job.ResourcesInHand);
						job.ResourcesRequested = new MPValue<int>(job.ResourcesRequested.Displayed + amount,job.ResourcesRequested.Confirmed);
						job.AutoCancel=new MPValue<bool>(autoCancel,job.AutoCancel.Confirmed);
					}
				}
				else
				{
					amount = Mathx.Min(amount, source.Resources);
					// An unconfirmed new job starts with a confirmed request of 0, so only its
					// displayed value carries the amount.
					var resourcesRequested = new MPValue<int>(amount, confirmed ? amount : 0);
					job = new ResourceTransferJob(source, Sink, source.ResourceType, resourcesRequested, 0f, manualID, sticky, tradeType, pricePerResource, autoCancel);
					_manualJobsBySource.Add(key, job);
					ship.Resources._manualTransferJobs.Add(job);
					ship.Resources._manualTransferJobsByID.Add(manualID, job);
					ship.Jobs.AddJob(job);
					ship.Resources.ManualJobAdded?.Invoke(job);
				}
				return job;
			}

			/// <summary>
			/// Rebuilds the lookup entries for a job that already exists. Dictionary.Add throws if
			/// the key is already present. An automatic job with no source is listed but not keyed,
			/// and a manual job with no source is not indexed at all.
			/// </summary>
			public void RegisterJob(ResourceTransferJob job)
			{
				if (job.IsManual)
				{
					if (job.Source != null)
					{
						(IResourceSource, TradeType, int) key = (job.Source, job.TradeType, job.PricePerResource);
						_manualJobsBySource.Add(key, job);
					}
				}
				else
				{
					_autoJobs.Add(job);
					if (job.Source != null)
					{
						_autoJobsBySource.Add(job.Source, job);
					}
				}
			}

			public void UnregisterJob(ResourceTransferJob job)
			{
				if (job.IsManual)
				{
					if (job.Source != null)
					{
						(IResourceSource, TradeType, int) key = (job.Source, job.TradeType, job.PricePerResource);
						_manualJobsBySource.Remove(key);
					}
				}
				else
				{
					_autoJobs.Remove(job);
					if (job.Source != null)
					{
						_autoJobsBySource.Remove(job.Source);
					}
				}
			}

			/// <summary>Removes resources from the requested amounts that are in excess of the anticipated delivered amount.</summary>
			public void ExpireRequestedResources()
			{
				for (int i = 0; i < _autoJobs.Count; i++)
				{
					ResourceTransferJob job = _autoJobs[i];
					if (!job.IsManual)
					{
						// Lowers the displayed and confirmed requests separately to the
						// anticipated delivery. For example, a request of 8/8 with 5 anticipated
						// becomes 5/5, and values already below 5 are unchanged.
						job.ResourcesRequested = new MPValue<int>(
							Mathx.Min(job.AnticipatedDelivery, job.ResourcesRequested.Displayed),
							Mathx.Min(job.AnticipatedDelivery, job.ResourcesRequested.Confirmed)
						);
					}
				}
			}

			public void CancelAutoJobsOtherThan(ID<ResourceRules> resourceType)
			{
				// Walks backwards so RemoveAt does not shift jobs that have not been visited yet.
				// The job is cancelled and removed from the ship directly, not queued as an
				// update.
				for (int i = _autoJobs.Count - 1; i >= 0; i--)
				{
					ResourceTransferJob job = _autoJobs[i];
					if (!job.IsManual && job.ResourceType != resourceType)
					{
						job.Cancel(int.MaxValue);
						Owner.Ship.Jobs.RemoveJob(job, true);
						_autoJobs.RemoveAt(i);
						if (job.Source != null)
						{
							_autoJobsBySource.Remove(job.Source);
						}
					}
				}
			}

			public void RemoveFinishedAutoJobs(ref TempList<(ResourceTransferJob job, JobUpdateMode mode, int amount, float dist)> jobUpdates)
			{
				for (int i = _autoJobs.Count - 1; i >= 0; i--)
				{
					ResourceTransferJob job = _autoJobs[i];
					// A job that already has a pending update in this batch is skipped, so one
					// pass never both adds or updates a job and queues its removal.
					if (job.GetFinished(MPValueType.Confirmed, true) && !ContainsJob(jobUpdates, job))
					{
						_autoJobs.RemoveAt(i);
						if (job.Source != null)
						{
							_autoJobsBySource.Remove(job.Source);
						}
						// The list is allocated only when the first removal is found, so a pass
						// with nothing finished may leave jobUpdates null.
						jobUpdates ??= TempList<(ResourceTransferJob job, JobUpdateMode mode, int amount, float dist)>.Alloc();
						jobUpdates.Add((job, JobUpdateMode.Remove, 0,0f));
					}
				}
			}

			public ID<ResourceRules> GetDesiredResourceType()
			{
				ID<ResourceRules> desiredResourceType = Sink.ResourceType;
				// A Stackable sink takes the type of its first automatic job; with no jobs it
				// stays Stackable.
				if (desiredResourceType == ResourceRules.Stackable && _autoJobs.Count > 0)
				{
					desiredResourceType = _autoJobs[0].ResourceType;
				}
				return desiredResourceType;
			}

			internal static bool ContainsJob(TempList<(ResourceTransferJob job, JobUpdateMode mode, int amount, float dist)>? jobUpdates, ResourceTransferJob job)
			{
				if (jobUpdates == null)
				{
					return false;
				}
				for (int i = 0; i < jobUpdates.Count; i++)
				{
					// Compares by reference, so only the same job instance counts as a match.
					if ((object)jobUpdates[i].job == job)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Counts are stored per ship so that GetCount can leave out ships hostile to the asking
		/// ship.
		/// </summary>
		private class PerShipCount
		{
			public int GetCount(Ship perspectiveShip, MPValueType valueType)
			{
				// Entries are pruned during the count, so reads change the list and take the same
				// lock as AddCount.
				lock (_countsForShips)
				{
					bool hasDeadRefs = false;
					int count = 0;
					for (int i = 0; i < _countsForShips.Count; i++)
					{
						(WeakReference<Ship> shipRef, MPValue<int> currentCount) = _countsForShips[i];
						if (shipRef.TryGetTarget(out Ship? s))
						{
							if (!s.IsEnemiesWith(perspectiveShip))
							{
								count += currentCount.GetValue(valueType);
							}
						}
						else
						{
							hasDeadRefs = true;
						}
					}
					if (hasDeadRefs)
					{
						// Dead entries are removed only after the loop, so the indices used while
						// counting stay valid.
						_countsForShips.RemoveAll(entry => !entry.shipRef.TryGetTarget(out _));
					}
					return count;
				}
			}

			public MPValue<int> AddCount(Ship perspectiveShip, MPValue<int> amount)
			{
				lock (_countsForShips)
				{
					for (int i = 0; i < _countsForShips.Count; i++)
					{
						(WeakReference<Ship> shipRef, MPValue<int> currentCount) = _countsForShips[i];
						if (shipRef.TryGetTarget(out Ship? s))
						{
							if (s != perspectiveShip)
							{
								continue;
							}
							// Displayed and confirmed parts are added separately. The tuple is
							// written back because reading a list element gives a copy of the
							// value tuple.
							currentCount.Displayed += amount.Displayed;
							currentCount.Confirmed += amount.Confirmed;
							_countsForShips[i] = (shipRef, currentCount);
							return currentCount;
						}
						// The first dead reference reached is retargeted to this ship, and the
						// passed amount becomes that entry's whole count.
						shipRef.SetTarget(perspectiveShip);
						_countsForShips[i] = (shipRef, amount);
						return amount;
					}
					// With no matching or reusable entry, a new one is appended, and the returned
					// value is the ship's new total.
					_countsForShips.Add((new WeakReference<Ship>(perspectiveShip), amount));
					return amount;
				}
			}

			/// <summary>
			/// Weak references mean a stored count does not keep its ship alive.
			/// </summary>
			private readonly List<(WeakReference<Ship> shipRef, MPValue<int> count)> _countsForShips = new List<(WeakReference<Ship>, MPValue<int>)>();
		}
	}
}
