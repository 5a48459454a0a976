/*
 * Drives the ship library and ship files through one running game shared by every test in the
 * class. Work runs on the game's thread through GameFixture.Run, and WaitFor covers changes that
 * appear frames later. The constructor pops screens until the title screen is on top, so each test
 * starts from there whatever dialog the last one left open. Helpers find widgets by localization
 * key or shown text, and Ships reads each list item as "name: cost, crew". Some tests use
 * Ship.Load, TryLoad, LoadMetrics and ShipMetricsCache directly, writing into the saved and lost
 * ship folders.
 */
using System;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The program that the ship tests share.</summary>
	public sealed class ShipsProgram : IDisposable
	{
		/// <summary>
		/// Created once and shared by every ShipTests test through IClassFixture, so game state and
		/// files one test leaves are there for the next.
		/// </summary>
		public GameFixture Game { get; } = new GameFixture();
		public void Dispose() => Game.Dispose();
	}

	/// <summary>
	/// Ships: the library from the title screen and play-testing a ship, saving a ship's design from
	/// the game, and the design files (their two forms, their errors and the metrics cache).
	/// </summary>
	public class ShipTests : IClassFixture<ShipsProgram>
	{
		readonly GameFixture _game;

		public ShipTests(ShipsProgram program)
		{
			_game = program.Game;
			// Each test starts on the title screen, as after the start or a quit to the menu.
			_game.Run(() =>
			{
				// Relies on a TitleScreen lying somewhere below the top; a dialog such as the one
				// the TryLoad test leaves open is popped here.
				while (App.Director.PeekState() is not TitleScreen)
					App.Director.PopState();
			});
		}

		[Fact]
		public void PlayTestABuiltInShipFromTheLibrary()
		{
			var dialog = OpenLibrary();
			// Without Steam there are no Workshop folders to show.
			Assert.Equal(new[] { "ShipLibraries/Saved", "ShipLibraries/Lost", "ShipLibraries/BuiltIn" },
				_game.Run(() => dialog.RootWidget.Descendants.OfType<ShipFolderItem>().Where(f => f.IsActive).Select(f => Key(f.TextProvider)).ToArray()));

			// A new user's saved ships are the initial ships, each with its cost and crew.
			SelectFolder(dialog, "ShipLibraries/Saved");
			// The list fills after the folder is picked, so the test waits rather than asserting
			// at once; Saved may hold more than the Scout.
			_game.WaitFor(() => Ships(dialog).Contains("Scout: 470, 2 crew"));

			SelectFolder(dialog, "ShipLibraries/BuiltIn");
			_game.WaitFor(() => Ships(dialog).Length == 2);
			// Two built-in ships, each with its cost and crew, in the order the library shows
			// before any sort is picked.
			Assert.Equal(new[] { "Gunboat: 565, 2 crew", "Scout: 470, 2 crew" }, _game.Run(() => Ships(dialog)));

			var ship = PlayTest(dialog, "Scout");
			Assert.Equal("Scout", ship.Metadata.PlainShipName);
			Assert.True(_game.Run(() => ship.Parts.Count > 0 && ship.AreBlueprintsValid));
		}

		[Fact]
		public void TheLibrarySortsAndFiltersItsShips()
		{
			var dialog = OpenLibrary();
			SelectFolder(dialog, "ShipLibraries/BuiltIn");
			_game.WaitFor(() => Ships(dialog).Length == 2);

			SortBy(dialog, "CostHigh");
			Assert.Equal(new[] { "Gunboat", "Scout" }, _game.Run(() => Names(dialog)));
			SortBy(dialog, "CostLow");
			Assert.Equal(new[] { "Scout", "Gunboat" }, _game.Run(() => Names(dialog)));
			// Back to name order, so the filter asserts below see Gunboat before Scout.
			SortBy(dialog, "Name");

			// The filter matches the name or the author, whatever the case.
			SetFilter(dialog, "GUN");
			Assert.Equal(new[] { "Gunboat" }, _game.Run(() => Names(dialog)));
			// Neither name holds "garvetix", so both ships match by their author, which the info
			// test shows to be "Garvetix".
			SetFilter(dialog, "garvetix");
			Assert.Equal(new[] { "Gunboat", "Scout" }, _game.Run(() => Names(dialog)));
			SetFilter(dialog, "frigate");
			Assert.Empty(_game.Run(() => Names(dialog)));
			// An empty filter shows both ships again.
			SetFilter(dialog, "");
			Assert.Equal(2, _game.Run(() => Names(dialog)).Length);
		}

		[Fact]
		public void SaveAShipFromTheGameAndLoadItBack()
		{
			var dialog = OpenLibrary();
			SelectFolder(dialog, "ShipLibraries/BuiltIn");
			_game.WaitFor(() => Ships(dialog).Length == 2);
			var ship = PlayTest(dialog, "Gunboat");
			var gameRoot = _game.Run(() => (GameRoot)App.Director.PeekState()!);

			// The ship card's menu saves the selected ship through the library, under a new name.
			ClickShipMenuItem(gameRoot, "Hud/SaveShip");
			_game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
			var saveDialog = _game.Run(() => (ShipLibraryDialog)App.Director.PeekState()!);
			SelectFolder(saveDialog, "ShipLibraries/Saved");
			// The name field opens holding the ship's current name, which is how it is found.
			_game.Run(() => saveDialog.RootWidget.Descendants.OfType<TextEditField>().Single(t => t.Text == "Gunboat").Text = "Gunboat Mk2");
			_game.Run(() => TestWidgets.FindButton(saveDialog.RootWidget, "ShipLibrary/OkaySave").PerformClick());
			// A ship saved to the library is a picture named after the ship with ".ship.png"
			// added.
			string path = Path.Combine(Paths.SavedShipsFolder, "Gunboat Mk2.ship.png");
			// Both are awaited: the file written and the ship in play renamed to match.
			_game.WaitFor(() => File.Exists(path) && ship.Metadata.PlainShipName == "Gunboat Mk2");

			// The picture holds the design: the same parts and doors, its author and description.
			var loaded = _game.Run(() => Ship.Load(path));
			Assert.Equal("Gunboat Mk2", loaded.Metadata.PlainShipName);
			Assert.Equal(_game.Run(() => ship.BlueprintParts.Count), _game.Run(() => loaded.BlueprintParts.Count));
			Assert.Equal(_game.Run(() => ship.BlueprintDoors.Count), _game.Run(() => loaded.BlueprintDoors.Count));
			// Author and description come from the built-in Gunboat's design and are unchanged by
			// the save.
			Assert.Equal(("Garvetix", "The scout with four cannons."), (loaded.Metadata.Author, loaded.Metadata.Description));
		}

		[Fact]
		public void EditAShipsInfoFromTheGame()
		{
			var dialog = OpenLibrary();
			SelectFolder(dialog, "ShipLibraries/BuiltIn");
			_game.WaitFor(() => Ships(dialog).Length == 2);
			var ship = PlayTest(dialog, "Scout");
			ClickShipMenuItem(_game.Run(() => (GameRoot)App.Director.PeekState()!), "Hud/EditShipInfo");
			_game.WaitFor(() => App.Director.PeekState() is ShipInfoDialog);
			_game.Run(() =>
			{
				var info = (ShipInfoDialog)App.Director.PeekState()!;
				var fields = info.RootWidget.Descendants.OfType<TextEditField>().ToList();
				// The two fields are told apart by their current text: the ship's name and its
				// author.
				fields.Single(t => t.Text == "Scout").Text = "Scout II";
				fields.Single(t => t.Text == "Garvetix").Text = "Tester";
				TestWidgets.FindButton(info.RootWidget, "Misc/Okay").PerformClick();
			});
			// Compared as a tuple, so both edits must have reached the ship's metadata.
			_game.WaitFor(() => (ship.Metadata.PlainShipName, ship.Metadata.Author) == ("Scout II", "Tester"));
		}

		[Fact]
		public void ADesignLoadsFromItsRawFileAndFromItsPicture()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Paths.SavedShipsFolder, "Formats")).FullName;
			string picture = Path.Combine(TestApp.Root, "Data", "BuiltInShips", "Scout.ship.png");
			string raw = Path.Combine(folder, "Scout.ship");
			_game.Run(() =>
			{
				using var stream = File.Create(raw);
				// SaveDesign writes the raw design form of a ship loaded from its picture.
				Ship.Load(picture).SaveDesign(stream);
			});
			// The raw form begins with these nine bytes, each byte read as one char.
			Assert.Equal("COSMOSHIP", new string(File.ReadAllBytes(raw).Take(9).Select(b => (char)b).ToArray()));

			foreach (var file in new[] { picture, raw })
			{
				var ship = _game.Run(() => Ship.Load(file));
				// Both forms give the same name and the same 33 parts.
				Assert.Equal(("Scout", 33), (ship.Metadata.PlainShipName, _game.Run(() => ship.Parts.Count)));
			}
			// The library reads a picture's figures without building the ship.
			var metrics = _game.Run(() => { Ship.LoadMetrics(picture, out var r, out int b, out int t, out _, out int c, out string a, out string d); return (r.ID.ToString(), b, t, c, a, d); });
			// The total of 470 is the cost the library shows for the Scout; author and description
			// come from the design.
			Assert.Equal(("garvetix.ship", 450, 470, 2, "Garvetix", "A small ship with one cannon, an FTL drive and a crew of two."), metrics);
			// The name comes from a picture's file name, or else from the design.
			Assert.Equal(("Scout", null), (Ship.GetNameFromFilename("Scout.ship.png"), Ship.GetNameFromFilename(raw)));
			// ShipFile takes the name from the picture's file name.
			Assert.Equal("Scout", new ShipFile(new Halfling.IO.AbsolutePath(picture)).ShipName);
		}

		[Fact]
		public void AFileThatHoldsNoDesignIsReportedAndNotLoaded()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Paths.SavedShipsFolder, "Broken")).FullName;
			string text = Path.Combine(folder, "Notes.ship.png");
			File.WriteAllText(text, "not a ship");
			string plainPicture = Path.Combine(folder, "Blank.ship.png");
			File.Copy(Path.Combine(TestApp.Root, "Data", "blank.png"), plainPicture);
			string cut = Path.Combine(folder, "Cut.ship");
			// The raw header followed by only three bytes, so a file can start like a design and
			// still hold none.
			File.WriteAllBytes(cut, "COSMOSHIP".Select(c => (byte)c).Concat(new byte[] { 1, 2, 3 }).ToArray());

			// With its second argument false, TryLoad returns null for each file and shows
			// nothing.
			foreach (var file in new[] { text, plainPicture, cut })
				Assert.Null(_game.Run(() => Ship.TryLoad(file, false)));

			// Asked to, the failure is told in a dialog.
			Assert.Null(_game.Run(() => Ship.TryLoad(text, true)));
			// The dialog stays open; the next test's constructor pops it.
			_game.WaitFor(() => App.Director.PeekState() is OneButtonDialog);
		}

		[Fact]
		public void TheMetricsCacheKeepsAShipsFiguresUntilItsFileChanges()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Paths.SavedShipsFolder, "Cached")).FullName;
			string file = Path.Combine(folder, "Ship.ship.png");
			File.Copy(Path.Combine(TestApp.Root, "Data", "BuiltInShips", "Scout.ship.png"), file);
			// A fixed write time, so the cache can be shown the same time after the file is
			// replaced.
			var time = new DateTime(2025, 1, 1, 12, 0, 0);
			File.SetLastWriteTime(file, time);
			var folderPath = new Halfling.IO.AbsolutePath(folder);
			// Reads only the total cost out of the cache's figures.
			int Cost(ShipMetricsCache cache) { cache.GetShipMetrics("Ship.ship.png", out _, out int total, out _, out _, out _, out _); return total; }

			_game.Run(() =>
			{
				var first = new ShipMetricsCache(folderPath);
				Assert.Equal(470, Cost(first));
				// Saved so that each new cache built on the folder starts from this file.
				first.SaveCacheFile();

				// Another ship written with the same time is taken for the cached one; a new time is not.
				File.Copy(Path.Combine(TestApp.Root, "Data", "BuiltInShips", "Gunboat.ship.png"), file, true);
				File.SetLastWriteTime(file, time);
				// The Gunboat now in the file still reads as 470, because its write time matches
				// the cached entry.
				Assert.Equal(470, Cost(new ShipMetricsCache(folderPath)));
				File.SetLastWriteTime(file, time.AddMinutes(1));
				// A minute later the entry is stale, so the picture is read again and gives the
				// Gunboat's 565.
				Assert.Equal(565, Cost(new ShipMetricsCache(folderPath)));
			});
		}

		[Fact]
		public void ImportShipsByDroppingTheirAddressesOnTheLibrary()
		{
			// A unique folder under the system temp folder, so runs never share downloads.
			string downloads = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvetix-downloads-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				// One address names the ship in its file name; the other is a plain picture, named by its design.
				File.Copy(Path.Combine(TestApp.Root, "Data", "BuiltInShips", "Scout.ship.png"), Path.Combine(downloads, "Frigate.ship.png"));
				File.Copy(Path.Combine(TestApp.Root, "Data", "BuiltInShips", "Gunboat.ship.png"), Path.Combine(downloads, "picture.png"));
				var dialog = OpenLibrary();
				// Dropped ships are stored in the Lost folder, picked here so they show in the
				// list.
				SelectFolder(dialog, "ShipLibraries/Lost");
				foreach (var file in new[] { "Frigate.ship.png", "picture.png" })
					Assert.True(_game.Run(() => App.Window.Drop(new Uri(Path.Combine(downloads, file)).AbsoluteUri)));
				// One is named by its file name; the other, whose file name holds no ship name, by
				// its design's name, Gunboat.
				_game.WaitFor(() => Names(dialog).Contains("Frigate") && Names(dialog).Contains("Gunboat"));
				// The imported file is a byte-for-byte copy, stored under the design's name.
				Assert.Equal(File.ReadAllBytes(Path.Combine(downloads, "picture.png")), File.ReadAllBytes(Path.Combine(Paths.LostShipsFolder, "Gunboat.ship.png")));

				// A ship is renamed from its menu.
				_game.Run(() => Assert.True(dialog.RootWidget.Descendants.OfType<ImageListItem>().Single(i => i.Text == "Frigate").PerformAltClick()));
				// The alt click opens the item's context menu, found as the one drop target shown.
				_game.Run(() => dialog.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Descendants.OfType<MenuItem>()
					.Single(i => Key(i.TextProvider) == "ShipLibrary/RenameShip").PerformClick());
				_game.WaitFor(() => App.Director.PeekState() is TwoButtonTextEntryDialog);
				_game.Run(() =>
				{
					var entry = (TwoButtonTextEntryDialog)App.Director.PeekState()!;
					entry.TextEditField.Text = "Corvette";
					entry.Option1Button.PerformClick();
				});
				// The rename shows the new name and takes the old one off the list.
				_game.WaitFor(() => Names(dialog).Contains("Corvette") && !Names(dialog).Contains("Frigate"));

				// And deleted from it, once confirmed.
				_game.Run(() => Assert.True(dialog.RootWidget.Descendants.OfType<ImageListItem>().Single(i => i.Text == "Corvette").PerformAltClick()));
				_game.Run(() => dialog.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Descendants.OfType<MenuItem>()
					.Single(i => Key(i.TextProvider) == "ShipLibrary/DeleteShip").PerformClick());
				_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
				// Option1 confirms the delete.
				_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
				_game.WaitFor(() => !Names(dialog).Contains("Corvette"));
				// The picture leaves the Lost folder, not just the list.
				Assert.False(File.Exists(Path.Combine(Paths.LostShipsFolder, "Corvette.ship.png")));
			}
			finally
			{
				// Removes the downloads folder even when an assert above fails.
				Directory.Delete(downloads, true);
			}
		}

		/// <summary>
		/// Needs the title screen on top, which the constructor ensures.
		/// </summary>
		ShipLibraryDialog OpenLibrary()
		{
			_game.Run(() => TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/ShipLibrary").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
			return _game.Run(() => (ShipLibraryDialog)App.Director.PeekState()!);
		}

		/// <summary>Picks the ship in the open folder and play-tests it; returns the ship of the game that starts.</summary>
		Ship PlayTest(ShipLibraryDialog dialog, string name)
		{
			_game.Run(() => dialog.RootWidget.Descendants.OfType<ImageListItem>().Single(i => i.Text == name).PerformClick());
			_game.Run(() => TestWidgets.FindButton(dialog.RootWidget, "ShipLibrary/OkayPlaytest").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is GameRoot);
			// Single fails unless exactly one ship is selected once the play-test starts.
			return _game.Run(() => ((GameRoot)App.Director.PeekState()!).Sim.PlayerInput.SelectedShips.Single());
		}

		/// <summary>Opens the ship card's menu of the game and clicks one of its items.</summary>
		void ClickShipMenuItem(GameRoot gameRoot, string key)
		{
			// The menu category whose box holds the button with this key.
			MenuCategory ShipMenu() => gameRoot.Gui.RootWidget.Descendants.OfType<MenuCategory>()
				.Single(m => m.MenuBox.Descendants.Contains(TestWidgets.FindButton(gameRoot.Gui.RootWidget, key)));
			_game.WaitFor(() => ShipMenu().IsActive);
			_game.Run(() =>
			{
				// The menu is opened first, so its item can then be clicked.
				Assert.True(ShipMenu().PerformClick());
				Assert.True(TestWidgets.FindButton(gameRoot.Gui.RootWidget, key).PerformClick());
			});
		}

		void SelectFolder(ShipLibraryDialog dialog, string key) =>
			_game.Run(() => dialog.RootWidget.Descendants.OfType<ShipFolderItem>().Single(f => Key(f.TextProvider) == key).PerformClick());

		void SortBy(ShipLibraryDialog dialog, string mode) => _game.Run(() =>
		{
			var list = dialog.RootWidget.Descendants.OfType<DropList>().Single(d => Key(d.ToolTips.TextProvider) == "ShipLibrary/SortModeTip");
			Assert.True(list.PerformClick());
			// The drop list is opened, then its item with the sort mode's key is clicked.
			Assert.True(list.ListBox.Children.OfType<ListItem>().Single(i => Key(i.TextProvider) == "ShipLibrary/SortMode/" + mode).PerformClick());
		});

		void SetFilter(ShipLibraryDialog dialog, string text) => _game.Run(() =>
			dialog.RootWidget.Descendants.OfType<TextEditField>().Single(t => Key(t.ToolTips.TextProvider) == "ShipLibrary/FilterTip").Text = text);

		/// <summary>The ships shown, in order: name, then the cost and crew written on the icon.</summary>
		static string[] Ships(ShipLibraryDialog dialog) => dialog.RootWidget.Descendants.OfType<ImageListItem>().Where(i => i.UserData != null && i.SelfActive)
			.Select(i => i.Text + ": " + StripXml(i.Components.OfType<Halfling.Gui.Components.Graphics.WidgetTextRenderer>().Last().Text).Replace("\n", ", ")).ToArray();

		/// <summary>
		/// The name is the text before the first colon, the one Ships puts after it.
		/// </summary>
		static string[] Names(ShipLibraryDialog dialog) => Ships(dialog).Select(s => s.Substring(0, s.IndexOf(':'))).ToArray();

		/// <summary>
		/// Removes every tag, anything from "&lt;" to the next "&gt;", leaving the icon's plain
		/// text.
		/// </summary>
		static string StripXml(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");

		/// <summary>
		/// Null for any provider that isn't a plain key string, so such widgets never match a key.
		/// </summary>
		static string? Key(Halfling.Gui.Components.Text.ITextProvider? provider) => (provider as Localization.KeyString)?.Key;
	}
}
