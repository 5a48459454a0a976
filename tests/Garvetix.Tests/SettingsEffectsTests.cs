using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Ships;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// The Settings dialog's settings that act on the game: each changed in the dialog, opened from the pause menu
	/// of a play-tested Gunboat, and read back from the game's sound, colours, camera and the rest.
	/// </summary>
	public class SettingsEffectsTests : IClassFixture<CombatFixture>
	{
		readonly GameFixture _game;
		readonly Ship _ship;

		public SettingsEffectsTests(CombatFixture fixture)
		{
			_game = fixture.Game;
			_ship = _game.Run(() => Root.Sim.Ships.First());
			// The creative menu's Play As makes the game the first player's, whose enemies the others are.
			if (_game.Run(() => Root.LocalPlayerIndex) != 0)
				_game.Run(() => CreativeToolsTests.ClickSubMenuItem(CreativeToolsTests.OpenMainMenu(), "CreativeMode/PlayAs", "Player 1"));
			_game.WaitFor(() => Root.LocalPlayerIndex == 0);
		}

		static GameRoot Root => Hud.Root;

		static Widget Top => ((GuiRoot)App.Director.PeekState()!).RootWidget;

		/// <summary>Esc, Settings, the tab: the change made there (on the game's thread), then Okay (keeping a new display) and Resume.</summary>
		internal static void ChangeInGame(GameFixture game, string tab, Action change)
		{
			game.Run(() => { Root.Gui.StateSelectionManager.ClearSelected(); Root.Gui.ShipGui.CloseOpenToolboxes(); });
			// Esc closes a menu left open first.
			for (int i = 0; i < 3 && !game.Run(() => App.Director.PeekState() is GameMenu); i++)
				Hud.Press(game, ViKey.Escape);
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
			game.Run(() => TestWidgets.FindButton(Top, "GameMenu/Settings").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is SettingsDialog);
			game.Run(() => TestWidgets.FindButton(Top, $"Settings/{tab}/TabName").PerformClick());
			game.Frames(1);
			game.Run(change);
			game.Run(() => TestWidgets.FindButton(Top, "Misc/Okay").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameMenu or DisplayRevertDialog);
			game.Run(() => (App.Director.PeekState() as DisplayRevertDialog)?.RootWidget.Descendants.OfType<Button>().Single(b => b.Text == Localization.Strings.GetText("Settings/KeepDisplay")).PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameMenu);
			game.Run(() => TestWidgets.FindButton(Top, "GameMenu/Resume").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
		}

		void Change(string tab, Action change) => ChangeInGame(_game, tab, change);

		/// <summary>Picks the item of the open tab's drop list with this tooltip that has this text key, or this text.</summary>
		internal static void Pick(string tip, string item)
		{
			var list = Top.Descendants.OfType<DropList>().Single(d => d.ToolTips.TextProvider is Localization.KeyString k && k.Key == tip);
			Assert.True(list.PerformClick());
			Assert.True(list.ListBox.Children.OfType<ListItem>().Single(i => i.TextProvider is Localization.KeyString k && k.Key == item || i.Text == item).PerformClick());
		}

		static void Click(string key) => Assert.True(TestWidgets.FindButton(Top, key).PerformClick());

		static void Slide(string key, float value) => TestWidgets.Find<Label>(Top, key).ParentWidget!.ChildWidgets.OfType<ScrollBar>().Single().Value = value;

		/// <summary>Steps of the mouse wheel: in for more, out for fewer.</summary>
		void Zoom(int steps)
		{
			for (int i = 0; i < Math.Abs(steps); i++)
			{
				_game.Run(() => App.Input.Mouse.Scroll(Math.Sign(steps)));
				_game.Frames(1);
			}
			_game.Frames(30);
		}

		[Fact]
		public void TheAudioTabsVolumesReachTheMusicAndTheSoundsAndItsSwitchSilencesTheEnemyPing()
		{
			// The sounds that play in each frame, with the volume each is heard at (kept on the game's thread).
			var heard = new List<(Sound Sound, float Volume)>();
			EventHandler record = (_, _) => heard.AddRange(App.Audio.Playing.OfType<PlayingSoundInstance>().Select(i => (i.Sound, i.EffectiveVolume)));
			_game.Run(() => App.Director.FrameEnded += record);
			try
			{
				Change("Audio", () =>
				{
					Slide("Settings/Audio/MasterVol", 0.5f);
					Slide("Settings/Audio/EffectsVol", 0.8f);
					Slide("Settings/Audio/MusicVol", 0.4f);
					Slide("Settings/Audio/InterfaceVol", 0.6f);
				});
				// The music stream plays at master x music; the sim's sounds at master x effects; a click on a ship is heard at master x interface.
				Assert.Equal(0.2f, _game.Run(() => App.Audio.Playing.OfType<PlayingSoundInstance>().Single(i => i.Sound.CreateParams.Stream is Music.MusicStream).EffectiveVolume), 3);
				Assert.Equal(0.4f, _game.Run(() => Root.Sim.DefaultAudioGroup.EffectiveVolume), 3);
				_game.Run(() => Root.Sim.PlayerInput.ClearSelectedShips());
				CombatTests.Select(_game, _ship);
				var select = _game.Run(() => Root.Sim.Rules.SimGui.ShipSelectSound.Sounds[0]);
				_game.WaitFor(() => heard.Any(h => h.Sound == select));
				Assert.Equal(0.3f, _game.Run(() => heard.Last(h => h.Sound == select).Volume), 3);

				// An enemy that comes into view pings (zoomed out, where it shows as a blip); with enemy pings off, silently.
				Zoom(-10);
				var ping = _game.Run(() => GameApp.Rules.Game.GameGui.ObjectIndicators.EnemyPingSound.Sounds[0]);
				CombatTests.PlaceShip(_game, "Scout", _game.Run(() => _ship.WorldCenter + new Vector2(0, -40)), 2);
				_game.WaitFor(() => heard.Any(h => h.Sound == ping));
				Change("Audio", () => Click("Settings/Audio/PlayEnemyPings"));
				_game.Run(() => heard.Clear());
				var enemy = CombatTests.PlaceShip(_game, "Scout", _game.Run(() => _ship.WorldCenter + new Vector2(40, -40)), 2);
				_game.WaitFor(() => enemy.IndicatorSource.WasPingable);
				_game.Frames(2);
				Assert.False(_game.Run(() => heard.Any(h => h.Sound == ping)));
			}
			finally
			{
				_game.Run(() => App.Director.FrameEnded -= record);
				Zoom(10);
			}
		}

		[Fact]
		public void TheAccessibilityTabsColourPresetColoursThePlayersAndTheEnemysShips()
		{
			var enemy = CombatTests.PlaceShip(_game, "Scout", _game.Run(() => _ship.WorldCenter + new Vector2(-40, -40)), 2);
			string Colors() => _game.Run(() => Root.Mode.GetShipIndicatorColor(_ship).ToHex() + " " + Root.Mode.GetShipIndicatorColor(enemy).ToHex());
			Assert.Equal("40C0FFFF FF4040FF", Colors());
			Change("Accessibility", () => Pick("Settings/Accessibility/ColorPresetTip", "Settings/Accessibility/BlueOrange"));
			Assert.Equal("40A0FFFF FF9020FF", Colors());
			Change("Accessibility", () => Pick("Settings/Accessibility/ColorPresetTip", "Settings/Accessibility/DefaultColors"));
			Assert.Equal("40C0FFFF FF4040FF", Colors());
		}

		[Fact]
		public void TheCameraTabsLockedRotationKeepsTheMiniviewFromTurningWithTheShip()
		{
			var view = _game.Run(() => Root.Gui.Miniview.Camera.Node.Components.OfType<BaseViewController>().Single());
			// The miniview shows the player's ship selected; it turns with the ship unless its rotation is locked.
			void ShowShip(bool turns)
			{
				_game.Run(() => Root.Sim.PlayerInput.ClearSelectedShips());
				_game.WaitFor(() => !Root.Gui.Miniview.SelfActive);
				CombatTests.Select(_game, _ship);
				_game.WaitFor(() => Root.Gui.Miniview.TrackedShip == _ship);
				Assert.Equal(turns, _game.Run(() => view.FrameOfRotation == _ship));
			}
			Change("Camera", () => Pick("Settings/Camera/MiniviewNonCombatModeLblTip", "Settings/Camera/MiniviewNonCombatMode/ShowPlayer"));
			ShowShip(true);
			Change("Camera", () => Click("Settings/Camera/MiniviewLockRotation"));
			ShowShip(false);
			Change("Camera", () => { Click("Settings/Camera/MiniviewLockRotation"); Pick("Settings/Camera/MiniviewNonCombatModeLblTip", "Settings/Camera/MiniviewNonCombatMode/Auto"); });
		}

		[Fact]
		public void TheCameraTabsFocusAndZoomSettingsKeepTheViewOnAShipRestoreItsZoomAfterAToolboxAndZoomOutOnAJump()
		{
			var view = _game.Run(() => Root.Sim.Camera.ViewController);
			// The Gunboat chosen, F and Ctrl+= take the view to it, zoomed in all the way.
			void ViewGunboat()
			{
				_game.Run(() => Root.Sim.PlayerInput.SelectSingleShip(_ship, false));
				Hud.Press(_game, ViKey.F);
				Hud.Press(_game, ViKey.Control, ViKey.Equal);
				_game.WaitFor(() => view.FrameOfReference == _ship && view.Node.WorldLocation.DistanceTo(_ship.WorldCenter) < 0.5f);
			}
			void Switch() => Change("Camera", () => { Click("Settings/Camera/StickyFocus"); Click("Settings/Camera/RestoreZoomOnToolboxExit"); Click("Settings/Camera/ZoomOutOnFtl"); });
			// A Scout of the player's beside the Gunboat, and an FTL gate for it to jump to with the settings on, then off.
			var scout = CombatTests.PlaceShip(_game, "Scout", _game.Run(() => _ship.WorldCenter + new Vector2(40, 0)));
			var gates = new List<Ship>();
			foreach (var x in new[] { -40, 70 })
			{
				PlaceDoodad("Doodads/FtlGate", _game.Run(() => Hud.ToScreen(_ship.WorldCenter + new Vector2(x, 0))));
				gates.Add(_game.Run(() => Root.Sim.Ships.Last()));
			}
			// The game at double speed (Page Up), for the jumps.
			Hud.Press(_game, ViKey.PageUp);
			try
			{
				foreach (bool on in new[] { true, false })
				{
					ViewGunboat();
					float zoom = _game.Run(() => view.FRTargetZoomScale);

					// A short drag with the middle button moves the view off its focus: with sticky focus it goes on riding
					// the ship it is over, without it leaves the ship.
					var at = _game.Run(() => Hud.ToScreen(_ship.WorldCenter));
					CreativeToolsTests.Drag(_game, at, at + new Vector2(10, 0), MouseButton.Middle);
					Assert.Equal(on, _game.Run(() => view.FrameOfReference == _ship));

					// Zoomed out all the way (Ctrl+-) in the build toolbox, the view goes back to its zoom as the toolbox closes.
					_game.Run(() => Root.Gui.ShipGui.BuildButton.PerformClick());
					_game.WaitFor(() => Root.Gui.ShipGui.BuildToolbox.SelfActive);
					Hud.Press(_game, ViKey.Control, ViKey.Minus);
					_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
					Assert.Equal(on, _game.Run(() => view.FRTargetZoomScale == zoom));
					Hud.Press(_game, ViKey.Control, ViKey.Equal);

					// The Scout jumps to a gate: the view goes with it, and zooms out to take in where it jumped from.
					CombatTests.Select(_game, scout);
					_game.Run(() => Hud.ByTip<ImageListItem>("Hud/FtlJumpTip").IsSelected = true);
					Hud.Click(_game, _game.Run(() => Hud.ToScreen(gates[on ? 0 : 1].WorldCenter)));
					_game.WaitFor(() => !Root.Sim.Ships.Contains(scout));
					Assert.Equal(on, _game.Run(() => view.FRTargetZoomScale) > zoom * 1.5f);
					// Out of its jump, the Scout is chosen again.
					_game.WaitFor(() => Root.Sim.Ships.Contains(scout) && scout.IsSelected);
					if (on)
						Switch();
				}
			}
			finally
			{
				Hud.Press(_game, ViKey.PageDown);
				if (!_game.Run(() => Settings.StickyFocus))
					Switch();
				ViewGunboat();
			}
		}

		/// <summary>The doodads toolbox's item with this tooltip, placed where the player clicks.</summary>
		void PlaceDoodad(string tip, Vector2 at)
		{
			_game.Run(() => Hud.ByTip<Button>("CreativeMode/DoodadsTip").PerformClick());
			var item = _game.Run(() => Hud.ByTip<ImageListItem>(tip));
			_game.Run(() => item.IsSelected = true);
			_game.WaitFor(() => !(Root.Gui.SelectionStates[item] is Modes.Creative.SelectionStates.PlaceShipState p) || p.ShipPrototype != null);
			Hud.Click(_game, at);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
		}

		/// <summary>A planet placed with the doodads toolbox where the player clicks: the width of its texture, in pixels.</summary>
		int PlanetTextureWidth(Vector2 at)
		{
			PlaceDoodad("Doodads/Planet", at);
			return _game.Run(() =>
			{
				var renderer = typeof(PlanetDoodad).GetField("_renderer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Root.Sim.Doodads.OfType<PlanetDoodad>().Last())!;
				return ((IntVector2)renderer.GetType().GetField("_textureSize", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(renderer)!).X;
			});
		}

		[Fact]
		public void TheSendRateTheDimmingBehindDialogsTheInterfaceScaleAndThePlanetsResolutionAreTakenUp()
		{
			// Misc: the send rate, in kilobytes a second, is the network messenger's, in bytes: once networking starts (as the
			// title screen's Multiplayer starts it), and at once while it runs.
			void SendRate(string rate) => Change("Misc", () => Top.Descendants.OfType<TextEditField>().Single(f => f.ToolTips.TextProvider is Localization.KeyString { Key: "Settings/Misc/MaxSendRateTip" }).Text = rate);
			SendRate("250");
			Assert.Equal(250_000, _game.Run(() => GameApp.InitializeNetworking().MaxSendRate));
			SendRate("300");
			Assert.Equal(300_000, _game.Run(() => GameApp.Messenger.MaxSendRate));

			// Accessibility: the screen behind a dialog is not dimmed, then dimmed again.
			Change("Accessibility", () => Click("Settings/Accessibility/DontDimDialogBackgrounds"));
			Assert.Equal(Color.Zero, _game.Run(() => DialogBase.GlobalBackgroundColorScale));
			Change("Accessibility", () => Click("Settings/Accessibility/DontDimDialogBackgrounds"));
			Assert.Equal(Color.White, _game.Run(() => DialogBase.GlobalBackgroundColorScale));

			// Textures are compressed, as uncompressed textures are not asked for (see SettingsAtStartTests).
			Assert.Equal(CompressionFormat.Dxt5_Normal, _game.Run(() => App.Graphics.Textures.DefaultCompression));

			// Graphics: a window large enough for a 150% interface takes it; planets placed at half resolution have half the pixels.
			int width = PlanetTextureWidth(new Vector2(300, 300));
			_game.Run(() => App.Window.Size = new IntVector2(1920, 1080));
			try
			{
				Change("Graphics", () => { Pick("Settings/Graphics/DpiScalingTip", "Settings/Graphics/Dpi150"); Pick("Settings/Graphics/PlanetResolutionScaleTip", "50%"); });
				Assert.Equal(1.5f, _game.Run(() => GuiRoot.GlobalUIScale));
				Assert.Equal(width / 2, PlanetTextureWidth(new Vector2(1300, 300)));
				Change("Graphics", () => { Pick("Settings/Graphics/DpiScalingTip", "Settings/Graphics/Dpi100"); Pick("Settings/Graphics/PlanetResolutionScaleTip", "100%"); });
				Assert.Equal(1f, _game.Run(() => GuiRoot.GlobalUIScale));
			}
			finally
			{
				_game.Run(() => App.Window.Size = new IntVector2(1600, 900));
			}
		}
	}

	/// <summary>The settings the program takes up as it starts, from its settings file: each in a program of its own.</summary>
	public class SettingsAtStartTests
	{
		[Fact]
		public void TheFileNamedIsDeletedAndTexturesAreLeftUncompressed()
		{
			string file = Path.GetTempFileName();
			using var game = DevStartTests.Start($"DeleteFileOnStartup = \"{file}\"; UncompressedTextures = true;");
			game.WaitFor(() => !File.Exists(file) && Settings.DeleteFileOnStartup == null);
			Assert.Equal(CompressionFormat.None, game.Run(() => App.Graphics.Textures.DefaultCompression));
		}
	}
}
