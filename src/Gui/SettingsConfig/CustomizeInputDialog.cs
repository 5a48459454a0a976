using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;

namespace Garvetix.Gui.SettingsConfig;

/// <summary>
/// Asks for a new binding of one input: the player presses a key, with any modifier keys held, or
/// a mouse button other than the left one (which works the dialog's own buttons). The binding is
/// shown with the other pending bindings it conflicts with. Okay answers the new binding, Clear
/// answers none, Default shows the input's default, and Cancel answers the binding it had.
/// </summary>
internal class CustomizeInputDialog : DialogBase
{
	private static readonly MouseButton[] s_capturedMouseButtons = { MouseButton.Right, MouseButton.Middle, MouseButton.Back, MouseButton.Forward };

	/// <summary>
	/// Physical keys only: the virtual keys (Control, Shift, Alt, DevPanel) and the other names of
	/// the same keys are left out.
	/// </summary>
	private static readonly ViKey[] s_capturedKeys = Enum.GetValues(typeof(ViKey)).Cast<ViKey>()
		.Where(k => k != ViKey.None && k != ViKey.Control && k != ViKey.Shift && k != ViKey.Alt && k != ViKey.DevPanel)
		.Distinct()
		.ToArray();

	private readonly CustomInput _customInput;
	private readonly CustomInputInfo? _current;
	private readonly CustomInputInfo? _default;
	private readonly Dictionary<CustomInput, ControlBindingsTab.CustomInputState> _inputStates;
	private readonly TaskCompletionSource<CustomInputInfo?> _answer = new TaskCompletionSource<CustomInputInfo?>();

	private readonly WindowBox _window;
	private readonly Label _bindingLbl;
	private readonly Label _conflictsLbl;

	/// <summary>
	/// Modifier keys held, in the order they were pressed.
	/// </summary>
	private readonly List<ViKey> _heldModifiers = new List<ViKey>();

	private CustomInputInfo? _binding;

	public static Task<CustomInputInfo?> Show(CustomInput customInput, CustomInputInfo? current, CustomInputInfo? defaultValue,
		Dictionary<CustomInput, ControlBindingsTab.CustomInputState> inputStates)
	{
		var dialog = new CustomizeInputDialog(customInput, current, defaultValue, inputStates);
		App.Director.PushState(dialog);
		return dialog._answer.Task;
	}

	private CustomizeInputDialog(CustomInput customInput, CustomInputInfo? current, CustomInputInfo? defaultValue,
		Dictionary<CustomInput, ControlBindingsTab.CustomInputState> inputStates)
	{
		_customInput = customInput ?? throw new ArgumentNullException(nameof(customInput));
		_inputStates = inputStates ?? throw new ArgumentNullException(nameof(inputStates));
		_current = current;
		_default = defaultValue;
		_binding = current;

		_window = new WindowBox();
		_window.Size = new IntVector2(450, 260);
		_window.BoundsProvider = RootWidget;
		_window.TitleTextProvider = Strings.KeyString("CustomizeInput/Title");
		_window.CloseButton.Clicked += OnCancelClicked;
		_window.AutoClose = false;
		AddChild(_window);

		var mainContainer = new LayoutBox();
		mainContainer.NineSlice.Flags = 0;
		mainContainer.AnchorRect = AnchorPresets.Fill;
		mainContainer.DockedChildren.BorderPadding = new Borders(10);
		mainContainer.DockedChildren.WidgetPadding = new Vector2(0, 10);
		_window.AddChild(mainContainer);

		var promptLbl = new Label();
		promptLbl.TextProvider = Strings.KeyString("CustomizeInput/Prompt");
		promptLbl.AutoSize.AutoHeightMode = AutoSizeMode.Enabled;
		promptLbl.DockMode = DockMode.Top;
		mainContainer.DockedChildren.Add(promptLbl);

		_bindingLbl = new Label();
		_bindingLbl.TextRenderer.FontSize = 24;
		_bindingLbl.AutoSize.AutoHeightMode = AutoSizeMode.Enabled;
		_bindingLbl.DockMode = DockMode.Top;
		mainContainer.DockedChildren.Add(_bindingLbl);

		_conflictsLbl = new Label();
		_conflictsLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
		_conflictsLbl.AutoSize.AutoHeightMode = AutoSizeMode.Enabled;
		_conflictsLbl.DockMode = DockMode.Top;
		mainContainer.DockedChildren.Add(_conflictsLbl);

		var bottomBar = new SimpleBox();
		bottomBar.NineSlice.Flags = 0;
		bottomBar.DockMode = DockMode.Bottom;
		bottomBar.Height = 40;
		mainContainer.DockedChildren.Add(bottomBar);

		var okayBtn = new Button(WidgetRules.Instance.OkayButton);
		okayBtn.PercentileRect = new Rect(0, 0, 25, 100);
		okayBtn.Right -= 5;
		okayBtn.TextProvider = Strings.KeyString("Misc/Okay");
		okayBtn.Clicked += (_, _) => Answer(_binding);
		bottomBar.AddChild(okayBtn);

		var clearBtn = new Button();
		clearBtn.PercentileRect = new Rect(25, 0, 25, 100);
		clearBtn.Left += 5;
		clearBtn.Right -= 5;
		clearBtn.TextProvider = Strings.KeyString("CustomizeInput/Clear");
		clearBtn.Clicked += (_, _) => Answer(null);
		bottomBar.AddChild(clearBtn);

		var defaultBtn = new Button();
		defaultBtn.PercentileRect = new Rect(50, 0, 25, 100);
		defaultBtn.Left += 5;
		defaultBtn.Right -= 5;
		defaultBtn.TextProvider = Strings.KeyString("CustomizeInput/Default");
		defaultBtn.Clicked += (_, _) => SetBinding(_default);
		bottomBar.AddChild(defaultBtn);

		var cancelBtn = new Button();
		cancelBtn.PercentileRect = new Rect(75, 0, 25, 100);
		cancelBtn.Left += 5;
		cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
		cancelBtn.Clicked += OnCancelClicked;
		bottomBar.AddChild(cancelBtn);

		WidgetRules.AddDialogTweens(this, _window);
		WidgetRules.AddBlur(_window);

		SetBinding(current);
	}

	protected override void Popped()
	{
		base.Popped();
		// Closed some other way than by a button: the binding stays as it was.
		_answer.TrySetResult(_current);
	}

	protected override void Update(Action updateParent)
	{
		base.Update(updateParent);

		KeyboardInput keyboard = App.Keyboard;
		_heldModifiers.RemoveAll(key => !keyboard.IsKeyDown(key));
		foreach (ViKey key in s_capturedKeys)
		{
			if (!keyboard.WasKeyPressed(key))
				continue;

			if (keyboard.HotkeyExclusiveModifiers.Contains(key))
			{
				if (!_heldModifiers.Contains(key))
					_heldModifiers.Add(key);
			}
			else
			{
				SetBinding(new CustomInputInfo(_heldModifiers.Append(key).ToArray(), null));
			}
		}
		foreach (MouseButton button in s_capturedMouseButtons)
		{
			if (App.Mouse[button].WasPressed)
				SetBinding(new CustomInputInfo(_heldModifiers.Count > 0 ? _heldModifiers.ToArray() : null, new[] { button }));
		}
	}

	private void SetBinding(CustomInputInfo? binding)
	{
		_binding = binding;
		_bindingLbl.Text = binding?.ToString() ?? Strings.GetText("Inputs/None");

		// The other actions whose pending bindings this one would set off, or that would set it
		// off.
		string[] conflicts = binding == null
			? Array.Empty<string>()
			: _inputStates.Values
				.Where(state => state.CustomInput != _customInput && state.ConflictsWith(binding, _customInput))
				.Select(state => state.InputName.Text)
				.ToArray();
		_conflictsLbl.Text = conflicts.Length > 0
			? Strings.FormatText("CustomizeInput/ConflictsFmt", string.Join(", ", conflicts))
			: "";
	}

	private void OnCancelClicked(object? sender, EventArgs e) => Answer(_current);

	private void Answer(CustomInputInfo? binding)
	{
		_answer.TrySetResult(binding);
		Close();
	}
}
