/*
 * Simulation-side rules for elimination. At setup it records each team's and each player's total
 * ship value, and later expresses current value as a fraction of that baseline. On each input tick
 * it ends the battle once at most one team remains above the destruction threshold, or once time
 * runs out without a shrinking perimeter. Winners are the non-forfeited teams with the highest
 * remaining fraction.
 */
using System.Collections.Generic;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Ships;
using Garvetix.Simulation;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "EliminationMode")]
	internal class EliminationSimModeManager : PvpSimModeManager
	{
		public EliminationModeRules Rules { get { return GameApp.Rules.EliminationMode; } }
		
		public EliminationGameModeManager GameMode { get { return (EliminationGameModeManager)Game.Mode; } }

		public EliminationInit Init { get { return GameMode.Init; } }


		/// <summary>
		/// Starting totals keyed by team and by player; they are serialized so the fractions stay
		/// correct after loading.
		/// </summary>
		[Serialize] protected readonly Dictionary<int, int> _initTeamValues = new Dictionary<int, int>();
		[Serialize] protected readonly Dictionary<int, int> _initPlayerValues = new Dictionary<int, int>();
		
		
		public EliminationSimModeManager(SimRoot sim) : base(sim) { }

		[GenericConstructor]
		protected EliminationSimModeManager(GenericSerialReader reader) : base(reader) { }

		public override void InitSimRoot()
		{
			base.InitSimRoot();

			// Ships with a negative team or player index are left out of that total.
			foreach (var ship in Sim.Ships)
			{
				int team = ship.Metadata.Team;
				if (team >= 0)
				{
					_initTeamValues.TryGetValue(team, out var value);
					value += ship.TotalPhysicalValue;
					_initTeamValues[team] = value;
				}

				int playerIndex = ship.Metadata.PlayerIndex;
				if (playerIndex >= 0)
				{
					_initPlayerValues.TryGetValue(playerIndex, out int value);
					value += ship.TotalPhysicalValue;
					_initPlayerValues[playerIndex] = value;
				}
			}
		}

		public override void OnInputTick(Time dt)
		{
			base.OnInputTick(dt);

			if (!GameMode.IsBattleEnded)
			{
				if (_HasOneRemainingTeam()
					|| _HasTimeLimitExpired())
				{
					GameMode.EndBattle(GetWinningTeams());
				}
			}


			bool _HasOneRemainingTeam()
			{
				// A game with only one team never ends through this check.
				return (GameMode.Teams.Count > 1
					&& CountRemainingTeams() <= 1);
			}

			bool _HasTimeLimitExpired()
			{
				if (TimeRemaining.HasValue && TimeRemaining.Value <= 0)
				{
					// With a shrinking perimeter, running out of time does not end the battle
					// here.
					return !Init.ShrinkingPerimeter;
				}
				return false;
			}
		}

		public override bool TeamHasUnlimitedSight(int team)
		{
			// A team whose ship value has dropped to 0 also gets unlimited sight.
			return (base.TeamHasUnlimitedSight(team)
				|| CalculateTeamValue(team) == 0);
		}

		public float CalculateTeamValueFraction(int team)
		{
			_initTeamValues.TryGetValue(team, out int initValue);
			// A missing or zero baseline gives 0 instead of dividing by zero; for example, 300
			// remaining of 1200 gives 0.25.
			return initValue != 0 ? (float)CalculateTeamValue(team) / initValue : 0;
		}

		public float CalculatePlayerValueFraction(int playerIndex)
		{
			_initPlayerValues.TryGetValue(playerIndex, out int initValue);
			return initValue != 0 ? (float)CalculatePlayerValue(playerIndex) / initValue : 0;
		}

		private int CountRemainingTeams()
		{
			int count = 0;
			foreach (int team in GameMode.Teams)
			{
				if (!GameMode.HasTeamForfeited(team))
				{
					// With a goal set, a team remains only while its fraction is strictly above 1
					// - goal, so a goal of 0.75 drops a team at exactly 0.25; a goal of 0 counts
					// every non-forfeited team.
					if (Init.DestructionGoal > 0)
					{
						float fraction = CalculateTeamValueFraction(team);
						if (fraction > 1 - Init.DestructionGoal)
						{
							count++;
						}
					}
					else
					{
						count++;
					}
				}
			}
			return count;
		}

		private List<int> GetWinningTeams()
		{
			List<int> winningTeams = new List<int>();
			// Starting at 0 means teams at 0 join the winners until a higher fraction clears the
			// list, so if every team is at 0, all non-forfeited teams win; ties require exactly
			// equal floats.
			float highestFraction = 0;
			foreach (int team in GameMode.Teams)
			{
				if (!GameMode.HasTeamForfeited(team))
				{
					float fraction = CalculateTeamValueFraction(team);
					if (fraction > highestFraction)
					{
						winningTeams.Clear();
						winningTeams.Add(team);
						highestFraction = fraction;
					}
					else if (fraction.Equals(highestFraction))
					{
						winningTeams.Add(team);
					}
				}
			}
			return winningTeams;
		}

		protected sealed override PvpModeRules GetPvpModeRules() { return Rules; }

		protected override string GetKeyStringGroup() { return "EliminationMode"; }
	}
}
