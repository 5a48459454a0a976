using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	/// <summary>
	/// One goal of a mission. While its mission is accepted the objective listens for its
	/// condition (RegisterEvents) and moves itself to completed or failed; the mission GUI reads
	/// its text lines and locations.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true)]
	internal abstract class Objective
	{
		#region Data

		[Serialize(Optional = true)]
		public CompletionState Completion { get; protected set; }

		#endregion

		#region Properties

		/// <summary>
		/// The name scripts match objectives by.
		/// </summary>
		public abstract string ScriptTypeName { get; }

		public Mission Mission { get; internal set; }

		public bool IsActive { get; private set; }

		/// <summary>
		/// Raised when the objective's text or state changes.
		/// </summary>
		public event EventHandler<EventArgs> DisplayLinesChanged;

		#endregion

		#region Methods

		protected Objective()
		{
		}

		[GenericConstructor]
		protected Objective(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
		}

		public void Activate(GameRoot game, bool isLoading)
		{
			if (IsActive)
				return;
			IsActive = true;
			RegisterEvents(game, isLoading);
		}

		public void Deactivate(GameRoot game)
		{
			if (!IsActive)
				return;
			UnregisterEvents(game);
			IsActive = false;
		}

		public virtual void GetIntegrityHash(IntegrityHash iHash)
		{
			GetTypeIntegrityHash().GetIntegrityHash(iHash);
			((int)Completion).GetIntegrityHash(iHash);
		}

		/// <summary>
		/// The tier range of the objective's targets, or null when it has none.
		/// </summary>
		public virtual Range<int>? GetTierRange(SimRoot curSim)
		{
			return null;
		}

		public abstract void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState);

		/// <summary>
		/// Tells the GUI to read the lines again.
		/// </summary>
		public virtual void RefreshDisplayLines(GameRoot game)
		{
			OnDisplayLinesChanged();
		}

		/// <summary>
		/// Adds one line per fame cap for the fame that destroying this objective's targets
		/// gives on its own; implicitFame collects the fame across the mission's objectives.
		/// </summary>
		public virtual void GetRewardDisplayLines(List<(ITextProvider text, ITextProvider value)> lines, GameRoot game,
			Dictionary<int, int> implicitFame = null)
		{
			var ownFame = new Dictionary<int, int>(implicitFame ?? new Dictionary<int, int>());
			GetImplicitFameReward(game, ownFame);
			foreach (var (fameCap, fame) in ownFame)
			{
				int previous = 0;
				implicitFame?.TryGetValue(fameCap, out previous);
				if (fame > previous)
				{
					lines.Add((Strings.KeyString("Missions/RewardImplicitFame"), new SimpleTextProvider((fame - previous).ToString())));
					if (implicitFame != null)
						implicitFame[fameCap] = fame;
				}
			}
		}

		/// <summary>
		/// Time left to finish the objective, or null when it has no time limit.
		/// </summary>
		public virtual Time? GetTimeRemaining(GameRoot game)
		{
			return null;
		}

		public virtual bool CheckExpired(GameRoot game)
		{
			return false;
		}

		public abstract MapNode GetFirstMapNode(GameRoot game);

		/// <summary>
		/// The objective's node with its distance from the current node on the galaxy map.
		/// </summary>
		public virtual MapNode GetClosestMapNode(GameRoot game, out float closestDist)
		{
			MapNode node = GetFirstMapNode(game);
			closestDist = node != null ? game.CurrentMapNode.Location.DistanceTo(node.Location) : 0;
			return node;
		}

		/// <summary>
		/// The area in the current simulation to mark for the objective, or null.
		/// </summary>
		public virtual Circle? GetAreaLocation(GameRoot game)
		{
			return null;
		}

		public virtual bool IsShipAssociated(MetaShip ship)
		{
			return false;
		}

		public virtual bool IsPOIAssociated(POIDoodad poi)
		{
			return false;
		}

		public virtual bool IsMapNodeAssociated(MapNode node)
		{
			return Mission != null && GetFirstMapNode(Mission.Game) == node;
		}

		/// <summary>
		/// Named arguments for the mission's texts.
		/// </summary>
		public virtual void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			if (GetTimeRemaining(game) is Time remaining)
				args["time_remaining"] = ((TimeSpan)remaining).ToString(@"mm\:ss");
		}

		/// <summary>
		/// Fame that finishing this objective gives beyond the mission's reward, keyed by fame
		/// cap; most objectives give none.
		/// </summary>
		public virtual void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
		{
		}

		/// <summary>
		/// Allegiances the objective makes enemies of the player; most objectives make none.
		/// </summary>
		public virtual void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
		{
		}

		public virtual bool HasObjective(Predicate<Objective> condition, bool activeOnly = false)
		{
			return (!activeOnly || IsActive) && condition(this);
		}

		public virtual void GetObjectives<TObjective>(List<TObjective> objectives, Predicate<Objective> condition = null,
			bool activeOnly = false)
			where TObjective : Objective
		{
			if (this is TObjective objective && (!activeOnly || IsActive) && (condition == null || condition(this)))
				objectives.Add(objective);
		}

		/// <summary>
		/// True when the objective's condition is already met, so the objectives after it need
		/// not wait for it.
		/// </summary>
		public virtual bool OverridePrereqs(GameRoot game)
		{
			return Completion == CompletionState.Completed;
		}

		protected virtual void RegisterEvents(GameRoot game, bool isLoading)
		{
		}

		protected virtual void UnregisterEvents(GameRoot game)
		{
		}

		protected void Complete()
		{
			if (Completion == CompletionState.Completed)
				return;
			Completion = CompletionState.Completed;
			OnDisplayLinesChanged();
		}

		protected virtual void Fail()
		{
			if (Completion == CompletionState.Failed)
				return;
			Completion = CompletionState.Failed;
			OnDisplayLinesChanged();
		}

		protected void OnDisplayLinesChanged()
		{
			DisplayLinesChanged?.Invoke(this, EventArgs.Empty);
			Mission?.OnObjectiveChanged(this);
		}

		/// <summary>
		/// A constant unique to the objective type, mixed into the integrity hash.
		/// </summary>
		protected abstract int GetTypeIntegrityHash();

		/// <summary>
		/// Adds one target's tier to the combined tier. For Fleet, cachedTierRange carries the
		/// summed tier values from call to call.
		/// </summary>
		protected static void CombineTiers(GameRoot game, ref Range<int>? result, Range<int>? tier, TierCombine mode,
			ref Range<int> cachedTierRange)
		{
			if (tier == null)
				return;
			Range<int> t = tier.Value;

			switch (mode)
			{
				case TierCombine.Max:
					result = result == null ? t : new Range<int>(Mathx.Max(result.Value.Min, t.Min), Mathx.Max(result.Value.Max, t.Max));
					break;

				case TierCombine.Span:
					result = result == null ? t : new Range<int>(Mathx.Min(result.Value.Min, t.Min), Mathx.Max(result.Value.Max, t.Max));
					break;

				case TierCombine.Fleet:
				{
					var gui = GameApp.Rules.CareerMode.Gui;
					int[] maximums = gui.TierValueMaximums;
					int overhead = result == null ? 0 : gui.TierValueCombineOverhead;
					int minValue = maximums[Mathx.Clamp(t.Min, 1, maximums.Length) - 1] - overhead;
					int maxValue = maximums[Mathx.Clamp(t.Max, 1, maximums.Length) - 1] - overhead;
					cachedTierRange = result == null
						? new Range<int>(minValue, maxValue)
						: new Range<int>(cachedTierRange.Min + minValue, cachedTierRange.Max + maxValue);
					result = new Range<int>(GetTierOfValue(maximums, cachedTierRange.Min), GetTierOfValue(maximums, cachedTierRange.Max));
					break;
				}

				default:
					throw new ArgumentOutOfRangeException(nameof(mode));
			}
		}

		/// <summary>
		/// The lowest tier whose maximum value holds the value; values past the last tier get
		/// the last tier.
		/// </summary>
		static int GetTierOfValue(int[] maximums, int value)
		{
			for (int i = 0; i < maximums.Length; i++)
			{
				if (value <= maximums[i])
					return i + 1;
			}
			return maximums.Length;
		}

		#endregion
	}
}
