/*
 * Schedules crew onto a ship's jobs a few at a time. Jobs wait in a high-priority and a
 * low-priority circular queue. Each fixed update turns two per-second rates into a whole number of
 * jobs to dequeue and runs the crew search for those jobs in parallel. It then queues a
 * deterministic callback on the simulation that commits the found crew and puts each job back at
 * the end of its queue. The search keeps the best candidates in a list sorted by descending
 * priority, capped at the job's desired count, and widens outward from the job's origin until that
 * list can no longer improve. Added jobs and crew, construction and manual-transfer events all
 * lead to one deferred refresh, which enables fixed updating only while active jobs exist and
 * there is crew or queued work.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;

namespace Garvetix.Ships.Crew.Jobs
{
	[ReflectiveSerialization(Explicit = true)]
	class JobManager : PermanentShipComponent
	{
		public CrewRules Rules => GameApp.Rules.Crew;

		/// <summary>
		/// Circular buffer of jobs, where a removed job leaves a null slot that still counts toward
		/// Count until it is dequeued. Callers must therefore treat a null from Dequeue as an empty
		/// turn, not as the end of the queue.
		/// </summary>
		private class JobQueue
		{
			//Implementation extracted from .net Queue<T>

			public int Count => _size;
			private Job[] _array = Array.Empty<Job>();
			private int _head;
			private int _tail;
			private int _size;

			/// <summary>
			/// Scans only the live range from _head, wrapping past the array end, and skips null
			/// slots left by SetNull.
			/// </summary>
			public bool HasActiveJobs
			{
				get
				{
					int arrayCount = _array.Length;
					for (int i = 0; i < _size; i++)
					{
						// Maps logical position i to a physical slot. For example, with length 8,
						// head 6 and i 3, index 9 wraps to slot 1.
						int index = i + _head;
						if (index >= arrayCount) index -= arrayCount;
						Job item = _array[index];
						if (item != null && !item.IsNonActive)
							return true;
					}
					return false;
				}
			}

			/// <summary>
			/// A full buffer grows before the write. Otherwise _tail would equal _head and
			/// overwrite the oldest job.
			/// </summary>
			public void Enqueue(Job item)
			{
				if (_size == _array.Length)
				{
					Grow(_size + 1);
				}

				_array[_tail] = item;
				IJobMembers itemMembers = item;
				// Records the slot so SetNull can usually find the job without a scan. The slot
				// goes stale when SetCapacity moves entries to start at 0.
				itemMembers.LikelyQueueIndex = _tail;
				MoveNext(ref _tail);
				_size++;
			}

			public Job Dequeue()
			{
				int head = _head;
				Job[] array = _array;
				// The read happens after the check, so an empty queue throws instead of returning
				// a stale slot.
				if (_size == 0) throw new InvalidOperationException("Job queue is empty.");

				Job item = array[head];
				// Clearing the slot keeps the array from holding a reference to a job that has
				// left the queue.
				array[head] = null;
				MoveNext(ref _head);
				_size--;
				return item;
			}

			/// <summary>
			/// Notifies every queued job, with nulls skipped by the null-conditional call. Jobs
			/// currently dequeued for a crew search are not in either queue and are not reached
			/// here.
			/// </summary>
			public void OnAddedToSim(SimRoot sim)
			{
				int arrayCount = _array.Length;
				for (int i = 0; i < _size; i++)
				{
					int index = i + _head;
					if (index >= arrayCount) index -= arrayCount;
					((IJobMembers)_array[index])?.OnAddedToSim(sim);
				}
			}

			public void OnRemovingFromSim()
			{
				int arrayCount = _array.Length;
				for (int i = 0; i < _size; i++)
				{
					int index = i + _head;
					if (index >= arrayCount) index -= arrayCount;
					((IJobMembers)_array[index])?.OnRemovingFromSim();
				}
			}

			/// <summary>
			/// Removes a job by blanking its slot rather than compacting the buffer, so other jobs
			/// keep their slots and their recorded indices stay valid.
			/// </summary>
			public void SetNull(Job job)
			{
				int likelyIndex = ((IJobMembers)job).LikelyQueueIndex;
				// Fast path: the recorded index still holds this exact job. A stale index holding
				// another job, or a null, falls through to the linear scan.
				if (ReferenceEquals(_array[likelyIndex], job))
				{
					_array[likelyIndex] = null;
					return;
				}

				// If the job is in neither place, for example because it is dequeued and awaiting
				// its crew commit, nothing changes.
				int arrayCount = _array.Length;
				for (int i = 0; i < _size; i++)
				{
					int index = i + _head;
					if (index >= arrayCount) index -= arrayCount;
					if (ReferenceEquals(_array[index], job))
					{
						_array[index] = null;
						return;
					}
				}
			}

			//Implementation from .net List<T>/Queue<T>
			private const int _defaultCapacity = 4;

			private void MoveNext(ref int index)
			{
				int tmp = index + 1;
				if (tmp == _array.Length)
				{
					tmp = 0;
				}
				index = tmp;
			}

			/// <summary>
			/// Doubles the length, capped at Array.MaxLength, adds at least _defaultCapacity, and
			/// never goes below the requested capacity. For example, an empty buffer gets max(0, 0
			/// + 4) = 4 slots, and a full 4-slot buffer gets 8.
			/// </summary>
			private void Grow(int capacity)
			{
				int newCapacity = 2 * _array.Length;
				if ((uint)newCapacity > Array.MaxLength) newCapacity = Array.MaxLength;
				newCapacity = Math.Max(newCapacity, _array.Length + _defaultCapacity);
				if (newCapacity < capacity) newCapacity = capacity;
				SetCapacity(newCapacity);
			}

			/// <summary>
			/// Unrolls the ring so the oldest job lands at slot 0.
			/// </summary>
			private void SetCapacity(int capacity)
			{
				Job[] newArray = new Job[capacity];
				if (_size > 0)
				{
					// When the live range doesn't wrap, one copy is enough. A full buffer has
					// _head == _tail, so it takes the two-copy branch below.
					if (_head < _tail)
					{
						Array.Copy(_array, _head, newArray, 0, _size);
					}
					else
					{
						// The first copy takes the part from _head to the array end, and the
						// second takes the wrapped part from 0 up to _tail.
						Array.Copy(_array, _head, newArray, 0, _array.Length - _head);
						Array.Copy(_array, 0, newArray, _array.Length - _head, _tail);
					}
				}

				_array = newArray;
				_head = 0;
				// A buffer filled exactly to the new capacity wraps its tail to 0, which matches
				// what MoveNext would produce.
				_tail = (_size == capacity) ? 0 : _size;
			}
		}

		/// <summary>
		/// A fresh manager's counters start at int.MinValue and count upward with each allocated
		/// ID.
		/// </summary>
		[Serialize(Alias = "NextGlobalJobID", Optional = true, DefaultValue = 0)]
		private int _nextGlobalJobID = int.MinValue;
		[Serialize(Alias = "NextLocalJobID", Optional = true, DefaultValue = 0)]
		private int _nextLocalJobID = int.MinValue;

		public IdleJob IdleJob { get; } = new IdleJob();

		/// <summary>
		/// Each job sits in exactly one queue, chosen by IsLowPriority every time it is enqueued,
		/// removed or re-queued.
		/// </summary>
		private readonly JobQueue _highQueue = new JobQueue();
		private readonly JobQueue _lowQueue = new JobQueue();

		//Temporary working variables
		private (Job Job, int RandCrewOffset)[] _jobsToProcess;
		private readonly Queue<Job> _tempInactiveJobs = new();
		/// <summary>
		/// Filled by AsyncGetCrewForNextJob, one slot per entry of _jobsToProcess at the same
		/// index, and consumed by AssignFoundCrewToJobs. _foundCrewCount holds how many slots are
		/// valid.
		/// </summary>
		private (Job Job, TempList<CrewSoul> FoundCrew, TempHashSet<CrewSoul> FoundCrewHash)[] _foundCrews;
		private int _foundCrewCount;
		/// <summary>
		/// Caches the delegate so each tick's EnqueueDeterministic call reuses one instance.
		/// </summary>
		private readonly Action _assignFoundCrewToJobs;

		public JobManager(Ship ship) : base(ship)
		{
			FixedUpdateBucket = FastParallelFixedUpdateBuckets.JobManager;

			SetNeedsRefreshFixedUpdatingEnabled();

			// The initial buffer size is the number of high-priority jobs per physics update,
			// truncated toward zero. FixedUpdate enlarges both buffers when a tick needs more.
			_jobsToProcess = new (Job, int)[(int)(Rules.JobAssignmentsPerSecond / GameApp.Rules.Simulation.PhysicsUpdatesPerSecond)];
			_foundCrews = new (Job, TempList<CrewSoul>, TempHashSet<CrewSoul>)[_jobsToProcess.Length];
			_assignFoundCrewToJobs = AssignFoundCrewToJobs;
			((IJobMembers)this.IdleJob).OnAddedToShip(Ship);
			// Handles a ship that already belongs to a simulation when the manager is built.
			if (Sim != null) ((IJobMembers)this.IdleJob).OnAddedToSim(Sim);

			ship.Rooted += OnShipRooted;
			ship.Unrooting += OnShipUnrooting;
			ship.StructureContiguity.ShipSplit += OnShipSplit;

			// Crew arriving or leaving can change whether the refresh condition holds, so both
			// events request a refresh.
			ship.Crew.CrewAssigned += (_, _) => SetNeedsRefreshFixedUpdatingEnabled();
			ship.Crew.CrewUnassigned += (_, _) => SetNeedsRefreshFixedUpdatingEnabled();
			ship.Resources.ManualJobAdded += _ => SetNeedsRefreshFixedUpdatingEnabled();

			ship.Components.Add(this);
		}

		/// <summary>
		/// Folds in the state that drives scheduling: whether updating is on, both fractional
		/// budgets and the global ID counter.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			FixedUpdatingEnabled.GetIntegrityHash(iHash);
			_highAccumulatedAssignments.GetIntegrityHash(iHash);
			_lowAccumulatedAssignments.GetIntegrityHash(iHash);
			_nextGlobalJobID.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Only accepts a job that belongs to no ship. The job is queued first and then told its
		/// ship and simulation.
		/// </summary>
		public void AddJob(Job job)
		{
			if (job is null) throw new ArgumentNullException(nameof(job));
			if (job.Ship != null) throw new InvalidOperationException("The specified job already belongs to a ship.");

			(job.IsLowPriority ? _lowQueue : _highQueue).Enqueue(job);
			((IJobMembers)job).OnAddedToShip(Ship);
			if (Sim != null) ((IJobMembers)job).OnAddedToSim(Sim);

			SetNeedsRefreshFixedUpdatingEnabled();
		}

		/// <summary>
		/// The job leaves its queue by SetNull. A job already dequeued for a crew search isn't
		/// found there, and AssignFoundCrewToJobs drops it instead when it sees the job no longer
		/// belongs to this ship.
		/// </summary>
		public void RemoveJob(Job job, bool unassignCrew)
		{
			if (job is null) throw new ArgumentNullException(nameof(job));
			if (job.Ship != Ship) throw new InvalidOperationException("The specified job does not belong to the ship.");

			if (unassignCrew)
			{
				// Always takes the last entry, so the loop keeps going until AssignedCrew is
				// empty.
				while (job.AssignedCrew.Count > 0)
				{
					job.UnassignCrew(job.AssignedCrew[^1]);
				}
			}

			if (Sim != null) ((IJobMembers)job).OnRemovingFromSim();
			((IJobMembers)job).OnRemovingFromShip();
			(job.IsLowPriority ? _lowQueue : _highQueue).SetNull(job);
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer is null) throw new ArgumentNullException(nameof(writer));
			writer.ReflectiveWrite(this);
			IdleJob.WriteTo(writer.GetWriterAtPath("IdleJob"));
		}
		/// <summary>
		/// When the data has no IdleJob entry, IdleJob keeps its constructed state.
		/// </summary>
		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader is null) throw new ArgumentNullException(nameof(reader));
			reader.ReflectiveRead(this);
			if (reader.HasValueAt("IdleJob"))
			{
				IdleJob.ReadFrom(reader.GetReaderAtPath("IdleJob"));
			}
		}

		/// <summary>Performs crew reassignment to jobs.</summary>
		/// <param name="job">The job to check for crew assignment.</param>
		/// <returns><see langword="true"/> if the job's crew has changed; <see langword="false"/> if there was no change.</returns>
		/// <exception cref="ArgumentNullException"/>
		public bool AssignCrewToJob(Job job)
		{
			// Synchronous counterpart of the queued path. It runs the same search and commits the
			// result immediately, on the calling thread.
			if (job is null) throw new ArgumentNullException(nameof(job));

			int desiredCrew = job.DesiredCrew;
			bool hasChanges = false;
			if (desiredCrew > 0)
			{
				using var crew = TempList<CrewSoul>.Alloc();
				using var crewSet = TempHashSet<CrewSoul>.Alloc();
				// The random offset only affects the fallback search that walks the ship's crew
				// list when the job gives no origin. If the search reports no changes, the current
				// crew is left as it is.
				if (GetCrewForJob(job, crew, crewSet, desiredCrew, Rand.Int32(0, Mathx.Max(Ship.Crew.Assigned.Count - 1, 0))))
				{
					for (int i = job.AssignedCrew.Count - 1; i >= 0; i--)
					{
						CrewSoul assignedCrew = job.AssignedCrew[i];
						// Drops crew that can't do the job, and crew the search didn't pick unless
						// the job keeps them as sticky.
						if (!job.IsValidFor(assignedCrew) || (!crewSet.Contains(assignedCrew) && !job.IsCrewSticky(assignedCrew)))
						{
							job.UnassignCrew(assignedCrew);
							hasChanges = true;
						}
					}

					for (int i = 0; i < crew.Count; i++)
					{
						CrewSoul soul = crew[i];
						Job currentJob = soul.Job;
						if (currentJob != job)
						{
							// Moving a soul from another job unassigns it there first, so each
							// soul holds at most one job.
							if (currentJob != null) currentJob.UnassignCrew(soul);
							job.AssignCrew(soul);
							hasChanges = true;
						}
					}
				}
				crew.Clear();
				crewSet.Clear();
			}
			else
			{
				// With no crew wanted, only sticky crew that are still valid stay on the job.
				for (int i = job.AssignedCrew.Count - 1; i >= 0; i--)
				{
					CrewSoul soul = job.AssignedCrew[i];
					if (!job.IsValidFor(soul) || !job.IsCrewSticky(soul))
					{
						job.UnassignCrew(soul);
						hasChanges = true;
					}
				}
			}
			return hasChanges;
		}

		private class CrewPriorityComparer : IComparer<int>
		{
			private CrewPriorityComparer() { }

			/// <summary>
			/// Reverses the order so that BinarySearch works on the priorities list, which is
			/// sorted from highest to lowest.
			/// </summary>
			public int Compare(int x, int y) => y - x;

			public static readonly CrewPriorityComparer Instance = new();
		}

		public void OnConstructionManagerCreated(ConstructionManager cm)
		{
			cm.AnyConstructionChanged += (_, _) => SetNeedsRefreshFixedUpdatingEnabled();
			SetNeedsRefreshFixedUpdatingEnabled();
		}

		/// <summary>
		/// Only the local counter is copied from the resync source. The global counter keeps its
		/// own value.
		/// </summary>
		public void OnResyncedFrom(JobManager from)
		{
			_nextLocalJobID = from._nextLocalJobID;
		}

		public CommandID AllocGlobalJobID() => new CommandID(null, _nextGlobalJobID++);
		/// <summary>
		/// Without a game, the local ID uses the default player ID.
		/// </summary>
		public CommandID AllocLocalJobID() => new CommandID(Game?.NetManager.LocalPlayerID ?? default, _nextLocalJobID++);

		//for "high priority" jobs...
		private float _highAccumulatedAssignments;
		//for "low priority" jobs...
		private float _lowAccumulatedAssignments;

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// The budgets keep fractions across ticks. For example, at 30 assignments per second
			// and a 1/60 s interval, each tick adds 0.5, so one job is processed every other tick.
			_highAccumulatedAssignments += Rules.JobAssignmentsPerSecond * (float)fixedUpdater.Interval;
			_lowAccumulatedAssignments += Rules.LowPriorityJobAssignmentsPerSecond * (float)fixedUpdater.Interval;
			int highJobsToUpdate = (int)Mathx.Floor(_highAccumulatedAssignments);
			int lowJobsToUpdate = (int)Mathx.Floor(_lowAccumulatedAssignments);
			int totalJobsToUpdate = highJobsToUpdate + lowJobsToUpdate;
			if (highJobsToUpdate + lowJobsToUpdate > 0)
			{
				Util.EnsureCapacity(ref _jobsToProcess, totalJobsToUpdate);
				Util.EnsureCapacity(ref _foundCrews, totalJobsToUpdate);
				int jobsToUpdateIndex = 0;

				int highPriorityJobsAdded = 0, lowPriorityJobsAdded = 0;
				// Null slots left by RemoveJob and inactive jobs don't count against the budget.
				// The loop stops when either the budget or the queue runs out.
				for (; highPriorityJobsAdded < highJobsToUpdate && _highQueue.Count > 0; )
				{
					Job job = _highQueue.Dequeue();
					if(job is null) {
						continue;
					}
					if (!job.IsNonActive)
					{
						// The random draw is made here, serially and in queue order, rather than
						// inside the parallel callback. Its sequence therefore doesn't depend on
						// how FastParallel splits the range.
						int randCrewOffset = Ship.Crew.Assigned.Count > 0 ? Rand.Int32(0, Ship.Crew.Assigned.Count - 1) : 0;
						_jobsToProcess[jobsToUpdateIndex] = (job, randCrewOffset);
						jobsToUpdateIndex++;
						highPriorityJobsAdded++;
					}
					else
					{
						//Temporarily move them to the back of the queue due to inactivity...
						_tempInactiveJobs.Enqueue(job);
					}
				}
				for (; lowPriorityJobsAdded < lowJobsToUpdate && _lowQueue.Count > 0; )
				{
					Job job = _lowQueue.Dequeue();
					if(job is null) {
						continue;
					}
					if (!job.IsNonActive)
					{
						int randCrewOffset = Ship.Crew.Assigned.Count > 0 ? Rand.Int32(0, Ship.Crew.Assigned.Count - 1) : 0;
						_jobsToProcess[jobsToUpdateIndex] = (job, randCrewOffset);
						jobsToUpdateIndex++;
						lowPriorityJobsAdded++;
					}
					else
					{
						//Temporarily move them to the back of the queue due to inactivity...
						_tempInactiveJobs.Enqueue(job);
					}
				}

				// Each worker writes only the _foundCrews slots in its own index range, so ranges
				// don't share writes. Jobs stay out of both queues until AssignFoundCrewToJobs
				// re-queues them.
				FastParallel.For(0, jobsToUpdateIndex, static (start, end, data) => ((JobManager)data).AsyncGetCrewForNextJob(start, end), this, false, "FixedUpdate");

				//Don't want to hang onto object references!
				Array.Clear(_jobsToProcess);

				//Restore inactive jobs to their respective queues...
				while (_tempInactiveJobs.TryDequeue(out Job tempJob))
				{
					(tempJob.IsLowPriority ? _lowQueue : _highQueue).Enqueue(tempJob);
				}

				// Only the whole part is spent, so a budget of 1.5 leaves 0.5 for the next tick
				// even when the queues ran dry first.
				_highAccumulatedAssignments -= highJobsToUpdate;
				_lowAccumulatedAssignments -= lowJobsToUpdate;

				_foundCrewCount = jobsToUpdateIndex;
				if (_foundCrewCount > 0)
				{
					// The commit is deferred to the simulation's deterministic queue instead of
					// being applied here after the parallel search.
					Sim!.EnqueueDeterministic(Ship.UniqueID, _assignFoundCrewToJobs);
				}

				SetNeedsRefreshFixedUpdatingEnabled();
			}
		}

		private void AssignFoundCrewToJobs()
		{
			// Tracks souls already given a job in this batch. Searches run in parallel and can
			// pick the same soul for several jobs, and the earliest job in _foundCrews order keeps
			// it.
			using var crewSet = TempHashSet<CrewSoul>.Alloc();
			for (int i = 0; i < _foundCrewCount; i++)
			{
				(Job thisJob, TempList<CrewSoul> thisCrew, TempHashSet<CrewSoul> thisCrewSet) = _foundCrews[i];
				// Jobs removed from the ship since the search ran are dropped without being re-queued.
				if (thisJob.Ship != Ship)
				{
					thisCrew?.Dispose();
					thisCrewSet?.Dispose();
					continue;
				}
				// A null list marks a job with StaticCrewAssignments. Its crew is left untouched
				// and the job is simply re-queued.
				if (thisCrew != null)
				{
					// A single null entry is the "no valid crew" marker from
					// AsyncGetCrewForNextJob. Current crew stay, but the lists are still disposed
					// and OnUpdatedCrew still runs.
					if (thisCrew.Count != 1 || thisCrew[0] != null)
					{
						for (int j = thisJob.AssignedCrew.Count - 1; j >= 0; j--)
						{
							CrewSoul assignedCrew = thisJob.AssignedCrew[j];
							if (!thisJob.IsValidFor(assignedCrew) || (!thisCrewSet.Contains(assignedCrew)) && !thisJob.IsCrewSticky(assignedCrew))
							{
								thisJob.UnassignCrew(assignedCrew);
							}
						}

						for (int j = 0; j < thisCrew.Count; j++)
						{
							CrewSoul soul = thisCrew[j];
							Job currentJob = soul.Job;
							// A soul that already holds this job isn't added to crewSet. Only
							// souls taken from other jobs, or unemployed souls, are claimed
							// against the batch.
							if (currentJob != thisJob && crewSet.Add(soul))
							{
								if (currentJob != null) currentJob.UnassignCrew(soul);
								thisJob.AssignCrew(soul);
							}
						}
					}

					thisCrew.Dispose();
					thisCrewSet.Dispose();
					thisJob.OnUpdatedCrew();
				}

				(thisJob.IsLowPriority ? _lowQueue : _highQueue).Enqueue(thisJob);
			}

			//Don't want to hang onto object references!
			Array.Clear(_foundCrews);
		}

		/// <summary>
		/// Works on the half-open range [startIndex, endIndex) of _jobsToProcess. The pooled lists
		/// it allocates are disposed later, in AssignFoundCrewToJobs.
		/// </summary>
		private void AsyncGetCrewForNextJob(int startIndex, int endIndex)
		{
			for(int i = startIndex; i < endIndex; i++) {
				var (thisJob, thisSeed) = _jobsToProcess[i];

				if (thisJob.StaticCrewAssignments)
				{
					_foundCrews[i] = (thisJob, null, null);
				}
				else
				{
					var crew = TempList<CrewSoul>.Alloc();
					var crewHash = TempHashSet<CrewSoul>.Alloc();
					_foundCrews[i] = (thisJob, crew, crewHash);
					int desiredCrew = thisJob.DesiredCrew;
					// A failed search replaces any partial result with a single null, so the
					// commit step keeps the current crew unchanged.
					if (desiredCrew > 0 && !GetCrewForJob(thisJob, crew, crewHash, desiredCrew, thisSeed))
					{
						//Impossible to find desired crew...
						crew.Clear();
						crew.Add(null);
						crewHash.Clear();
					}
				}
			}
		}

		//Operates on the actual live list and HashSet directly, but doesn't commit the changes. Committing the changes
		//would just be unused work being done all the time for crew which don't actually receive new changes.
		private bool GetCrewForJob(Job job, List<CrewSoul> crew, HashSet<CrewSoul> crewHash, int desiredCrew, int randCrewOffset)
		{
			bool hasChanges = false;

			// Runs in step with crew, holding each candidate's priority at the same index, highest
			// first, with at most desiredCrew entries.
			using var priorities = TempList<int>.Alloc();

			//The highest priority any role of the ship can have for this job; once all found crew are at it,
			//no other crew can beat them and the search can stop early.
			int maxPriority = int.MinValue;
			int maxPriorityBonus = job.GetMaxPriorityBonus();
			for (int i = 0; i < Ship.Roles.Count; i++)
			{
				Role role = Ship.Roles[i];
				// A null role priority stays null after adding the bonus, fails the comparison and
				// is skipped.
				int? priority = job.GetPriority(role) + maxPriorityBonus;
				if (priority > maxPriority)
					maxPriority = priority.Value;
			}

			//Now we begin with the job's "current" crew, if any. If they're high enough in priority, we won't need to search
			//for other, better options.
			for (int i = 0; i < job.AssignedCrew.Count; i++)
			{
				CrewSoul soul = job.AssignedCrew[i];
				// Crew already on the job are seeded first, ranked with the flag set to true and
				// without TryInsertCrew's checks. Crew that no longer get a priority are left out
				// and mark the result as changed.
				if (job.GetPriority(soul, true) is int priority)
				{
					GetCrewForJob_InsertCrewAssumeHasCapacityAndIsBestNotConsideringDuplicates(soul, priority);
				}
				else
				{
					//Invalid... perform changes.
					hasChanges = true;
				}
			}

			//Early out if we've already found sufficient crew...
			if (GetCrewForJob_HasNAndIsAtWarmedMax())
				return hasChanges;

			using var additionalSearchShips = TempList<Ship>.Alloc();

			// Find the "origin" of our job with respect to distances...
			if (job.GetSearchOrigin(out Destination? origin, out float distanceToOrigin, additionalSearchShips))
			{
				if (origin != null)
				{
					Ship originShip = origin.Value.Ship;
					if (originShip != null)
					{
						// Definite ship origin.
						IntVector2? originShipCell = origin.Value.ShipCell;

						//Use the cell if provided; otherwise, the part's rect.
						IntRect originRect = originShipCell == null ? origin.Value.Part.PhysicalRect : new IntRect(originShipCell.Value, IntVector2.One);
						NonContiguousCrewSearchMode nonContiguousCrewMode = job.AllowNonContiguousCrewSearch;

						if (GetCrewForJob_SearchOnShip(
							originShip,
							originRect,
							nonContiguousCrewMode,
							null))
							return hasChanges;

						// Off-ship crew are searched when non-contiguous search is allowed without
						// an airlock, or when the origin cell or part connects to an airlock.
						if (nonContiguousCrewMode != NonContiguousCrewSearchMode.Disabled && (nonContiguousCrewMode == NonContiguousCrewSearchMode.EnabledWithoutAirlock || (originShipCell != null ? Airlock.HasContiguousWith(origin.Value.Part, originShipCell.Value) : Airlock.HasContiguousWith(origin.Value.Part))))
						{
							// With float.MaxValue, every off-ship candidate gets the same
							// distance, so they compete by priority and are tried in distance
							// order.
							if (GetCrewForJob_SearchOnShipOffSpacePoint(
								originShip,
								originShip.DetWorldCenter,
								float.MaxValue))
								return hasChanges;

							// When the origin is another ship, this ship's own crew are searched
							// as well, through its airlocks.
							if (originShip != Ship && !additionalSearchShips.Contains(Ship))
							{
								additionalSearchShips.Add(Ship);
							}

							//Sort ships by their distance from the origin.
							if (additionalSearchShips.Count >= 2)
							{
								Vector2 originCenter = originShip.DetWorldCenter;
								additionalSearchShips.Sort((s1, s2) =>
									s1.DetWorldBoundingCircle.DistanceTo(originCenter).CompareTo(s2.DetWorldBoundingCircle.DistanceTo(originCenter))
								);
							}

							foreach (Ship OtherShip in additionalSearchShips)
							{
								if (OtherShip != originShip)
								{
									Airlock? nearestAirlock = Airlock.GetNearestToShip(OtherShip, originShip);

									// The infinite distance means crew from other ships only leave
									// an equal-priority job they already hold if that job's
									// remaining distance is also infinite. Jobs of higher priority
									// always beat it.
									if(nearestAirlock is not null && GetCrewForJob_SearchOnShip(
										OtherShip, 
										nearestAirlock.Part.PhysicalRect,
										NonContiguousCrewSearchMode.EnabledWithoutAirlock, 
										float.PositiveInfinity))
										return hasChanges;
								}
							}
						}
					}
					else
					{
						// Definite space origin.
						if (origin.Value.SpacePoint is Vector2 spacePoint)
						{
							// A space origin first draws off-ship crew of this ship and the extra
							// ships, ordered by distance to the point, and then searches each ship
							// from its airlock nearest the point.
							if (GetCrewForJob_SearchOnShipOffSpacePoint(this.Ship, spacePoint, null))
								return hasChanges;
							additionalSearchShips.Add(Ship);
							if (additionalSearchShips.Count >= 2)
							{
								additionalSearchShips.Sort((s1, s2) =>
									s1.DetWorldBoundingCircle.DistanceTo(spacePoint).CompareTo(s2.DetWorldBoundingCircle.DistanceTo(spacePoint))
								);
							}

							foreach (Ship OtherShip in additionalSearchShips)
							{
								Airlock nearestAirlock = Airlock.GetNearestOnShip(OtherShip, spacePoint);
								if (nearestAirlock != null && GetCrewForJob_SearchOnShip(
									OtherShip,
									nearestAirlock.Part.PhysicalRect,
									NonContiguousCrewSearchMode.EnabledWithoutAirlock,
									float.PositiveInfinity))
									return hasChanges;
							}
						}
					}
				}
				else
				{
					// Non-definitive crew search...

					//Only use the ship's own crew, starting at a random offset.
					int shipCrewCount = Ship.Crew.Assigned.Count;
					for (int i = 0; i < shipCrewCount; i++)
					{
						// The walk wraps around the crew list. For example, with 5 crew and offset
						// 3, it visits indices 3, 4, 0, 1 and 2.
						int crewIndex = (i + randCrewOffset) % shipCrewCount;
						CrewSoul soul = Ship.Crew.Assigned[crewIndex];
						GetCrewForJob_TryInsertCrew(soul, distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold);

						if (GetCrewForJob_HasNAndIsAtWarmedMax())
							return hasChanges;
					}
				}
			}

			// A partial team smaller than MinAssignedCrew is discarded. The result counts as
			// changed only if the job currently has crew to lose.
			if(crew.Count > 0 && crew.Count < job.MinAssignedCrew) {
				crew.Clear();
				crewHash.Clear();
				hasChanges = job.AssignedCrew.Count > 0;
			}
			
			return hasChanges;

			// Searches in three widening passes: path search from the origin, crew in the origin's
			// contiguity, and crew behind airlocks in other contiguity groups. Each pass returns
			// as soon as the team is full and can't improve.
			bool GetCrewForJob_SearchOnShip(Ship ship, IntRect originRect, NonContiguousCrewSearchMode nonContiguousMode, [Optional] float? overrideDist)
			{
				foreach ((ShipCrew shipCrew, float dist) in ship.Paths.SearchCrewFrom(
					originRect,
					true,
					Rules.MaxCrewSearchIterations))
				{
					CrewSoul soul = shipCrew.Soul;
					GetCrewForJob_TryInsertCrew(
						soul,
						overrideDist ?? (dist + distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold));
					
					if (GetCrewForJob_HasNAndIsAtWarmedMax())
						return true;
				}

				//Also consider crew within the origin's contiguity, estimating their distance from the contiguity distance.
				foreach ((ShipCrew shipCrew, int contiguityDistance) in ship.PathContiguity.SearchCrewFrom(originRect.TopLeft))
				{
					if (crewHash.Contains(shipCrew.Soul))
						continue;

					// Estimates distance from the contiguity step count. For example, 3 steps with
					// a speed factor of 2 give 3 * 10 / 2 = 15, plus the origin distance and the
					// threshold. Zero steps are treated as 1.
					float cDist = overrideDist ?? (Mathx.Max(contiguityDistance, 1) * 10 / ship.Rules.SlowestCrewSpeedFactor + distanceToOrigin + Rules.EqualPriorityJobDistanceThreshold);

					GetCrewForJob_TryInsertCrew(shipCrew.Soul, cDist);

					if (GetCrewForJob_HasNAndIsAtWarmedMax())
						return true;
				}

				if (nonContiguousMode != NonContiguousCrewSearchMode.Disabled)
				{
					Part part = ship.Parts[originRect.Location, PartRectType.Normal];
					if ((nonContiguousMode == NonContiguousCrewSearchMode.EnabledWithoutAirlock || Airlock.HasContiguousWith(part, originRect.Location)))
					{
						using TempHashSet<int> foundContiguityNumbers = TempHashSet<int>.Alloc();

						// Contiguity groups that already touch the origin rectangle are recorded,
						// so the airlock loop below only searches groups not yet covered.
						if (part.ContiguousPathSets != null)
						{
							// We'll search for any contiguity groups we're a part of anyways.
							foreach ((ContiguousPathSet contiguityNumberSet, IntRect rect) in part.ContiguousPathSets)
							{
								if (rect.IntersectsWith(originRect))
									foundContiguityNumbers.Add(contiguityNumberSet.ContiguityNumber);
							}
						}

						foreach (Airlock airlock in Airlock.GetAllOnShip(ship))
						{
							if (airlock.Part.ContiguousPathSets != null)
							{
								IntVector2 shipContiguityLocaton = Ship.GetCellFromShipLoc(airlock.LocalEnterExitPoint);
								foreach ((ContiguousPathSet cns, IntRect rect) in airlock.Part.ContiguousPathSets)
								{
									if (!rect.Contains(shipContiguityLocaton))
										continue;

									// Add returns false for a group already seen, so each
									// contiguity group is searched at most once even if several
									// airlocks open into it.
									if (foundContiguityNumbers.Add(cns.ContiguityNumber))
									{
										foreach ((ShipCrew airlockCrew, int dist) in ship.PathContiguity.SearchCrewFrom(shipContiguityLocaton))
										{
											if (crewHash.Contains(airlockCrew.Soul))
												continue;

											GetCrewForJob_TryInsertCrew(airlockCrew.Soul, overrideDist ?? float.PositiveInfinity);

											if (GetCrewForJob_HasNAndIsAtWarmedMax())
												return true;
										}
									}
								}
							}
						}
					}
				}

				return false;
			}

			// Gathers off-ship assigned crew of this ship and the extra ships, skipping any that
			// stand on the target ship. Only crew without a current part, or at an
			// airlock-connected cell, are kept.
			bool GetCrewForJob_SearchOnShipOffSpacePoint(Ship ship, Vector2 orderByDistanceTo, [Optional] float? overrideDist)
			{
				using var sorted = TempList<(CrewSoul Soul, float Dist)>.Alloc();
				GetCrewOffShipInShip(Ship);
				foreach (Ship OtherShip in additionalSearchShips)
				{
					if (OtherShip != ship && OtherShip != Ship)
						GetCrewOffShipInShip(OtherShip);
				}
				// Sorting by squared distance gives the same order as sorting by true distance.
				// The square root is taken only when a candidate is inserted.
				sorted.Sort((c1, c2) => c1.Dist.CompareTo(c2.Dist));
				for (int i = 0; i < sorted.Count; i++)
				{
					CrewSoul soul = sorted[i].Soul;
					float dist = sorted[i].Dist;

					GetCrewForJob_TryInsertCrew(soul, !soul.IsOnShip ? overrideDist ?? (Mathx.Sqrt(dist) + distanceToOrigin + Rules.OffShipEqualPriorityJobDistanceThreshold) : float.PositiveInfinity);

					if (GetCrewForJob_HasNAndIsAtWarmedMax())
						return true;
				}
				return false;

				void GetCrewOffShipInShip(Ship crewOfShip)
				{
					var offShipCrew = crewOfShip.Crew.OffShipAssigned;
					for (int i = 0; i < offShipCrew.Count; i++)
					{
						CrewSoul soul = offShipCrew[i];
						ShipCrew? otherShipCrew = soul.ShipCrew;
						if (otherShipCrew?.Ship == ship) continue;

						Part? otherCrewPart = otherShipCrew?.CurrentPart;
						if (otherCrewPart == null || Airlock.HasContiguousWith(otherCrewPart, otherShipCrew!.CurrentCell))
						{
							float distSq = soul.Form!.DetWorldLocation.DistanceSquaredTo(orderByDistanceTo);
							sorted.Add((soul, distSq));
						}
					}
				}
			}

			// Filters a candidate before inserting it. It rejects crew that can't do the job, crew
			// already on it, crew without a priority, and crew who would rank last in a full list.
			void GetCrewForJob_TryInsertCrew(CrewSoul c, float dist)
			{
				if (!job.IsValidFor(c))
					return;

				Job currentJob = c.Job;
				if (currentJob == job)
					return;

				int priority;
				if (job.GetPriority(c, false) is int p1)
					priority = p1;
				else
					//Crew can only be selected for this job if they're valid to work it...
					return;

				if (priorities.Count >= desiredCrew && priorities[^1] >= priority)
				{
					//Candidate would be selected last regardless of distance, so optimize it out now.
					return;
				}

				//If crew is currently assigned, we need to account for priority as well...
				if (currentJob != null)
				{
					if (currentJob.GetPriority(c, false) is int currentPriority1)
					{
						// Crew stay on their current job if it ranks higher, or if it ranks equal
						// and is no farther to finish. The threshold added into dist means
						// equal-priority crew only move when the new job is closer by more than
						// that margin.
						if (currentPriority1 > priority || (currentPriority1 == priority && currentJob.GetRemainingDistance(c) <= dist))
							return;
					}
				}

				GetCrewForJob_InsertCrewAssumeHasCapacityAndIsBestNotConsideringDuplicates(c, priority);
				hasChanges = true;
			}

			// Keeps crew sorted from highest to lowest priority. For example, with a desired count
			// of 2, priorities [5, 3] and an incoming 4, the search returns ~1, which gives [5, 4,
			// 3], and the trim then drops the 3.
			void GetCrewForJob_InsertCrewAssumeHasCapacityAndIsBestNotConsideringDuplicates(CrewSoul c, int priority)
			{
				// A candidate ranked at or below the current last one is only appended while there
				// is room. Otherwise it is dropped.
				if (priorities.Count == 0 || priorities[^1] >= priority)
				{
					if (priorities.Count < desiredCrew)
					{
						crew.Add(c);
						priorities.Add(priority);
						crewHash.Add(c);
					}
				}
				else
				{
					//Find where to insert...
					int i = priorities.BinarySearch(priority, CrewPriorityComparer.Instance);
					if (i < 0)
						i = ~i;

					crew.Insert(i, c);
					priorities.Insert(i, priority);
					crewHash.Add(c);
				}

				//Clean out crew trying to make us go over our limit...
				if (priorities.Count > desiredCrew)
				{
					// After one insert the list holds desiredCrew + 1 entries, so crew[^1] and
					// index desiredCrew are the same evicted entry.
					crewHash.Remove(crew[^1]);
					crew.RemoveAt(desiredCrew);
					priorities.RemoveAt(desiredCrew);
				}
			}

			//Indicates that the job has sufficient crew and no other crew
			//of the ship can beat the least priority crew in the job.
			bool GetCrewForJob_HasNAndIsAtWarmedMax()
			{
				// For example, with a desired count of 2, priorities [7, 5] and a maxPriority of
				// 5, no other crew can outrank the last entry, so the search stops.
				return priorities.Count >= desiredCrew && priorities[^1] >= maxPriority;
			}
		}

		private void OnShipRooted(object sender, RootEventArgs e)
		{
			if (Sim != null)
			{
				_highQueue.OnAddedToSim(Sim);
				_lowQueue.OnAddedToSim(Sim);
			}
		}

		private void OnShipUnrooting(object sender, RootEventArgs e)
		{
			if (Sim != null)
			{
				_highQueue.OnRemovingFromSim();
				_lowQueue.OnRemovingFromSim();
			}
		}

		/// <summary>
		/// Both ships continue from the same counter values after a split.
		/// </summary>
		private void OnShipSplit(Ship oldShip, Ship newShip)
		{
			//Properly duplicate job IDs so the new ship doesn't cause collisions...
			newShip.Jobs._nextGlobalJobID = this._nextGlobalJobID;
			newShip.Jobs._nextLocalJobID = this._nextLocalJobID;
		}

		private bool _needsRefreshFixedUpdatingEnabled;

		/// <summary>
		/// Outside a simulation the refresh runs immediately. Inside one, the flag ensures only one
		/// deferred refresh is queued until it runs.
		/// </summary>
		private void SetNeedsRefreshFixedUpdatingEnabled()
		{
			if (Sim == null)
			{
				RefreshFixedUpdatingEnabled();
				return;
			}
			if (!_needsRefreshFixedUpdatingEnabled)
			{
				_needsRefreshFixedUpdatingEnabled = true;
				Sim.EnqueueDeterministic(Ship.UniqueID, RefreshFixedUpdatingEnabled);
			}
		}

		private void RefreshFixedUpdatingEnabled()
		{
			// Updating stays on only while some queued job is active and there is crew assigned,
			// queued construction or a confirmed manual external transfer.
			FixedUpdatingEnabled = HasActiveJobs && (Ship.Crew.Assigned.Count > 0 || Ship.OptionalConstructionManager?.HasAnyQueued == true || Ship.Resources.HasManualExternalTransferJobs(MPValueType.Confirmed));
			_needsRefreshFixedUpdatingEnabled = false;
		}

		public bool HasActiveJobs => _highQueue.HasActiveJobs || _lowQueue.HasActiveJobs;

		/// <summary>
		/// Jobs implement this interface to receive lifecycle calls from the manager and to store
		/// their queue slot hint.
		/// </summary>
		public interface IJobMembers
		{
			int LikelyQueueIndex { get; set; }

			void OnAddedToShip(Ship ship);
			void OnRemovingFromShip();
			void OnAddedToSim(SimRoot sim);
			void OnRemovingFromSim();
		}
	}
}
