using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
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

	#region // Constructors

	/// <summary>
	/// A window with the ship's name, author and description in fields, a button that keeps the
	/// author as the default for new ships, and okay and cancel. Okay applies the fields to the ship.
	/// </summary>
	/// <param name="ship">The ship whose info is edited.</param>
	public ShipInfoDialog(Ship ship)
	{
		_ship = ship ?? throw new ArgumentNullException(nameof(ship));

		_window = new WindowBox();
		_window.Size = new Vector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
		_window.ResizeController.MinSize = _window.Size;
		_window.BoundsProvider = RootWidget;
		_window.TitleTextProvider = Strings.KeyString("ShipInfo/Title");
		_window.CloseButton.Clicked += OnCancelClicked;
		_window.AutoClose = false;
		_window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		AddChild(_window);

		var mainContainer = new LayoutBox();
		mainContainer.NineSlice.Flags = 0;
		mainContainer.AnchorRect = AnchorPresets.Fill;
		mainContainer.DockedChildren.BorderPadding = new Borders(10);
		mainContainer.DockedChildren.RemainderPadding = new Borders(0, 10, 0, 10);
		mainContainer.DockedChildren.WidgetPadding = new Vector2(0, 10);
		_window.AddChild(mainContainer);

		_name = new TextEditField();
		_name.Text = ship.Metadata.PlainShipName;
		_name.TextChanged += OnNameChanged;
		var nameBox = UITools.WrapInLabeledBox(_name, Strings.KeyString("ShipInfo/Name"), 25);
		nameBox.DockMode = DockMode.Top;
		mainContainer.DockedChildren.Add(nameBox);

		var authorBox = new SimpleBox();
		authorBox.NineSlice.Flags = 0;
		authorBox.DockMode = DockMode.Top;
		authorBox.Height = 32;
		mainContainer.DockedChildren.Add(authorBox);

		_author = new TextEditField();
		_author.Text = ship.Metadata.Author;
		var authorField = UITools.WrapInLabeledBox(_author, Strings.KeyString("ShipInfo/Author"), 33);
		authorField.PercentileRect = new Rect(0, 0, 75, 100);
		authorBox.AddChild(authorField);

		var setDefaultAuthorBtn = new Button();
		setDefaultAuthorBtn.PercentileRect = new Rect(75, 0, 25, 100);
		setDefaultAuthorBtn.Left += 5;
		setDefaultAuthorBtn.TextProvider = Strings.KeyString("ShipInfo/SetDefaultAuthor");
		setDefaultAuthorBtn.Clicked += OnSetDefaultAuthorClicked;
		authorBox.AddChild(setDefaultAuthorBtn);

		var descriptionLabel = new Label();
		descriptionLabel.TextProvider = Strings.KeyString("ShipInfo/Description");
		descriptionLabel.DockMode = DockMode.Top;
		descriptionLabel.Height = 32;
		mainContainer.DockedChildren.Add(descriptionLabel);

		var bottomBar = new SimpleBox();
		bottomBar.NineSlice.Flags = 0;
		bottomBar.DockMode = DockMode.Bottom;
		bottomBar.Height = 50;
		mainContainer.DockedChildren.Add(bottomBar);

		_okayBtn = new Button(WidgetRules.Instance.OkayButton);
		_okayBtn.PercentileRect = new Rect(0, 0, 50, 100);
		_okayBtn.Right -= 5;
		_okayBtn.TextProvider = Strings.KeyString("Misc/Okay");
		_okayBtn.Clicked += OnOkayClicked;
		bottomBar.AddChild(_okayBtn);

		var cancelBtn = new Button();
		cancelBtn.PercentileRect = new Rect(50, 0, 50, 100);
		cancelBtn.Left += 5;
		cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
		cancelBtn.Hotkey = Inputs.General.Cancel;
		cancelBtn.Clicked += OnCancelClicked;
		bottomBar.AddChild(cancelBtn);

		// The description takes the room left between the fields above and the buttons.
		_description = new TextEditField(TextEditField.Style.MultiLineWrapped);
		_description.AnchorRect = AnchorPresets.Fill;
		_description.Text = ship.Metadata.Description;
		mainContainer.AddChild(_description);

		RefreshOkayButton();
	}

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
