using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions.Objectives;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// A career mission: its metatype, its objectives and its rewards. A mission is offered by a
	/// ship until the player accepts it; from then on its objectives listen for their conditions,
	/// and it is completed once every objective is completed, or failed once one fails.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class Mission
	{
		[Serialize]
		public ID<MissionMetatype> MetatypeID { get; private set; }

		[Serialize(Alias = "Objectives")]
		readonly List<Objective> _objectives = new List<Objective>();

		/// <summary>
		/// The ship that offered the mission, if any.
		/// </summary>
		[Serialize(Optional = true)]
		public ObjectID? ProviderID { get; private set; }

		[Serialize(Optional = true)]
		public int RewardMoney { get; set; }

		[Serialize(Optional = true)]
		public int RewardFame { get; set; }

		[Serialize(Optional = true)]
		public bool IsAccepted { get; private set; }

		public GameRoot Game { get; private set; }

		public IReadOnlyList<Objective> Objectives => _objectives;

		public MissionMetatype Metatype => GameApp.Rules.CareerMode.MissionMetatypes.First(m => m.ID == MetatypeID);

		/// <summary>
		/// Failed as soon as one objective failed, completed once all are, in progress otherwise.
		/// </summary>
		public CompletionState Completion
		{
			get
			{
				if (_objectives.Any(o => o.Completion == CompletionState.Failed))
					return CompletionState.Failed;
				if (_objectives.All(o => o.Completion == CompletionState.Completed))
					return CompletionState.Completed;
				return CompletionState.InProgress;
			}
		}

		/// <summary>
		/// Raised when an objective's state or text changes.
		/// </summary>
		public event EventHandler<EventArgs> Changed;

		public Mission(GameRoot game, ID<MissionMetatype> metatypeID, ObjectID? providerID)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));
			MetatypeID = metatypeID;
			ProviderID = providerID;
		}

		[GenericConstructor]
		Mission(GenericSerialReader reader)
		{
			Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
			reader.ReflectiveRead(this);
			foreach (Objective objective in _objectives)
				objective.Mission = this;
		}

		public void AddObjective(Objective objective)
		{
			if (objective == null)
				throw new ArgumentNullException(nameof(objective));
			objective.Mission = this;
			_objectives.Add(objective);
		}

		/// <summary>
		/// Starts the objectives; called when the player accepts the mission, and again with
		/// isLoading when a saved game with the accepted mission is loaded.
		/// </summary>
		public void Activate(bool isLoading)
		{
			IsAccepted = true;
			foreach (Objective objective in _objectives)
				objective.Activate(Game, isLoading);
		}

		public void Deactivate()
		{
			foreach (Objective objective in _objectives)
				objective.Deactivate(Game);
		}

		/// <summary>
		/// True once the mission can no longer be done, such as when a ship it needs is gone.
		/// </summary>
		public bool CheckExpired()
		{
			return _objectives.Any(o => o.CheckExpired(Game));
		}

		public bool HasObjective(Predicate<Objective> condition, bool ignoreCompleted = false)
		{
			foreach (Objective objective in _objectives)
			{
				if (ignoreCompleted && objective.Completion == CompletionState.Completed)
					continue;
				if (objective.HasObjective(condition))
					return true;
			}

			return false;
		}

		public void GetDisplayLines(List<DisplayLine> lines)
		{
			CompletionState state = Completion;
			foreach (Objective objective in _objectives)
				objective.GetDisplayLines(lines, Game, state);
		}

		/// <summary>
		/// The rewards as (text, value) lines: money, fame and the fame that destroying the
		/// objectives' targets gives on its own.
		/// </summary>
		public void GetRewardDisplayLines(List<(ITextProvider text, ITextProvider value)> lines)
		{
			if (RewardMoney != 0)
				lines.Add((Strings.KeyString("Missions/RewardMoney"), new SimpleTextProvider(RewardMoney.ToXmlCostString())));
			if (RewardFame != 0)
				lines.Add((Strings.KeyString("Missions/RewardFame"), new SimpleTextProvider(RewardFame.ToString())));

			var implicitFame = new Dictionary<int, int>();
			foreach (Objective objective in _objectives)
				objective.GetRewardDisplayLines(lines, Game, implicitFame);
		}

		public ITextProvider GetTitle()
		{
			using (var args = TempDictionary<string, object>.Alloc())
			{
				foreach (Objective objective in _objectives)
					objective.GetStringArgs(args, Game);
				return Strings.KeyStringNamedFmt(Metatype.TitleFmtKey, args);
			}
		}

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			MetatypeID.GetIntegrityHash(iHash);
			ProviderID.GetValueOrDefault().GetIntegrityHash(iHash);
			RewardMoney.GetIntegrityHash(iHash);
			RewardFame.GetIntegrityHash(iHash);
			IsAccepted.GetIntegrityHash(iHash);
			_objectives.Count.GetIntegrityHash(iHash);
			foreach (Objective objective in _objectives)
				objective.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Called by an objective whose state or text changed; a finished accepted mission is
		/// handed to the career mode, which pays or records it.
		/// </summary>
		internal void OnObjectiveChanged(Objective objective)
		{
			Changed?.Invoke(this, EventArgs.Empty);

			if (IsAccepted && Completion != CompletionState.InProgress && Game.Mode is CareerGameModeManager career)
				career.OnMissionFinished(this);
		}
	}
}
