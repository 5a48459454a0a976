/*
 * Runs the title menu as a director state: a background scene with a logo ship, a column of menu
 * buttons, and a news corner fed by NewsChecker. Pushed subscribes to news updates, and Popped
 * unsubscribes and disposes the background, so the two must stay paired. After a delayed push the
 * logo ship jumps in. Each activation rechecks whether a saved game exists and whether alerts are
 * shown. Update reads input every frame to cycle backgrounds by replacing the whole screen, toggle
 * the UI, replay the jump or start a load.
 */
using Garvetix.Backgrounds;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.News;
using Garvetix.Ships;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

namespace Garvetix.Gui {
	internal class TitleScreen : GuiRoot {
		/// <summary>
		/// Clock scale applied to the background simulation while an FTL animation plays; normal
		/// speed, 1, is restored afterwards.
		/// </summary>
		private const float FTL_JUMP_SPEED = 0.65f;

		/// <summary>
		/// Kept so ActivatedDelayed can hide Continue when no last saved game is found.
		/// </summary>
		private readonly ImageButton _continueGameBtn;
		private readonly ImageButton _newsBtn;
		/// <summary>
		/// Rebuilt by OnNewsUpdated and shown only when Settings.ShowNewsAlerts is set.
		/// </summary>
		private readonly LayoutBox _alertsBox;
		private readonly SimpleToggle _uiToggle;

		public MenuRules Rules => GameApp.Rules.Menus;
		public MenuBackground Background { get; }

		/// <summary>
		/// Builds the menu over the background chosen in the settings (MainMenuBackgroundIndex, wrapped
		/// into the rules' list) with the logo ship: a column of the menu's buttons on the left, the
		/// news button and the news alerts at the top right. The UI toggle shows or hides both.
		/// </summary>
		public TitleScreen() : base(null, true) {
			AutoClear = false;
			MenuBackgroundRules bgRules = Rules.MainMenuBackgrounds[Mathx.Wrap(Settings.MainMenuBackgroundIndex, Rules.MainMenuBackgrounds.Length)];
			// The key takes a new random 64-bit value on each construction, so every rebuilt
			// screen, including those made while cycling backgrounds in Update, gets a newly
			// seeded background.
			Background = new MenuBackground(new BackgroundKey(bgRules.BackgroundStyle, App.Rand.UInt64()),
				bgRules.LightSource, bgRules.Planet, Rules.LogoShip);
			AddChild(Background);

			// The tooltip label is registered both as a drop target and as ToolTipDisplay.
			var toolTipLayer = new ToolTipLabel();
			AddDropTarget(toolTipLayer);
			ToolTipDisplay = toolTipLayer;

			// Stretched down the left edge, 40 in and 320 wide; its height fits its buttons around
			// a vertical anchor of 0.5.
			var menuBox = new LayoutBox {
				NineSlice = { Flags = NineSliceFlags.None }, AnchorRect = AnchorPresets.LeftStretch, Left = 40, Width = 320,
				AutoSize = { AutoHeightMode = AutoSizeMode.FitWidget, Anchor = new Vector2(0, 0.5f) },
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom, WidgetPadding = new Vector2(7) }
			};
			AddChild(menuBox);

			// Creates an icon button sized to its caption, with text from the localization key,
			// wires the click and appends it to menuBox, so the call order below is the
			// top-to-bottom order of the menu.
			ImageButton AddMenuButton(ISprite icon, string key, EventHandler<EventArgs> onClicked) {
				var button = new ImageButton(icon, WidgetRules.Instance.MainMenuIconButton) {
					AutoSize = { AutoWidthMode = AutoSizeMode.Captions },
					TextProvider = Strings.KeyString(key)
				};
				button.Clicked += onClicked;
				menuBox.AddChild(button);
				return button;
			}

			// Only Continue is stored, because its visibility depends on whether a save exists.
			_continueGameBtn = AddMenuButton(Rules.ContinueGameIcon, "TitleScreen/Continue", LoadLastSavedGame);
			AddMenuButton(Rules.NewGameIcon, "TitleScreen/NewGame", OnNewGameClicked);
			AddMenuButton(Rules.LoadGameIcon, "TitleScreen/LoadGame", OnLoadGameClicked);
			AddMenuButton(Rules.MultiplayerIcon, "TitleScreen/Multiplayer", OnMultiplayerClicked);
			AddMenuButton(Rules.ShipLibraryIcon, "TitleScreen/ShipLibrary", OnShipLibraryClicked);
			AddMenuButton(Rules.ModsIcon, "TitleScreen/Mods", OnModsClicked);
			AddMenuButton(Rules.SettingsIcon, "TitleScreen/Settings", OnSettingsClicked);
			AddMenuButton(Rules.CodexIcon, "TitleScreen/Codex", OnCodexClicked);
			AddMenuButton(Rules.FeedbackIcon, "TitleScreen/Feedback", OnFeedbackClicked);
			AddMenuButton(Rules.CreditsIcon, "TitleScreen/Credits", OnCreditsClicked);
			AddMenuButton(Rules.ExitIcon, "TitleScreen/Exit", OnExitClicked);

			// Anchored top right at x -420 with width 400, so its right edge sits 20 in from the
			// screen edge, matching the 20 down from the top.
			var newsBox = new LayoutBox {
				NineSlice = { Flags = NineSliceFlags.None }, AnchorRect = AnchorPresets.TopRight, Location = new Vector2(-420, 20), Width = 400,
				AutoSize = { AutoHeightMode = AutoSizeMode.FitWidget },
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom, WidgetPadding = new Vector2(7) }
			};
			AddChild(newsBox);

			// Hidden until news has been downloaded; OnNewsUpdated shows it and counts the unread
			// articles.
			_newsBtn = new ImageButton(Rules.NewsIcon, WidgetRules.Instance.MainMenuIconButton) {
				AutoSize = { AutoWidthMode = AutoSizeMode.Captions },
				TextProvider = Strings.KeyString("TitleScreen/News"),
				SelfActive = false
			};
			_newsBtn.Clicked += OnNewsClicked;
			newsBox.AddChild(_newsBtn);

			// Alerts stack under the news button inside newsBox.
			_alertsBox = new LayoutBox {
				NineSlice = { Flags = NineSliceFlags.None },
				AutoSize = { AutoHeightMode = AutoSizeMode.FitWidget },
				Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom, WidgetPadding = new Vector2(7) }
			};
			newsBox.AddChild(_alertsBox);

			// Starts on; Update flips it on the ToggleUI input.
			_uiToggle = new SimpleToggle(true);
			RootWidget.ComponentToggles[menuBox] = _uiToggle;
			RootWidget.ComponentToggles[newsBox] = _uiToggle;
		}

		#region StateMachine
		/// <summary>
		/// Subscribes so news arriving after the push updates the button. A missing Steam only
		/// brings up a notice and does not block the menu.
		/// </summary>
		protected override void Pushed() {
			NewsChecker.NewsUpdated += OnNewsUpdated;
			if (!Steam.IsInitialized) {
				OneButtonDialog.Show(Strings.GetText("Misc/SteamNotInitialized"));
			}
		}
		/// <summary>
		/// async void, so the jump-in does not hold up the push; crew population and
		/// InitializeToMax run only after the animation finishes.
		/// </summary>
		protected override async void PushedDelayed() {
			if (Background.LogoShip is not null) {
				await AnimateJumpIn();
				Background.LogoShip.Crew.AdjustCrewPopulation();
				Background.LogoShip.InitializeToMax(true, true);
			}
		}
		/// <summary>
		/// Undoes the subscription from Pushed, so a popped screen stops receiving news updates,
		/// and disposes the background built in the constructor.
		/// </summary>
		protected override void Popped() {
			NewsChecker.NewsUpdated -= OnNewsUpdated;
			Background.Dispose();
		}
		/// <summary>
		/// Runs on each activation, so returning from a game or dialog refreshes Continue's
		/// visibility and the alerts setting.
		/// </summary>
		protected override void ActivatedDelayed() {
			base.ActivatedDelayed();

			_alertsBox.SelfActive = Settings.ShowNewsAlerts;
			_continueGameBtn.SelfActive = GameRoot.GetLastSavedGame() != null;
		}
		#endregion StateMachine

		#region Button Handlers
		private static void OnNewGameClicked(object sender, EventArgs e) {
			App.Director.PushState(new NewGameDialog(false));
		}
		/// <summary>
		/// Either await can come back empty: a cancelled dialog gives no filename and a failed load
		/// gives no GameRoot, and then nothing is pushed. After a push, the clock's elapsed time
		/// for this frame is reset.
		/// </summary>
		private static async void OnLoadGameClicked(object sender, EventArgs e) {
			if (await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load) is string filename) {
				if (await GameRoot.TryLoadAsync(filename, SPManager.Create) is GameRoot game) {
					App.Director.PushState(game);
					App.Clock.ResetThisFrameElapsedTime();
				}
			}
		}
		/// <summary>
		/// Refuses when the CPU lacks SSE2. An exception from networking setup is logged in full
		/// and its message is shown. The lobby, which reuses this screen's background, is created
		/// only if setup did not throw.
		/// </summary>
		private void OnMultiplayerClicked(object sender, EventArgs e) {
			if (!Sse2.IsSupported) {
				OneButtonDialog.Show(Strings.GetText("Multiplayer/CpuNotSupported"));
				return;
			}

			bool failed = true;
			try {
				GameApp.InitializeNetworking();
				failed = false;
			} catch (Exception ex) {
				Logger.Log(ex.ToString());
				OneButtonDialog.Show(Strings.FormatText("Multiplayer/ErrorInitializingFmt", ex.Message));
			}

			if (!failed) {
				var dialog = LobbyScreen.CreateDefault(Background);
				App.Director.PushState(dialog);
			}
		}
		private async void OnExitClicked(object sender, EventArgs e) {
			// Skips confirmation when exactly one of SuppressConfirmation and developer mode
			// holds. For example, suppress on with developer mode off gives true, so no dialog
			// appears; both on gives false, so the dialog is shown.
			bool clickedYes = Inputs.General.SuppressConfirmation ^ GameApp.IsDeveloperMode;
			if (!clickedYes) {
				clickedYes = (await TwoButtonDialog.Show(Strings.GetText("TitleScreen/ConfirmExitGame"),
					Strings.GetText("Misc/Yes"), Strings.GetText("Misc/No"))) ==
					TwoButtonDialog.DialogResponse.YesButton;
			}

			if (clickedYes) {
				// Blocks further menu input while the exit plays out.
				RootWidget.SelfInputActive = false;

				// Iterates a copy of InSpace so killing crew does not disturb enumeration of the
				// live collection.
				foreach (var crew in new List<SpaceCrew>(Background.Sim.Crew.InSpace)) {
					crew.Soul.Kill(DeathCause.LostInSpace);
				}

				// The jump-out plays only when confirmation is not suppressed, a logo ship exists
				// and no FTL animation is running; otherwise the app exits at once.
				if (!(bool)Inputs.General.SuppressConfirmation && Background.LogoShip is not null &&
						!Background.LogoShip.Renderer.IsDoingFtlAnimation) {
					await AnimateJumpOut();
				}
				GameApp.UserExit();
			}
		}
		private static void OnSettingsClicked(object sender, EventArgs e) {
			App.Director.PushState(new SettingsConfig.SettingsDialog());
		}
		private static void OnModsClicked(object sender, EventArgs e) {
			App.Director.PushState(new ModsDialog());
		}
		private static void OnShipLibraryClicked(object sender, EventArgs e) {
			ShipLibraryDialog.Show(ShipDialogMode.PlayTest);
		}
		private static void OnCodexClicked(object sender, EventArgs e) {
			App.Director.PushState(new Codex.CodexDialog());
		}
		private static void OnCreditsClicked(object sender, EventArgs e) {
			App.Director.PushState(new CreditsMenu());
		}
		private static void OnFeedbackClicked(object sender, EventArgs e) {
			App.Director.PushState(new FeedbackDialog());
		}
		private static void OnNewsClicked(object sender, EventArgs e) {
			// Opens only the unread articles if there are any, otherwise all of them.
			if (NewsChecker.Articles.Any(a => a.IsUnread)) {
				App.Director.PushState(new NewsDialog(NewsChecker.Articles.Where(a => a.IsUnread)));
			} else {
				App.Director.PushState(new NewsDialog(NewsChecker.Articles));
			}
		}
		/// <summary>
		/// The caption carries the unread count, so 3 unread formats NewsFmt with 3 and 0 restores
		/// the plain caption. Alerts are rebuilt from scratch, skipping hidden ones, so repeated
		/// updates never duplicate rows.
		/// </summary>
		private void OnNewsUpdated(object sender, EventArgs e) {
			_newsBtn.SelfActive = NewsChecker.Articles.Count > 0;

			int numUnread = NewsChecker.Articles.Count(a => a.IsUnread);
			if (numUnread > 0) {
				_newsBtn.TextProvider = Strings.KeyStringFmt("TitleScreen/NewsFmt", numUnread);
			} else {
				_newsBtn.TextProvider = Strings.KeyString("TitleScreen/News");
			}

			_alertsBox.Children.Clear();
			foreach (var alert in NewsChecker.Alerts) {
				if (!alert.IsHidden) {
					_alertsBox.AddChild(new NewsAlertItem(alert));
				}
			}
		}

		/// <summary>
		/// Panning steps the saved background index by one with wrap-around and swaps in a fresh
		/// TitleScreen, because the background is chosen only in the constructor.
		/// </summary>
		protected override void Update(Action updateParent) {
			if (Inputs.View.PanLeft.WasPressed) {
				Settings.MainMenuBackgroundIndex = Mathx.Wrap(Settings.MainMenuBackgroundIndex - 1, Rules.MainMenuBackgrounds.Length);
				App.Director.SwitchState(new TitleScreen());
			} else if (Inputs.View.PanRight.WasPressed) {
				Settings.MainMenuBackgroundIndex = Mathx.Wrap(Settings.MainMenuBackgroundIndex + 1, Rules.MainMenuBackgrounds.Length);
				App.Director.SwitchState(new TitleScreen());
			}

			if (Inputs.View.ToggleInteriors.WasPressed) {
				Background.ShowLogoShipRoof = !Background.ShowLogoShipRoof;
			}

			if (Inputs.Game.ToggleUI.WasPressed) {
				_uiToggle.IsOn = !_uiToggle.IsOn;
			}

			// Not awaited; the IsDoingFtlAnimation check keeps a press from starting a new jump
			// while the renderer reports one running.
			if (Inputs.Game.DoFtlJump.WasPressed && Background.LogoShip is not null && !Background.LogoShip.Renderer.IsDoingFtlAnimation) {
				AnimateJumpOutIn();
			}

			// QuickLoad takes precedence over Load in the same frame.
			if (Inputs.Game.QuickLoad.WasPressed) {
				LoadLastSavedGame(null, null);
			} else if (Inputs.Game.Load) {
				OnLoadGameClicked(null, null);
			}
		}
		/// <summary>
		/// Shared by the Continue button and QuickLoad. Does nothing if no last save exists or the
		/// mod prompt returns false; otherwise it loads and pushes like OnLoadGameClicked.
		/// </summary>
		private static async void LoadLastSavedGame(object sender, EventArgs eventArgs) {
			if (GameRoot.GetLastSavedGame() is string latestFilename) {
				if (await LoadSaveGameDialog.PromptForModsSync(latestFilename)) {
					if (await GameRoot.TryLoadAsync(latestFilename, SPManager.Create) is GameRoot game) {
						App.Director.PushState(game);
						App.Clock.ResetThisFrameElapsedTime();
					}
				}
			}
		}
		#endregion Button Handlers

		#region News Alert Box
		/// <summary>
		/// One dismissable alert row: a left-aligned, XML-formatted button that opens the alert,
		/// with a docked close button.
		/// </summary>
		private class NewsAlertItem : LayoutBox {
			private readonly NewsAlert _alert;

			public NewsAlertItem(NewsAlert alert) {
				if (alert is null) {
					throw new ArgumentNullException(nameof(alert));
				}
				_alert = alert;
				NineSlice.Flags = NineSliceFlags.None;
				AutoSize.AutoWidthMode = AutoSizeMode.FitWidget;
				AutoSize.AutoHeightMode = AutoSizeMode.FitWidget;

				var linkBtn = new Button(WidgetRules.Instance.GoodButton) {
					Text = alert.Text,
				};
				// The same 32-unit border is added to bleed and padding in all four states, so the
				// button's frame matches whichever state it is in.
				linkBtn.StateNormalNineSlice.Bleed += new Borders(0, 0, 32, 0);
				linkBtn.StateNormalNineSlice.ProvidedRectPadding += new Borders(0, 0, 32, 0);
				linkBtn.StateHighlightedNineSlice.Bleed += new Borders(0, 0, 32, 0);
				linkBtn.StateHighlightedNineSlice.ProvidedRectPadding += new Borders(0, 0, 32, 0);
				linkBtn.StatePressedNineSlice.Bleed += new Borders(0, 0, 32, 0);
				linkBtn.StatePressedNineSlice.ProvidedRectPadding += new Borders(0, 0, 32, 0);
				linkBtn.StateDisabledNineSlice.Bleed += new Borders(0, 0, 32, 0);
				linkBtn.StateDisabledNineSlice.ProvidedRectPadding += new Borders(0, 0, 32, 0);

				linkBtn.StateNormalTextRenderer.XmlFormatting = true;
				linkBtn.StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
				linkBtn.StateHighlightedTextRenderer.XmlFormatting = true;
				linkBtn.StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
				linkBtn.StatePressedTextRenderer.XmlFormatting = true;
				linkBtn.StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
				linkBtn.StateDisabledTextRenderer.XmlFormatting = true;
				linkBtn.StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;

				linkBtn.AutoSize.AutoWidthMode = AutoSizeMode.FitWidget;
				linkBtn.AutoSize.AutoHeightMode = AutoSizeMode.FitWidget;
				linkBtn.AutoSize.WidthPadding = 6;
				linkBtn.AutoSize.HeightPadding = 6;
				linkBtn.Clicked += OnLinkBtnClicked;
				AddChild(linkBtn);

				var closeBtn = new ImageButton(WindowBox.Default.CloseButton);
				closeBtn.Clicked += OnHideClicked;
				DockedChildren.Add(closeBtn);

				// Moves Children to just before DockedChildren in the component order; removing it
				// first keeps IndexOf from counting its old slot.
				Components.Remove(Children);
				Components.Insert(Components.IndexOf(DockedChildren), Children);
			}
			private void OnLinkBtnClicked(object sender, EventArgs e) {
				_alert.OpenAlert();
			}
			/// <summary>
			/// Hides the row only after Yes, and records the alert's ID in
			/// Settings.HiddenNewsAlerts.
			/// </summary>
			private async void OnHideClicked(object sender, EventArgs e) {
				var result = await TwoButtonDialog.Show(Strings.GetText("TitleScreen/ConfirmHideAlert"));
				if (result == TwoButtonDialog.DialogResponse.YesButton) {
					SelfActive = false;
					Settings.HiddenNewsAlerts.Add(_alert.ID);
				}
			}
		}
		#endregion News Alert Box

		#region CloseUp Anims
		/// <summary>
		/// Slows both the simulation's ClockScale and its clock to FTL_JUMP_SPEED for the
		/// animation, then sets both back to 1; the two are always changed together.
		/// </summary>
		private async Task AnimateJumpIn() {
			if (Background.LogoShip is not null) {
				Background.Sim.ClockScale = new MPValue<float>(FTL_JUMP_SPEED);
				Background.Sim.Clock.ScaleFactor = FTL_JUMP_SPEED;
				Background.LogoShip.OnBeforeFtlJump();
				await Background.LogoShip.Renderer.AnimateFtlJumpIn(Background.LogoShip.FlightDirection);
				Background.Sim.ClockScale = new MPValue<float>(1);
				Background.Sim.Clock.ScaleFactor = 1;
			}
		}
		private async Task AnimateJumpOut() {
			if (Background.LogoShip is not null) {
				Background.Sim.ClockScale = new MPValue<float>(FTL_JUMP_SPEED);
				Background.Sim.Clock.ScaleFactor = FTL_JUMP_SPEED;
				Background.LogoShip.OnBeforeFtlJump();
				await Background.LogoShip.Renderer.AnimateFtlJumpOut(Background.LogoShip.FlightDirection);
				Background.Sim.ClockScale = new MPValue<float>(1);
				Background.Sim.Clock.ScaleFactor = 1;
			}
		}
		/// <summary>
		/// Jumps out, then back in, one after the other; started by the DoFtlJump input.
		/// </summary>
		private async Task AnimateJumpOutIn() {
			await AnimateJumpOut();
			await AnimateJumpIn();
		}
		#endregion CloseUp Anims
	}
}
