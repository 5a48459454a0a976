using System.IO;
using Garvetix.Game;
using Halfling;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>Quick-load (Ctrl+L) in a game, in a program of its own.</summary>
	public class QuickLoadTests
	{
		[Fact]
		public void QuickLoadDoesNothingBeforeAnySaveAndLoadsTheQuickSaveAfterOne()
		{
			using var game = new GameFixture();
			CreativeTests.StartNewGame(game);
			var started = game.Run(() => (GameRoot)App.Director.PeekState()!);
			Hud.Press(game, ViKey.Control, ViKey.L);
			game.Frames(5);
			Assert.Same(started, game.Run(() => App.Director.PeekState()));

			// Ctrl+S, then Ctrl+L: the quick save is loaded, as a game of its own.
			Hud.Press(game, ViKey.Control, ViKey.S);
			game.WaitFor(() => Directory.Exists(Paths.QuickSavesFolder) && Directory.GetFiles(Paths.QuickSavesFolder, "*.savedgame").Length == 1
				&& App.Director.PeekState() == started && !started.IsGameSavingBlocked, System.TimeSpan.FromSeconds(60));
			Hud.Press(game, ViKey.Control, ViKey.L);
			game.WaitFor(() => App.Director.PeekState() is GameRoot loaded && loaded != started, System.TimeSpan.FromSeconds(60));
		}
	}
}
