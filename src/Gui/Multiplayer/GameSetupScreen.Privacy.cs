using Garvetix.Localization;
using Halfling.Events;
using Halfling.Gui.Components.Text;

namespace Garvetix.Gui.Multiplayer;

internal partial class GameSetupScreen
{
	/// <summary>
	/// The text of the close toggle, for the state it is in: open to anyone who finds the game,
	/// or closed to new players. The toggle does not exist yet while it is being built, and a new
	/// game starts open.
	/// </summary>
	private ITextProvider GetPrivateButtonText()
	{
		return Strings.KeyString(_closeBtn?.IsSelected == true ? "GameSetupScreen/GameClosed" : "GameSetupScreen/GameOpen");
	}

	/// <summary>
	/// The toggle's text follows its state on every peer, and the host's lobby listing shows the
	/// game as closed or open.
	/// </summary>
	private void OnChangePrivacy(object? sender, System.EventArgs e)
	{
		_closeBtn.TextProvider = GetPrivateButtonText();
		SetNeedsUpdateLobbyGameInfo();
	}

	/// <summary>
	/// The lobby listing shows whether joining needs a password, so it is refreshed when the
	/// password is set or cleared.
	/// </summary>
	private void OnPasswordChanged(object? sender, ValueChangedEventArgs<string> e)
	{
		SetNeedsUpdateLobbyGameInfo();
	}

	/// <summary>A chat shown again scrolls to its newest messages once it is laid out.</summary>
	private void OnChatActivated(object? sender, System.EventArgs e)
	{
		AddOneTimePreDrawCallback(ScrollChatBoxesToBottom);
	}
}
