using System;
using System.IO;
using System.Linq;
using Garvetix.Gui;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Xunit;

namespace Garvetix.Tests
{
	public class StartTests
	{
		[Fact]
		public void TheProgramStartsToTheTitleScreenAndItsExitEndsIt()
		{
			using var game = new GameFixture();

			// The log shows the rules loaded and the title screen pushed.
			string log = game.Run(TestWidgets.ReadLog);
			Assert.Contains("Loaded game data", log);
			Assert.Contains("State pushed: Garvetix.Gui.TitleScreen", log);

			// Without Steam the title screen tells so; the notice is closed like any dialog.
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);

			// Exit asks first; Yes ends the program.
			game.Run(() => FindButton("TitleScreen/Exit").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			Assert.True(game.WaitForExit(TimeSpan.FromSeconds(60)));
		}

		static Button FindButton(string key) => TestWidgets.FindButton(((TitleScreen)App.Director.States.Last(s => s is TitleScreen)).RootWidget, key);
	}
}
