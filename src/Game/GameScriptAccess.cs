/*
 * Exposes read-only queries over a GameRoot: which ship toolboxes and windows are showing, whether
 * the galaxy map is open, player money, and career progress such as missions, fame, faction
 * reputation, codex pages and unlocked techs. Each member reads live state on every call and
 * caches nothing, so results follow the game as it changes. Career-only queries cast the current
 * mode to CareerGameModeManager and fall back to a neutral value (false, 0, or an integer extreme)
 * in any other mode, so callers never need to check the mode first.
 */
using System;
using System.Linq;
using Garvetix.Codex;
using Garvetix.Data;
using Garvetix.Game.Gui.Build;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Modes.Creative;
using Garvetix.Ships.Parts;
using Halfling.Gui;
using Mathx = Halfling.Mathx;
namespace Garvetix.Game;
public class GameScriptAccess
{
	/// <summary>
	/// Set once by the internal constructor, which rejects null, so every query can dereference it
	/// without further checks.
	/// </summary>
	private readonly GameRoot _game;

	public bool BuildUIOpen => _game.Gui.ShipGui.BuildToolbox.SelfActive;

	public bool BlueprintsUIOpen => _game.Gui.ShipGui.BuildToolbox.IsEditingBlueprints;

	public bool PaintUIOpen => _game.Gui.ShipGui.PaintToolbox.SelfActive;

	public bool CrewUIOpen => _game.Gui.ShipGui.CrewToolbox.SelfActive;

	/// <summary>
	/// True only when the crew toolbox is showing and is in its target mode; the target-mode flag
	/// is ignored while the toolbox is hidden.
	/// </summary>
	public bool CrewSquadAssignmentsOpen
	{
		get
		{
			if (CrewUIOpen)
			{
				return _game.Gui.ShipGui.CrewToolbox.IsInTargetMode;
			}
			return false;
		}
	}

	public bool ResourcesUIOpen => _game.Gui.ShipGui.ResourcesToolbox.SelfActive;

	public bool CommsUIOpen
	{
		get
		{
			CareerGameModeManager mode = _game.Mode as CareerGameModeManager;
			if (mode == null)
			{
				return false;
			}
			return mode.CommsToolbox.SelfActive;
		}
	}

	public bool CommWindowOpen => CommWindow.IsCommWindowOpen(_game);

	/// <summary>
	/// The map counts as open only once the display factor reaches 1, so a value mid-transition
	/// such as 0.5 reads as closed.
	/// </summary>
	public bool GalaxyMapOpen => _game.MapDisplayFactor >= 1f;

	public bool IsCareerMode => _game.Mode is CareerGameModeManager;

	public bool IsCreativeMode => _game.Mode is CreativeGameModeManager;

	public int PlayerMoney => _game.LocalPlayerState.Money;

	public bool DirectControlEnabled => _game.Gui.ShipGui.ShipsCard.DirectControlEnabled;

	public int ActiveMissionCount
	{
		get
		{
			CareerGameModeManager? careerGameModeManager = _game.Mode as CareerGameModeManager;
			if (careerGameModeManager == null)
			{
				return 0;
			}
			return careerGameModeManager.Missions.Count;
		}
	}

	public int Fame
	{
		get
		{
			CareerGameModeManager? careerGameModeManager = _game.Mode as CareerGameModeManager;
			if (careerGameModeManager == null)
			{
				return 0;
			}
			return careerGameModeManager.PlayerFame;
		}
	}

	/// <summary>
	/// Folds every faction's reputation with Max, starting from int.MinValue; outside career mode,
	/// or when no factions are defined, the result stays int.MinValue.
	/// </summary>
	public int HighestReputation
	{
		get
		{
			CareerGameModeManager? careerGameModeManager = _game.Mode as CareerGameModeManager;
			if (careerGameModeManager == null)
			{
				return int.MinValue;
			}
			int highest = int.MinValue;
			foreach (var faction in GameApp.Rules.Factions)
			{
				highest = Mathx.Max(highest, careerGameModeManager.GetFactionReputation(faction.ID));
			}
			return highest;
		}
	}

	/// <summary>
	/// Mirrors HighestReputation: it starts at int.MaxValue and folds with Min, so that value also
	/// stands for no career mode or no factions.
	/// </summary>
	public int LowestReputation
	{
		get
		{
			CareerGameModeManager? careerGameModeManager = _game.Mode as CareerGameModeManager;
			if (careerGameModeManager == null)
			{
				return int.MaxValue;
			}
			int lowest = int.MaxValue;
			foreach (var faction in GameApp.Rules.Factions)
			{
				lowest = Mathx.Min(lowest, careerGameModeManager.GetFactionReputation(faction.ID));
			}
			return lowest;
		}
	}

	internal GameScriptAccess(GameRoot game)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		_game = game;
	}

	/// <summary>
	/// A page counts as seen if its stored state has the Seen flag, or failing that the Hidden
	/// flag; a page with no stored entry is unseen.
	/// </summary>
	public bool HasSeenCodexPage(string tutorialID)
	{
		if (Settings.CodexPageStates.TryGetValue(tutorialID, out var value))
		{
			if ((value & CodexPageState.Seen) == 0)
			{
				return (value & CodexPageState.Hidden) != 0;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// True only while the selection is a part brush whose part lists the given category; any other
	/// selection, or none, gives false.
	/// </summary>
	public bool HasPartCategoryInHand(string category)
	{
		PartBrushState partBrush = _game.Gui.GetSelectionState(false) as PartBrushState;
		return partBrush != null && partBrush.Part.TypeCategories.Contains(new ID<PartCategory>(category));
	}

	public bool HasActiveMissionOfMetatype(string metatypeID)
	{
		CareerGameModeManager careerGameModeManager = _game.Mode as CareerGameModeManager;
		if (careerGameModeManager == null)
		{
			return false;
		}
		ID<MissionMetatype> id = new ID<MissionMetatype>(metatypeID);
		return careerGameModeManager.Missions.Any((Mission m) => m.MetatypeID == id);
	}

	public bool HasActiveMissionInCategory(string categoryID)
	{
		CareerGameModeManager careerGameModeManager = _game.Mode as CareerGameModeManager;
		if (careerGameModeManager == null)
		{
			return false;
		}
		ID<MissionCategory> id = new ID<MissionCategory>(categoryID);
		return careerGameModeManager.Missions.Any((Mission m) => m.Metatype.CategoryID == id);
	}

	public bool HasActiveObjectiveType(string objectiveType)
	{
		CareerGameModeManager careerGameModeManager = _game.Mode as CareerGameModeManager;
		if (careerGameModeManager == null)
		{
			return false;
		}
		// Each objective's script type name is compared with plain string equality, so the match
		// is case-sensitive.
		return careerGameModeManager.Missions.Any((Mission m) => m.HasObjective((Objective o) => o.ScriptTypeName == objectiveType, ignoreCompleted: true));
	}

	public bool HasTechUnlocked(string techID)
	{
		CareerGameModeManager careerGameModeManager = _game.Mode as CareerGameModeManager;
		if (careerGameModeManager == null)
		{
			return false;
		}
		var techID2 = new ID<TechRules>(techID);
		return careerGameModeManager.Techs.IsTechUnlocked(techID2);
	}
}
