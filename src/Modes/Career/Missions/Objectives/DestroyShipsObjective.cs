/*
 * Tracks a mission objective over a list of target ships: either destroy a required number of them
 * or, when inverted, keep enough of them from being lost. The constructor fixes the target list
 * and the inversion, and the nested Spawner then sets the optional settings such as TargetCount, a
 * point-of-interest doodad and a landmark ship. RegisterEvents hooks each target's Killed event,
 * and OnTargetShipKilled recounts every target on each kill to complete, fail or just refresh the
 * display. GetDisplayLines, GetAreaLocation and the association and focus helpers read the same
 * target states, falling back to the POI or landmark when no target can be shown.
 */
using Garvetix.Localization;
using Garvetix.Generators.Simulation;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Pooling;
using Halfling.Gui.Components.Text;
using Halfling.Collections;
using Halfling.PortableHashing;
using Halfling.Random;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "DestroyShips")]
	partial class DestroyShipsObjective : Objective
	{
		/// <summary>
		/// When false, a target lost to anything but the human player doesn't count as destroyed,
		/// and for protect objectives such a loss still counts as a surviving ship.
		/// </summary>
		[Serialize(Optional = true)]
		public bool AllowNpcKills { get; set; } = true;

		[Serialize(Alias = "TargetShips")]
		readonly List<ObjectiveTargetShip> _targetShips;
		public IReadOnlyList<ObjectiveTargetShip> TargetShips { get { return _targetShips; } }

		/// <summary>
		/// Number of qualifying destroyed targets (or, inverted, surviving targets) required; every
		/// method treats null as the full target count.
		/// </summary>
		[Serialize(Optional = true)]
		public int? TargetCount { get; set; }

		[Serialize(Optional = true)]
		public ObjectID? POIDoodadID { get; set; }
		[Serialize(Optional = true)]
		public ObjectID? LandmarkID { get; set; }
		[Serialize(Optional = true)]
		public bool DiscoverPOIWhenActivated { get; set; }

		[Serialize(Optional = true)]
		public TierCombine TierCombineMode { get; set; }
		[Serialize(Optional = true)]
		public int TierOffset { get; set; }

		[Serialize(Optional = true)]
		public bool ListTargetsIndividually { get; set; }
		[Serialize(Optional = true)]
		public bool Invert { get; private set; }
		[Serialize(Optional = true)]
		public string OverrideDisplayFormatKey { get; set; }

		public override string ScriptTypeName { get { return "DestroyShips"; } }


		/// <summary>
		/// An inverted objective starts out Completed, and so does an empty target list, because it
		/// has nothing to destroy.
		/// </summary>
		public DestroyShipsObjective(List<ObjectiveTargetShip> targetShips, bool invert)
		{
			if (targetShips == null)
				throw new ArgumentNullException("targetShips");

			_targetShips = targetShips;
			Invert = invert;

			if (invert || targetShips.Count == 0)
				Completion = CompletionState.Completed;
		}
		/// <summary>
		/// Null TargetCount and IDs are hashed as their defaults, so null and an explicit default
		/// hash the same; the count comes first so lists of different lengths diverge.
		/// </summary>
		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			_targetShips.Count.GetIntegrityHash(iHash);
			for (int i = 0; i < _targetShips.Count; i++)
				_targetShips[i].GetIntegrityHash(iHash);
			(TargetCount ?? 0).GetIntegrityHash(iHash);
			POIDoodadID.GetValueOrDefault().GetIntegrityHash(iHash);
			LandmarkID.GetValueOrDefault().GetIntegrityHash(iHash);
			DiscoverPOIWhenActivated.GetIntegrityHash(iHash);
			TierCombineMode.GetIntegrityHash(iHash);
			TierOffset.GetIntegrityHash(iHash);
			AllowNpcKills.GetIntegrityHash(iHash);
			Invert.GetIntegrityHash(iHash);
		}
		public override Range<int>? GetTierRange(SimRoot curSim)
		{
			// Inverted objectives (protect ship) shouldn't contribute their tier to the mission
			if (Invert)
				return null;

			// CombineTiers folds each target's tier into result by TierCombineMode, with
			// cachedTierRange as scratch state carried across calls; result stays null if no
			// target contributes.
			Range<int>? result = null;
			Range<int> cachedTierRange = default;
			for (int i = 0; i < _targetShips.Count; i++)
				CombineTiers(curSim.Game, ref result,
					_targetShips[i].GetTargetTier(curSim), TierCombineMode, ref cachedTierRange);
			if (result != null)
			{
				// The offset shifts both ends, e.g. tiers 3..5 with TierOffset -1 give 2..4.
				Range<int> r = result.GetValueOrDefault();
				return new Range<int>(r.Min + TierOffset, r.Max + TierOffset);
			}

			return null;
		}
		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			// Several targets collapse into one counted line unless ListTargetsIndividually is
			// set; a single target goes to the per-ship branch.
			if (_targetShips.Count > 1 && !ListTargetsIndividually)
			{
				var displayLine = new DisplayLine
				{
					CanFocus = CanFocusDisplayLine,
					OnFocused = OnDisplayLineFocused,
				};

				// Complete when we have destroyed the target count number of ships
				// Fail when we can't destroy more ships than the goal number
				// If target count isn't set, assume targeting all ships
				int targetCount = TargetCount ?? _targetShips.Count;
				int shipCount;
				ITextProvider objText;
				if (!Invert)
				{
					// Fails once even killing every live target can't reach the count: with 5
					// targets, TargetCount 3, one player kill and two NPC losses while NPC kills
					// are disallowed, 1 + 2 live = 3 is still in progress, but one more NPC loss
					// gives 1 + 1 < 3.
					shipCount = _targetShips.Count(s => !s.IsAlive && (s.KilledByHumanPlayer || AllowNpcKills));
					if (shipCount >= targetCount)
						displayLine.State = CompletionState.Completed;
					else if (shipCount + _targetShips.Count(s => s.IsAlive) < targetCount)
						displayLine.State = CompletionState.Failed;
					else
						displayLine.State = CompletionState.InProgress;

					if (OverrideDisplayFormatKey != null)
					{
						using (var args = TempDictionary<string, object>.Alloc())
						{
							GetStringArgs(args, game);
							objText = Strings.KeyStringNamedFmt(OverrideDisplayFormatKey, args);
						}
					}
					else
						objText = Strings.KeyString("Objectives/DestroyShips");
				}
				else
				{
					// A ship counts as kept if alive, or if it was lost to a non-player while NPC
					// kills are disallowed; enough kept ships shows InProgress until the parent
					// completes, then Completed.
					shipCount = _targetShips.Count(s => (s.IsAlive || !AllowNpcKills && !s.KilledByHumanPlayer));
					if (parentState != CompletionState.Completed)
						displayLine.State = shipCount >= targetCount ?
							CompletionState.InProgress : CompletionState.Failed;
					else
						displayLine.State = shipCount >= targetCount ?
							CompletionState.Completed : CompletionState.Failed;

					if (OverrideDisplayFormatKey != null)
					{
						using (var args = TempDictionary<string, object>.Alloc())
						{
							GetStringArgs(args, game);
							objText = Strings.KeyStringNamedFmt(OverrideDisplayFormatKey, args);
						}
					}
					else
						objText = Strings.KeyString("Objectives/ProtectShips");
				}

				// We are targeting a number of ships and we do not know what order to do that in, so
				// mention the count
				if (Completion != CompletionState.Failed)
				{
					// Uses the objective's own Completion, not this line's state, to decide
					// whether the count fraction is shown.
					displayLine.Text = Strings.KeyStringFmt("Objectives/CountableFmt", objText,
						shipCount, targetCount);
				}
				else
					displayLine.Text = objText;

				lines.Add(displayLine);
			}
			else
			{
				for (int i = 0; i < _targetShips.Count; i++)
				{
					var target = _targetShips[i];

					var displayLine = new DisplayLine();
					if (!Invert)
					{
						// We are targeting specific ships, so mention them by name

						displayLine.Text = Strings.KeyStringFmt("Objectives/DestroyShipFmt", target.GetXmlTargetName(game.Sim));
						// Alive is in progress; a dead target is completed only for a player kill
						// or when NPC kills are allowed.
						if (target.IsAlive)
							displayLine.State = CompletionState.InProgress;
						else if (target.KilledByHumanPlayer || AllowNpcKills)
							displayLine.State = CompletionState.Completed;
						else
							displayLine.State = CompletionState.Failed;
					}
					else
					{
						displayLine.Text = Strings.KeyStringFmt("Objectives/ProtectShipFmt", target.GetXmlTargetName(game.Sim));
						if (parentState != CompletionState.Completed)
							displayLine.State = target.IsAlive || !AllowNpcKills && !target.KilledByHumanPlayer ?
								CompletionState.InProgress : CompletionState.Failed;
						else
							displayLine.State = target.IsAlive || !AllowNpcKills && !target.KilledByHumanPlayer ?
								CompletionState.Completed : CompletionState.Failed;
					}

					// target is declared inside the loop, so each lambda captures its own ship and
					// focuses it before the POI or landmark fallback.
					displayLine.CanFocus = (g) => CanFocusDisplayLine(g, target);
					displayLine.OnFocused = (g) => OnDisplayLineFocused(g, target);

					lines.Add(displayLine);
				}
			}
		}
		/// <summary>
		/// Returns the node of the first live target in list order, or null when all are dead or
		/// the list is empty.
		/// </summary>
		public override MapNode GetFirstMapNode(GameRoot game)
		{
			for (int i = 0; i < _targetShips.Count; i++)
			{
				if (_targetShips[i].IsAlive)
					return _targetShips[i].MapNode;
			}
			return null;
		}
		public override Circle? GetAreaLocation(GameRoot game)
		{
			// Destroy objectives show an area only while InProgress; protect objectives show one
			// unless failed, which includes their initial Completed state.
			if (Invert ? Completion == CompletionState.Failed : Completion != CompletionState.InProgress)
				return null;

			// Union of the bounding circles of targets on the local player's radar; null when none
			// are visible.
			Circle? GetTargetsBoundingCircle()
			{
				Circle? result = null;
				for (int i = 0; i < _targetShips.Count; i++)
				{
					Ship targetShip = _targetShips[i].TargetShip;
					if (targetShip != null && targetShip.IsWithinRadarOfLocalPlayer)
					{
						if (result != null)
							result = Circle.BoundCircles(result.GetValueOrDefault(), targetShip.WorldBoundingCircle);
						else
							result = targetShip.WorldBoundingCircle;
					}
				}

				return result;
			}
			Circle? targetsCircle = GetTargetsBoundingCircle();
			if (targetsCircle != null)
				return targetsCircle.GetValueOrDefault();

			// Fallbacks in order: the POI's circle if explored or auto-discovered, then the
			// landmark as a zero-radius point if on radar.
			if (POIDoodadID.HasValue)
			{
				POIDoodad poi = game.Sim.Doodads[POIDoodadID.GetValueOrDefault()] as POIDoodad;
				if (poi != null && (poi.IsExplored || DiscoverPOIWhenActivated))
					return new Circle(poi.WorldLocation, poi.WorldUniformScale);
			}
			if (LandmarkID.HasValue)
			{
				Ship landmark = game.Sim.Ships[LandmarkID.GetValueOrDefault()];
				if (landmark != null && landmark.IsWithinRadarOfLocalPlayer)
					return new Circle(landmark.WorldLocation, 0f);
			}

			return null;
		}
		/// <summary>
		/// Associates a ship only while in progress, matching any target's meta ship or the
		/// landmark ID.
		/// </summary>
		public override bool IsShipAssociated(MetaShip ship)
		{
			if (Completion != CompletionState.InProgress)
				return false;
			for (int i = 0; i < _targetShips.Count; i++)
			{
				if (ship == _targetShips[i].TargetMetaShip)
					return true;
			}
			if (ship.UniqueID == LandmarkID)
				return true;
			return false;
		}
		/// <summary>
		/// The POI marker stands in for the targets, so it is hidden as soon as any target is on
		/// radar.
		/// </summary>
		public override bool IsPOIAssociated(POIDoodad poi)
		{
			if (Completion != CompletionState.InProgress || poi.UniqueID != POIDoodadID)
				return false;
			for (int i = 0; i < _targetShips.Count; i++)
			{
				// Show the POI marker if the target ship isn't visible
				if (_targetShips[i].TargetShip?.IsWithinRadarOfLocalPlayer == true)
					return false;
			}
			return true;
		}
		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);
			// target_ship is set only for exactly one target.
			if (_targetShips.Count == 1)
				args["target_ship"] = _targetShips[0].GetXmlTargetName(game.Sim);
			int numTargetsToDestroy = TargetCount ?? _targetShips.Count;
			args["target_count"] = numTargetsToDestroy;
			// e.g. TargetCount 3 of 4 targets gives 75.
			args["target_perc"] = ((float)numTargetsToDestroy / (float)_targetShips.Count) * 100.0f;
			// The faction comes from SoloOrDefault over the distinct original factions; a null
			// result or missing rules yields Misc/None.
			ID<FactionRules>? targetFaction =
				_targetShips.Select(ots => ots.GetTargetOriginalFaction(game.Sim)).Distinct().SoloOrDefault();
			FactionRules factionRules = targetFaction != null ?
				GameApp.Rules.GetFactionRules(targetFaction.Value) : null;
			if (factionRules != null)
				args["target_faction"] = factionRules.NameKey;
			else
				args["target_faction"] = Strings.GetText("Misc/None");
		}
		/// <summary>
		/// Adds nothing for protect objectives or for partial counts; each target's fame is capped
		/// at fameCap, counting fame already pledged under the same cap.
		/// </summary>
		public override void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
		{
			if (Invert)
				return;

			// Only grant implicit fame when every target has to be destroyed
			int targetCount = TargetCount ?? _targetShips.Count;
			if (targetCount < _targetShips.Count)
				return;

			for (int i = 0; i < _targetShips.Count; i++)
			{
				_targetShips[i].GetTargetFameInfo(game.Sim, out int fame, out int fameCap, true);
				if (fame != 0)
				{
					int prevImplicitFame = implicitFame.GetCount(fameCap);
					// e.g. PlayerFame 90, cap 100, 5 already pledged, target fame 10: curFame 95,
					// newFame 100, gained 5, so implicitFame[100] becomes 10.
					int curFame = ((CareerGameModeManager)game.Mode).PlayerFame + prevImplicitFame;
					int newFame = Mathx.Min(fame + curFame, fameCap);
					int gainedFame = Mathx.Max(newFame - curFame, 0);
					if (gainedFame > 0)
						implicitFame[fameCap] = prevImplicitFame + gainedFame;
				}
			}
		}
		/// <summary>
		/// Only live targets of destroy objectives add their allegiance.
		/// </summary>
		public override void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
		{
			if (Invert)
				return;

			for (int i = 0; i < _targetShips.Count; i++)
			{
				ObjectiveTargetShip target = _targetShips[i];
				if (target.IsAlive)
				{
					int? allegiance = target.GetTargetAllegiance(sim);
					if (allegiance != null)
						enemyAllegiances.Add(allegiance.GetValueOrDefault());
				}
			}
		}
		public override bool OverridePrereqs(GameRoot game)
		{
			if (base.OverridePrereqs(game))
				return true;

			int destroyedCount = 0;
			foreach (ObjectiveTargetShip target in _targetShips)
			{
				if (!target.IsAlive && (target.KilledByHumanPlayer || AllowNpcKills))
					destroyedCount++;
			}

			int targetCount = TargetCount ?? _targetShips.Count;
			// Below the count this returns true only for protect objectives; at or above it, only
			// for destroy objectives.
			if (destroyedCount < targetCount)
				return Invert;
			return !Invert;
		}
		bool CanFocusDisplayLine(GameRoot game, ObjectiveTargetShip ship)
		{
			return ship.CanFocus() || CanFocusDisplayLine(game);
		}
		/// <summary>
		/// The POI must be explored here, while GetAreaLocation also accepts
		/// DiscoverPOIWhenActivated; if a landmark is set, its radar visibility decides the result.
		/// </summary>
		bool CanFocusDisplayLine(GameRoot game)
		{
			if (POIDoodadID.HasValue)
			{
				POIDoodad poi = game.Sim.Doodads[POIDoodadID.GetValueOrDefault()] as POIDoodad;
				if (poi != null && poi.IsExplored)
					return true;
			}
			if (LandmarkID.HasValue)
			{
				Ship landmark = game.Sim.Ships[LandmarkID.GetValueOrDefault()];
				return landmark != null && landmark.IsWithinRadarOfLocalPlayer;
			}
			return false;
		}
		/// <summary>
		/// Same priority as CanFocusDisplayLine: an explored POI first, else a landmark on radar;
		/// otherwise nothing happens.
		/// </summary>
		void OnDisplayLineFocused(GameRoot game)
		{
			if (POIDoodadID.HasValue)
			{
				POIDoodad poi = game.Sim.Doodads[POIDoodadID.GetValueOrDefault()] as POIDoodad;
				if (poi != null && poi.IsExplored)
				{
					poi.FocusCamera();
					return;
				}
			}
			if (LandmarkID.HasValue)
			{
				Ship landmark = game.Sim.Ships[LandmarkID.GetValueOrDefault()];
				if (landmark != null && landmark.IsWithinRadarOfLocalPlayer)
					landmark.FocusCamera();
			}
		}
		/// <summary>
		/// Falls back to the POI or landmark only when the ship's OnFocused returns false.
		/// </summary>
		void OnDisplayLineFocused(GameRoot game, ObjectiveTargetShip ship)
		{
			if (!ship.OnFocused())
				OnDisplayLineFocused(game);
		}
		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			// Auto-discovery reveals the POI on every registration, including loading.
			if (DiscoverPOIWhenActivated && POIDoodadID.HasValue && game.Sim != null)
			{
				POIDoodad poi = game.Sim.Doodads[POIDoodadID.GetValueOrDefault()] as POIDoodad;
				if (poi != null)
					poi.IsUndiscovered = false;
			}

			for (int i = 0; i < _targetShips.Count; i++)
				_targetShips[i].Killed += OnTargetShipKilled;

			// Targets may already be dead when the objective is activated
			if (!isLoading)
			{
				ObjectiveTargetShip deadTarget = _targetShips.FirstOrDefault(s => !s.IsAlive);
				if (deadTarget != null)
					OnTargetShipKilled(deadTarget, EventArgs.Empty);
			}
		}
		/// <summary>
		/// Removes the handler that RegisterEvents added to each target.
		/// </summary>
		protected override void UnregisterEvents(GameRoot game)
		{
			for (int i = 0; i < _targetShips.Count; i++)
				_targetShips[i].Killed -= OnTargetShipKilled;
		}
		/// <summary>
		/// Uses the same counting rules as GetDisplayLines; a protect objective never completes
		/// here, it either fails or refreshes.
		/// </summary>
		void OnTargetShipKilled(object sender, EventArgs e)
		{
			int targetCount = TargetCount ?? _targetShips.Count;
			if (!Invert)
			{
				int destroyedCount = _targetShips.Count(s => !s.IsAlive && (s.KilledByHumanPlayer || AllowNpcKills));
				if (destroyedCount >= targetCount)
					Complete();
				else if (destroyedCount + _targetShips.Count(s => s.IsAlive) < targetCount)
					Fail();
				else
					OnDisplayLinesChanged();
			}
			else
			{
				int stillAlive = _targetShips.Count(s => s.IsAlive || !AllowNpcKills && !s.KilledByHumanPlayer);
				if (stillAlive < targetCount)
					Fail();
				else
					OnDisplayLinesChanged();
			}
		}
		protected override int GetTypeIntegrityHash()
		{
			return 2386741;
		}
	}
}
