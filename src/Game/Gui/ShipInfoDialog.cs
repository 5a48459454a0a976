using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Events;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using System;
using System.Linq;

namespace Garvetix.Game.Gui;

internal class ShipInfoDialog : DialogBase
{
	#region // Constants

	private const int DEFAULT_WIDTH = 550;
	private const int DEFAULT_HEIGHT = 400;

	#endregion

	#region // Variables

	private readonly Ship _ship;
	private readonly WindowBox _window;
	private readonly TextEditField _name;
	private readonly TextEditField _author;
	private readonly TextEditField _description;
	private readonly Button _okayBtn;

	#endregion

	#region // Methods

	/// <summary>
	/// Refreshes the <see cref="Widget.SelfInputActive"/> of the okay <see cref="Button"/> from the current value of
	/// <see cref="_name"/>. The button should only
	/// be enabled when the player has given the ship a valid name.
	/// </summary>
	private void RefreshOkayButton()
	{
		// The whitespace check runs first so that empty or blank names disable the button before
		// IsValidShipName is called.
		_okayBtn.SelfInputActive = !string.IsNullOrWhiteSpace(_name.Text)
			&& ShipMetadata.IsValidShipName(_name.Text);
	}

	/// <summary>
	/// Called when <see cref="_okayBtn"/> is clicked. Updates the metadata of the <see cref="_ship"/>
	/// and pops this dialog off of the stack.
	/// </summary>
	/// <param name="sender">The button that was clicked.</param>
	/// <param name="e">(not used)</param>
	private void OnOkayClicked(object sender, EventArgs e)
	{
		// The change goes out as a multiplayer input and is not written to the ship directly, so
		// all players apply it through the net manager.
		var input = new MPSetShipInfoInput(_ship, _name.Text, _author.Text, _description.Text);
		// When the ship has no game, the input is dropped, and the dialog still closes without
		// changing anything.
		_ship.Game?.NetManager.EnqueueInput(input);
		App.Director.PopState(this);
	}

	/// <summary>
	/// Called when the cancel <see cref="Button"/> is clicked, pops this dialog off the stack.
	/// </summary>
	/// <param name="sender">The button that was clicked.</param>
	/// <param name="e">(not used)</param>
	private void OnCancelClicked(object sender, EventArgs e)
	{
		App.Director.PopState(this);
	}

	/// <summary>
	/// Called when the "set as default author" <see cref="Button"/> is clicked, saves the current value
	/// of <see cref="_author"/> to user settings as the new default author.
	/// </summary>
	/// <param name="sender">The button that was clicked.</param>
	/// <param name="e">(not used)</param>
	private void OnSetDefaultAuthorClicked(object sender, EventArgs e)
	{
		// This only stores the default for later, and it does not change the ship; the author in
		// this dialog is applied only when okay is clicked.
		Settings.DefaultAuthorName = _author.Text;
	}

	/// <summary>
	/// Called when the text of <see cref="_name"/> changes, refreshes the okay <see cref="Button"/>.
	/// </summary>
	/// <param name="sender">The field whose text changed.</param>
	/// <param name="e">(not used)</param>
	private void OnNameChanged(object sender, ValueChangedEventArgs<string> e)
	{
		// The okay button is refreshed on every edit, so it always matches the current name.
		RefreshOkayButton();
	}

	#endregion
}
