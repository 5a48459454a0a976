/*
 * Builds the full-screen game-over overlay for career mode: a centered column holding a large
 * title, a line naming the player's current fame title, and a row of buttons. The overlay fades in
 * from transparent white. Buttons appear only on the host, and each is gated by what the game
 * allows. Every click hands off to the game root, its network manager or the app director.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Timing;

namespace Garvetix.Modes.Career
{
	class GameOverGui : SimpleBox
	{
		readonly GameRoot _game;

		public GameOverGui(GameRoot game)
		{
			// Without this check a null game would first fail at the mode cast further down.
			if (game is null)
				throw new ArgumentNullException(nameof(game));

			_game = game;

			NineSlice.Flags = NineSliceFlags.None;
			AnchorRect = AnchorPresets.Fill;
			InputBlockMode = InputBlockMode.Normal;
			{
				LayoutBox centerBox = new();
				{
					centerBox.NineSlice.Flags = NineSliceFlags.None;
					centerBox.AnchorRect = AnchorPresets.Center;
					centerBox.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
					centerBox.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
					// The box sizes itself to its children, and the 0.5, 0.5 anchor keeps that
					// growth centered.
					centerBox.AutoSize.Anchor = new Vector2(.5f, .5f);
					centerBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
					centerBox.Children.WidgetPadding = new Vector2(20f);
					centerBox.InputBlockMode = InputBlockMode.Normal;
					{
						Label label1 = new();
						label1.TextProvider = Strings.KeyString("CareerMode/GameOver");
						label1.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
						label1.TextRenderer.FontSize = 48;
						label1.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
						label1.TextRenderer.HAlignment = HAlignment.Center;
						label1.TextRenderer.VAlignment = VAlignment.Middle;
						label1.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
						label1.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
						centerBox.AddChild(label1);

						Label label2 = new();
						// The cast requires a career game mode and throws InvalidCastException
						// otherwise. The fame title's text is read once here, so the line shows
						// the title held when the overlay was built.
						string currentFameTitle = ((CareerGameModeManager)game.Mode).GetCurrentFameTitle().NameKey.Text;
						label2.TextProvider = Strings.KeyStringFmt("CareerMode/RememberedAsFmt", currentFameTitle);
						label2.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
						label2.TextRenderer.HAlignment = HAlignment.Center;
						label2.TextRenderer.VAlignment = VAlignment.Middle;
						// Unlike label1, label2 applies XML formatting to its text.
						label2.TextRenderer.XmlFormatting = true;
						label2.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
						label2.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
						centerBox.AddChild(label2);

						LayoutBox buttonsBox = new();
						{
							buttonsBox.NineSlice.Flags = NineSliceFlags.None;
							buttonsBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterTop;
							buttonsBox.Children.WidgetPadding = new Vector2(20f);
							buttonsBox.Children.BorderPadding = new Borders(10f);
							buttonsBox.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
							buttonsBox.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
							buttonsBox.InputBlockMode = InputBlockMode.Normal;
							{
								// Players who are not the host get no buttons at all, only the two
								// labels.
								if (game.NetManager.IsHost)
								{
									if (game.AllowLoadGame)
									{
										Button loadBtn = new(WidgetRules.Instance.FlatButton);
										loadBtn.Size = new Vector2(200, 50);
										loadBtn.TextProvider = Strings.KeyString("GameMenu/LoadGame");
										loadBtn.Clicked += OnLoadClicked;
										buttonsBox.AddChild(loadBtn);

										Button quickLoadBtn = new(WidgetRules.Instance.FlatButton);
										// Quick load stays disabled when there is no last save to
										// load.
										quickLoadBtn.SelfInputActive = game.LastSaveFile != null;
										quickLoadBtn.Size = new Vector2(200, 50);
										quickLoadBtn.TextProvider = Strings.KeyString("CareerMode/LoadLastSave");
										quickLoadBtn.Clicked += OnQuickLoadClicked;
										buttonsBox.AddChild(quickLoadBtn);
									}

									if (game.AllowNewGame)
									{
										Button newGameBtn = new(WidgetRules.Instance.FlatButton);
										newGameBtn.Size = new Vector2(200, 50);
										newGameBtn.TextProvider = Strings.KeyString("GameMenu/NewGame");
										newGameBtn.Clicked += OnNewGameClicked;
										buttonsBox.AddChild(newGameBtn);
									}

									if (game.NetManager.AllowAbortGame)
									{
										Button abortBtn = new(WidgetRules.Instance.FlatButton);
										abortBtn.Size = new Vector2(200, 50);
										abortBtn.TextProvider = Strings.KeyString("GameMenu/Abort");
										abortBtn.Clicked += OnAbortClicked;
										buttonsBox.AddChild(abortBtn);
									}

									// Quit is the one button that every host sees.
									Button quitBtn = new(WidgetRules.Instance.FlatButton);
									quitBtn.Size = new Vector2(200, 50);
									quitBtn.TextProvider = Strings.KeyString("GameMenu/QuitToMenu");
									quitBtn.Clicked += OnQuitClicked;
									buttonsBox.AddChild(quitBtn);
								}
							}
							centerBox.AddChild(buttonsBox);
						}
					}
					AddChild(centerBox);
				}
				Components.Add(WidgetFader.ShowWhenMapHidden(game, true, true));
			}
			// Fades the overlay in from transparent white over a duration of 2, on an ease-out
			// curve.
			Animator.TweenColorFrom(Color.TransparentWhite, 2f, Mathx.EaseOut, false);
		}

		void OnLoadClicked(object sender, EventArgs e) => _game.PromptToLoad();
		void OnQuickLoadClicked(object sender, EventArgs e) => _game.QuickLoad();
		void OnNewGameClicked(object sender, EventArgs e) => _game.PromptNewGame();
		/// <summary>
		/// Quit pops this game's state from the app director, while abort goes through the network
		/// manager.
		/// </summary>
		void OnQuitClicked(object sender, EventArgs e) => App.Director.PopState(_game);
		void OnAbortClicked(object sender, EventArgs e) => _game.NetManager.Abort();
	}
}
