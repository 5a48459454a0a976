/*
 * Runs the player-facing side of an arena point match on top of the point match base. It builds
 * the arena widgets, refreshes them on every Update from the simulation's arena mode (scores, the
 * respawn delay and the cooldown), and plays a defeat notice when AnimateEnemyDefeated is called.
 * Respawn choices are sent as networked inputs, MPManualRespawnInput and MPSetAutoRespawnInput.
 * AllowMPInput admits both, and when executed they act on the simulation's mode.
 * CreateModeSpecificGui must run before AnimateEnemyDefeated, which uses its labels without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("ArenaMode")]
class ArenaGameModeManager : PointmatchGameModeManager
{
	/// <summary>
	/// The simulation side is an ArenaSimModeManager, which is what lets SimMode cast Sim.Mode to
	/// that type.
	/// </summary>
	public override SimModeManager CreateSimMode(Simulation.SimRoot sim, GalaxyMap.MapNode mapNode) => new ArenaSimModeManager(sim);

	public new ArenaModeRules Rules => GameApp.Rules.ArenaMode;
	public new ArenaSimModeManager SimMode => (ArenaSimModeManager)Sim.Mode;

	/// <summary>
	/// Holds for games built by ArenaInit.CreateGame, which passes that init to the constructor.
	/// </summary>
	public new ArenaInit Init => (ArenaInit)base.Init;

	public ArenaGameModeManager(GameRoot game, ArenaInit init) : base(game, init) { }
	[GenericConstructor]
	protected ArenaGameModeManager(GenericSerialReader reader) : base(reader) { }

	public override void Update()
	{
		base.Update();

		// Finds the best score among the other players to show the local player's gap to first
		// place.
		if (_aheadBehindLbl is {})
		{
			int localPlayerScore = SimMode.LocalPlayerScore;
			int bestScorePlayerIndex = 0;
			// Starting at int.MinValue lets the first other player's score always replace it.
			int bestScore = int.MinValue;
			int bestScoreCount = 0;
			foreach (var playerIndex in Players)
			{
				if (playerIndex == Game.LocalPlayerIndex)
					continue;

				int score = SimMode.GetPlayerScore(playerIndex);
				if (score > bestScore)
				{
					bestScorePlayerIndex = playerIndex;
					bestScore = score;
					bestScoreCount = 1;
				}
				else if (score == bestScore)
				{
					bestScoreCount++;
				}
			}
			// A tie for the best score names a group instead of one player. For example, if two
			// others both have 10, the count is 2 and the text is MultiplePlayers.
			string playerName = bestScoreCount > 1 ? Strings.GetText($"{GetKeyStringGroup()}/MultiplePlayers") : GetPlayerName(bestScorePlayerIndex);
			// A tie with the local player counts as behind with a gap of 0. For example, with a
			// best of 10 and a local score of 7 the label shows behind by 3; with a local score of
			// 12 it shows first place by 2.
			if (bestScore >= localPlayerScore)
				_aheadBehindLbl.Text = Strings.FormatText($"{GetKeyStringGroup()}/BehindFirstPlaceFmt", bestScore - localPlayerScore, playerName);
			else
				_aheadBehindLbl.Text = Strings.FormatText($"{GetKeyStringGroup()}/AtFirstPlaceFmt", localPlayerScore - bestScore, playerName);
		}

		if (_respawnBtn is {})
		{
			// Hidden while an automatic respawn is pending or once the player is defeated; a pending
			// respawn that is not automatic waits for the player to confirm it here.
			bool respawnPending = SimMode.LocalPlayerRespawnDelayRemaining.HasValue;
			_respawnBtn.SelfActive = !(respawnPending && SimMode.GetPlayerAutoRespawn(Game.LocalPlayerIndex)) && !IsPlayerDefeated(Game.LocalPlayerIndex);
			if (_respawnBtn.SelfActive)
			{
				// Clickable to confirm a pending respawn or when a manual respawn is allowed.
				// Otherwise it shows the cooldown countdown.
				_respawnBtn.SelfInputActive = respawnPending || SimMode.CanLocalPlayerManualRespawn;
				if (_respawnBtn.SelfInputActive)
				{
					_respawnBtn.Text = Strings.GetText($"{GetKeyStringGroup()}/ManualRespawn");
				}
				else
				{
					// The remaining cooldown is divided by the confirmed clock scale and rounded
					// up. For example, 3.2 at scale 2 gives 1.6, shown as 2.
					int countdown = (int) Mathx.Ceiling(SimMode.LocalPlayerManualRespawnCooldownRemaining / (Time) Sim.ClockScale.Confirmed);
					_respawnBtn.Text = Strings.FormatText($"{GetKeyStringGroup()}/ManualRespawnCountdownFmt", countdown);
				}
			}
		}
	}
	/// <summary>
	/// Returns at once while either label is still visible, so a second defeat during the animation
	/// is not shown. The steps run in order: the headline tweens in, the points count up and tween
	/// in, then each fades out in turn.
	/// </summary>
	public async void AnimateEnemyDefeated(int pointsEarned)
	{
		if (_enemyDefeatedLbl.SelfActive || _enemyDefeatedPointsLbl.SelfActive)
			return;

		App.Audio.Play(Rules.EnemyDefeatedSound, AudioGroups.Interface);

		// Score label updates pause while the headline tweens in and resume before the points
		// count up.
		EnableScoreLabelUpdating(false);

		_enemyDefeatedLbl.SelfActive = true;
		await Task.WhenAll(
			_enemyDefeatedLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f),
			_enemyDefeatedLbl.Animator.TweenScaleFrom(new(2, 2), 0.5f));

		EnableScoreLabelUpdating(true);

		_enemyDefeatedPointsLbl.SelfActive = true;
		var task1 = _enemyDefeatedPointsLbl.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f);
		var task2 = _enemyDefeatedPointsLbl.Animator.TweenOffsetFrom(new(0, -25), 0.5f);
		Time startTime = App.Clock.Time;
		Time endTime = startTime + 0.5f;
		// Counts the points up over half a second, one step per draw. For example, 100 points at
		// progress 0.3 show +30.
		while (App.Clock.Time < endTime)
		{
			float progress = Mathx.InverseLerp((float) startTime, (float) endTime, (float) App.Clock.Time);
			int currentPoints = (int) (pointsEarned * progress);
			_enemyDefeatedPointsLbl.Text = $"+{currentPoints}";
			await Sim.UntilDraw();
		}
		// The loop can end before progress reaches 1, so the exact total is written last.
		_enemyDefeatedPointsLbl.Text = $"+{pointsEarned}";
		await Task.WhenAll(task1, task2);

		await Task.WhenAll(
			_enemyDefeatedLbl.Animator.TweenColorTo(Color.TransparentWhite, 1));
		_enemyDefeatedLbl.SelfActive = false;

		await Task.WhenAll(
			_enemyDefeatedPointsLbl.Animator.TweenColorTo(Color.TransparentWhite, 1));
		_enemyDefeatedPointsLbl.SelfActive = false;
	}

	/// <summary>
	/// Self-destruct is refused even if the base would allow it. The two respawn inputs are
	/// admitted whatever the base decides.
	/// </summary>
	public override bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
	{
		if (mpInput is null) throw new ArgumentNullException(nameof(mpInput));

		if (mpInput is MPSelfDestructShipsInput)
			return false;

		return base.AllowMPInput(mpInput, sourcePlayerIndex, sourcePlayerID)
			|| mpInput is MPManualRespawnInput or MPSetAutoRespawnInput;
	}

	protected override PointmatchModeRules GetPointmatchModeRules() => Rules;

	/// <summary>
	/// Prefix for every localized key this mode uses.
	/// </summary>
	protected override string GetKeyStringGroup() => "ArenaMode";

	/// <summary>
	/// These stay null for observers, and Update skips whatever is null.
	/// </summary>
	Label? _aheadBehindLbl;
	Label? _enemyDefeatedLbl, _enemyDefeatedPointsLbl;
	Button? _respawnBtn;

	/// <summary>
	/// Adds the notice of a defeated enemy and its points, shown only while AnimateEnemyDefeated
	/// plays them; players (not observers) also get the gap to first place under the score and the
	/// manual respawn button.
	/// </summary>
	protected override void CreateModeSpecificGui()
	{
		base.CreateModeSpecificGui();

		_enemyDefeatedLbl = new Label
		{
			AnchorRect = AnchorPresets.TopCenter,
			Y = 150,
			Size = new Vector2(400, 40),
			SelfActive = false,
			InputBlockMode = InputBlockMode.None,
			TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/EnemyDefeated"),
			TextRenderer = { FontSize = 32 },
		};
		Game.Gui.RootWidget.AddChild(_enemyDefeatedLbl);

		_enemyDefeatedPointsLbl = new Label
		{
			AnchorRect = AnchorPresets.TopCenter,
			Y = 190,
			Size = new Vector2(400, 36),
			SelfActive = false,
			InputBlockMode = InputBlockMode.None,
			TextRenderer = { FontSize = 24 },
		};
		Game.Gui.RootWidget.AddChild(_enemyDefeatedPointsLbl);

		// Observers get only the defeat notice, not the gap label or the respawn button.
		if (Init.MPPlayers[Game.LocalPlayerIndex].IsObserver)
			return;

		_aheadBehindLbl = new Label
		{
			AnchorRect = AnchorPresets.TopCenter,
			Y = 56,
			Size = new Vector2(400, 28),
			InputBlockMode = InputBlockMode.None,
		};
		Game.Gui.RootWidget.AddChild(_aheadBehindLbl);

		_respawnBtn = new Button
		{
			AnchorRect = AnchorPresets.BottomCenter,
			Y = -190,
			Size = new Vector2(240, 40),
		};
		_respawnBtn.Clicked += OnRespawnClicked;
		Game.Gui.RootWidget.AddChild(_respawnBtn);
		Game.Gui.IndicatorBlockers.Add(_respawnBtn);
	}

	protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
	{
		base.GetScoreboardColumns(columns);

		// Adds a damage-received column with player and team values, shown as a whole number with
		// group separators.
		columns.Add(new(
			Strings.KeyString($"{GetKeyStringGroup()}/Scoreboard/DamageReceived"),
			playerID => SimMode.GetPlayerDamageReceived(GetPlayerIndex(playerID)),
			team => SimMode.GetTeamDamageReceived(team))
		{
			FormatValue = value => ((int) value).ToString("n0")
		});
	}

	async void OnRespawnClicked(object? sender, System.EventArgs e)
	{
		// Confirming a pending respawn destroys nothing, so it asks nothing.
		if (SimMode.LocalPlayerRespawnDelayRemaining.HasValue)
		{
			Game.NetManager.EnqueueInput(new MPSetAutoRespawnInput());
			return;
		}
		// With SuppressConfirmation set, the dialog is skipped.
		bool confirmed = Inputs.General.SuppressConfirmation;
		if (!confirmed)
		{
			var response = await TwoButtonDialog.Show(Strings.GetText($"{GetKeyStringGroup()}/ManualRespawnConfirm"));
			confirmed = response == TwoButtonDialog.DialogResponse.Confirmed;
		}
		// Checked again after the dialog, because the simulation can change while it is awaited.
		if (confirmed && SimMode.CanLocalPlayerManualRespawn)
			Game.NetManager.EnqueueInput(new MPManualRespawnInput());
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("ManualRespawn")]
	class MPManualRespawnInput : MPInput
	{
		/// <summary>
		/// Checked again when executed, so an input that arrives when manual respawn is no longer
		/// allowed does nothing.
		/// </summary>
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			var arena = (ArenaSimModeManager) game.Sim.Mode;
			if (arena.CanPlayerManualRespawn(playerIndex))
				arena.ManualRespawn(playerIndex);
		}
	}

	/// <summary>
	/// The player confirms their pending respawn: it then comes once the respawn delay is over.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("SetAutoRespawn")]
	class MPSetAutoRespawnInput : MPInput
	{
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			((ArenaSimModeManager) game.Sim.Mode).SetPlayerAutoRespawn(playerIndex, true);
		}
	}
}
