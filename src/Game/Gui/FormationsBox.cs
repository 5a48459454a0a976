/*
 * Builds a popout panel for ship formations. It holds one icon button per built-in formation, a
 * cancel button, and an expander toggle that reveals a row of custom formation slots, each with
 * use, save and delete buttons. Clicks turn the currently selected command-executable ships into
 * network inputs queued through NetManager. The custom slots read and write
 * LocalPlayerMemory.CustomFormations, keyed by slot index. Handlers registered with
 * BeforeInputWhileActive recompute which buttons are enabled every frame while the panel is
 * active, and a tween trigger fades and scales the panel with its active state.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Formations;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using Halfling.Timing;
using System;
using System.Linq;

namespace Garvetix.Game.Gui
{
	class FormationsBox : LayoutBox
	{
		readonly GameRoot _game;

		public FormationsBox(GameRoot game, GameGui gameGui)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));
			if (gameGui == null) throw new ArgumentNullException(nameof(gameGui));

			_game = game;

			// The panel sizes itself to its tiled children, limited to the GUI's scaled bounds.
			AutoSize.AutoWidthMode = AutoSizeMode.IncludeWithBounds;
			AutoSize.AutoHeightMode = AutoSizeMode.IncludeWithBounds;
			AutoSize.Bounds = gameGui.ScaledBoundsProvider;
			Children.LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(10, 10);

			ToolTipDisplay = gameGui.ToolTipLabelAbove;

			var popoutConnector = new Image(WidgetRules.Instance.PopoutConnector);
			Components.Add(new WidgetSingleChild<Image>(this, popoutConnector));

			for (var i = 0; i < GameApp.Rules.Formations.Length; ++i)
			{
				var formation = GameApp.Rules.Formations[i];
				var btn = new ImageButton(formation.Icon);
				btn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
				btn.Size = new Vector2(50, 50);
				// The loop variable is copied so that each tooltip and click closure keeps its own
				// formation index.
				int index = i;
				btn.ToolTips.TextProvider = new ReloadableFuncString(() =>
				{
					// Formations past the end of the hotkey list get a tooltip without a hotkey.
					var input = index < Inputs.Formations.MakeFormation.Length ? Inputs.Formations.MakeFormation[index] : null;
					if (input != null)
						return Strings.FormatText("Formations/NameHotkeyTipFmt", formation.NameKey, input);
					else
						return Strings.FormatText("Formations/NameTipFmt", formation.NameKey);
				});
				AddChild(btn);

				btn.Clicked += (a, b) =>
				{
					// Holding the invert key flips the setting. With avoidance enabled, the value
					// is true when the key is not held and false when it is.
					var invertCollision = (bool) Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;
					var formationInput =
						formation.MakeFormationInput(_game.Sim.PlayerInput.SelectedCommandExecutableShips, invertCollision, true);
					_game.NetManager.EnqueueInput(formationInput);
				};
			}


			var cancelBtn = new ImageButton(gameGui.Rules.CancelFormationIcon);
			cancelBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			cancelBtn.Size = new Vector2(50, 50);
			cancelBtn.ToolTips.TextProvider = Strings.KeyString("Formations/CancelTip");
			cancelBtn.Clicked += OnCancelClicked;
			cancelBtn.BeforeInputWhileActive((a, b) =>
			{
				// Cancel is enabled only when at least one selected ship is currently showing a
				// formation follow command. Otherwise the icon switches to the disabled shader.
				cancelBtn.SelfInputActive = _game.Sim.PlayerInput.SelectedShips.Any(s => s.Commands.CurDisplayedCommand is FollowCommand {IsFormation: true});
				cancelBtn.ImageSprite.Shader = cancelBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
			});
			AddChild(cancelBtn);

			var formationToggle = new ToggleButton(WidgetRules.Instance.HorizontalExpanderButton);
			formationToggle.Size = new Vector2(32, 50);
			formationToggle.ToolTips.TextProvider = Strings.KeyString("Formations/CustomFormationsTip");
			AddChild(formationToggle);

			var customFormationsBox = new LayoutBox();
			customFormationsBox.NineSlice.Flags = NineSliceFlags.None;
			customFormationsBox.AutoSize.AutoWidthMode = AutoSizeMode.IncludeWithBounds;
			customFormationsBox.Height = 70;
			customFormationsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			customFormationsBox.Children.WidgetPadding = new Vector2(10, 10);
			customFormationsBox.Children.ClipChildren = false;
			// The custom slot row is gated on the expander toggle's selection state.
			customFormationsBox.ComponentToggles[customFormationsBox] = new SelectionStateToggle(formationToggle.SelectionController, true);
			AddChild(customFormationsBox);

			for (var i = 0; i < GameApp.Rules.CustomFormations.Length; ++i)
			{
				int index = i;
				var formation = GameApp.Rules.CustomFormations[i];
				var formContainer = new SimpleBox();
				formContainer.NineSlice.Flags = NineSliceFlags.None;
				formContainer.Size = new Vector2(50, 70);
				formContainer.Children.ClipChildren = false;
				customFormationsBox.AddChild(formContainer);

				var btn = new Button(WidgetRules.Instance.SquareButton);
				// The use button sits below a 20-unit strip. Save and delete share that same
				// strip, and the slot handler further down makes only one of them active at a
				// time.
				btn.Rect = new Rect(0, 20, 50, 50);
				btn.TextProvider = formation.LetterKey;
				btn.StateNormalTextRenderer.FontSize = 32;
				btn.StateHighlightedTextRenderer.FontSize = 32;
				btn.StatePressedTextRenderer.FontSize = 32;
				btn.StateDisabledTextRenderer.FontSize = 32;
				btn.ToolTips.TextProvider = new ReloadableFuncString(() =>
				{
					// Custom slot hotkeys follow the built-in ones in MakeFormation. With 6
					// built-in formations, custom slot 0 uses hotkey index 6. Primary is shown, or
					// Secondary if there is no Primary.
					int globalInputIndex = index + GameApp.Rules.Formations.Length;
					var input = globalInputIndex < Inputs.Formations.MakeFormation.Length
						? Inputs.Formations.MakeFormation[globalInputIndex].Primary ?? Inputs.Formations.MakeFormation[globalInputIndex].Secondary
						: null;
					if (input != null)
						return Strings.FormatText("Formations/NameHotkeyTipFmt", formation.NameKey, input);
					else
						return Strings.FormatText("Formations/NameTipFmt", formation.NameKey);
				});
				// An empty slot disables the button, so the same tooltip text is reused for the
				// disabled state.
				btn.ToolTips.InputDisabledTextProvider = btn.ToolTips.TextProvider;
				formContainer.AddChild(btn);

				btn.Clicked += (a, b) =>
				{
					// Reached only when the slot holds a formation, because the button's input is
					// enabled only while ContainsKey(index) is true.
					var customFormation = _game.LocalPlayerMemory.CustomFormations[index];
					var invertCollision = (bool) Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance;
					var formationInput =
						customFormation.MakeFormationInput(_game.Sim.PlayerInput.SelectedCommandExecutableShips, invertCollision, true);
					_game.NetManager.EnqueueInput(formationInput);
				};

				var saveBtn = new Button();
				saveBtn.Rect = new Rect(0, 0, 50, 20);
				saveBtn.TextProvider = Strings.KeyString("Formations/Save");
				saveBtn.ToolTips.TextProvider = Strings.KeyString("Formations/SaveTip");
				saveBtn.StateNormalTextRenderer.FontSize = 12;
				saveBtn.StateHighlightedTextRenderer.FontSize = 12;
				saveBtn.StatePressedTextRenderer.FontSize = 12;
				saveBtn.StateDisabledTextRenderer.FontSize = 12;
				formContainer.AddChild(saveBtn);

				saveBtn.Clicked += (a, b) =>
				{
					// Saving first orders the selection into an ad hoc formation and then records
					// that layout in the slot. If CreateFrom returns null, the commands are still
					// sent but nothing is stored.
					var orderMeCommands = new MPEnqueueCommandsInput(false, false);
					var factionCommands = FollowCommand.CreateAdHocFormationCommands(_game.Sim.PlayerInput.SelectedCommandExecutableShips, false, false, true);
					foreach (var c in factionCommands)
						orderMeCommands.Commands.Add(c);
					_game.NetManager.EnqueueInput(orderMeCommands);

					var customFormation = CustomFormation.CreateFrom(_game.Sim.PlayerInput.SelectedCommandExecutableShips);
					if (customFormation != null)
						_game.LocalPlayerMemory.CustomFormations.Add(index, customFormation);
				};

				var deleteBtn = new Button();
				deleteBtn.Rect = new Rect(0, 0, 50, 20);
				deleteBtn.TextProvider = Strings.KeyString("Formations/Delete");
				deleteBtn.ToolTips.TextProvider = Strings.KeyString("Formations/DeleteTip");
				deleteBtn.StateNormalTextRenderer.FontSize = 12;
				deleteBtn.StateHighlightedTextRenderer.FontSize = 12;
				deleteBtn.StatePressedTextRenderer.FontSize = 12;
				deleteBtn.StateDisabledTextRenderer.FontSize = 12;
				formContainer.AddChild(deleteBtn);

				deleteBtn.Clicked += (a, b) =>
				{
					_game.LocalPlayerMemory.CustomFormations.Remove(index);
				};

				// Registered on the panel itself, once per slot. While the panel is active, this
				// keeps the use button enabled, and the save or delete button visible, to match
				// whether the slot is filled.
				this.BeforeInputWhileActive((a, b) =>
				{
					bool hasCustomFormation = _game.LocalPlayerMemory.CustomFormations.ContainsKey(index);
					btn.SelfInputActive = hasCustomFormation;
					saveBtn.SelfActive = !hasCustomFormation;
					deleteBtn.SelfActive = hasCustomFormation;
				});
			}

			// Anchoring at the bottom-left makes the scale tween shrink toward that corner.
			RenderSettings.TransformAnchor = new Vector2(0, 1);
			Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
			{
				// Both influencers use 1 − weight, so at weight 0 (inactive) the panel is fully
				// transparent and scaled to zero, and at full weight it is unaffected.
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc(), true));
				widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(0, 0), () => 1 - weightFunc(), true));
			}) {InTime = 0.1f, OutTime = 0.1f, DontAnimateAtFull = true});

			WidgetRules.AddBlur(this);
		}

		/// <summary>
		/// Clears each selected ship's commands and queues replacements. Formation followers either
		/// take over the leader's attack or move to their formation spots, and every other ship
		/// gets clones of its displayed commands with fresh local IDs. The clear input is enqueued
		/// before the replacements.
		/// </summary>
		void OnCancelClicked(object sender, EventArgs e)
		{
			var mpInput = new MPMultiInput();
			var enqueueInput = new MPEnqueueCommandsInput(true, false);
			foreach (var ship in _game.Sim.PlayerInput.SelectedShips)
			{
				mpInput.SubInputs.Add(MPRemoveCommandInput.ClearCommands(ship, true));
				switch (ship.Commands.CurDisplayedCommand)
				{
					case FollowCommand {IsFormation: true} followCmd:
						var leadShip = followCmd.GetLeadShipDisplayed();
						// The attack is copied only if the leader's target is still valid and this
						// ship can attack it. Otherwise the ship moves to its formation
						// destinations.
						if (leadShip.Commands.CurDisplayedCommand is AttackCommand attackCmd && attackCmd.IsValid() && attackCmd.Target.CanBeAttackedBy(ship))
						{
							var newAttack = new AttackCommand(ship,
								ship.Commands.AllocLocalCommandID(),
								attackCmd.Target,
								followCmd.CollisionAvoidance,
								isTentative: false,
								isConfirmed: false,
								waitForCrew: followCmd.WaitForCrew);
							enqueueInput.Commands.Add(newAttack);
						}
						else
						{
							// Pooled list, returned when the block ends.
							using var movePnts = TempList<(Vector2 deployment, Direction facing, Time movePriority, Color visualColor)>.Alloc();
							followCmd.GetWorldDestinations(movePnts, ship.WorldCenter);
							// With no destinations, the ship is left with no replacement commands
							// after the clear.
							if (movePnts.Count > 0)
							{
								for (int i = 0; i <  movePnts.Count; i++)
								{
									var destination = movePnts[i].deployment;
									var newMove = new MoveCommand(ship, ship.Commands.AllocLocalCommandID(), destination, null, followCmd.CollisionAvoidance, isTentative: false, waitForCrew: followCmd.WaitForCrew);
									enqueueInput.Commands.Add(newMove);
								}
							}
						}

						break;
					default:
						foreach (var c in ship.Commands.DisplayedCommands)
						{
							enqueueInput.Commands.Add(c.Clone(c.Ship.Commands.AllocLocalCommandID()));
						}
						break;
				}
			}

			_game.NetManager.EnqueueInput(mpInput);

			// When enabled, arrival times of the replacement commands are aligned before they are
			// sent.
			if (Settings.EnableArrivalMatching)
				enqueueInput.MatchArrivalTimes();

			_game.NetManager.EnqueueInput(enqueueInput);
		}
	}
}
