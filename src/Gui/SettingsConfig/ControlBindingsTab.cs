/*
 * Builds a settings tab that finds every rebindable input by reflection over the nested types of
 * Inputs, groups them by category and lets the user edit a primary and a secondary binding for
 * each. Pending edits live in CustomInputState objects held in one dictionary keyed by
 * CustomInput, so an input listed twice shares one state. Each CustomInputWidget writes into its
 * state and raises Changed. The tab then rechecks conflict markers on every widget and sets its
 * change flag. ApplySettings later copies the pending bindings into the CustomInput objects.
 * CreateSettingsGui fills the collections that the search, defaults and change handlers work on.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvetix.Gui.SettingsConfig;

internal class ControlBindingsTab : SettingsTab
{
	/// <summary>
	/// Holds the bindings being edited apart from the CustomInput until Apply writes them back, so
	/// leaving the tab without applying leaves the live input unchanged.
	/// </summary>
	public class CustomInputState
	{
		public readonly CustomInput CustomInput;
		public readonly ITextProvider CategoryName;
		public readonly ITextProvider InputName;
		/// <summary>
		/// Either binding may be null, meaning unbound; every check below tests for null, and the
		/// widget shows an empty button label.
		/// </summary>
		public CustomInputInfo CurPrimary;
		public CustomInputInfo CurSecondary;

		public CustomInputState(CustomInput ci, ITextProvider categoryName, ITextProvider inputName)
		{
			CustomInput = ci ?? throw new ArgumentNullException(nameof(ci));
			CategoryName = categoryName ?? throw new ArgumentNullException(nameof(categoryName));
			InputName = inputName ?? throw new ArgumentNullException(nameof(inputName));
			CurPrimary = ci.Primary;
			CurSecondary = ci.Secondary;
		}

		/// <summary>
		/// Compares with object.Equals before overwriting, so a null that stays null counts as
		/// unchanged; returns true if either slot differs.
		/// </summary>
		public bool Apply()
		{
			bool hasChanges = !Equals(CustomInput.Primary, CurPrimary) || !Equals(CustomInput.Secondary, CurSecondary);
			CustomInput.Primary = CurPrimary;
			CustomInput.Secondary = CurSecondary;
			return hasChanges;
		}

		/// <summary>
		/// Tests a candidate binding `info`, belonging to customInput, against both pending
		/// bindings here; the forward test uses the other input's ExclusiveModifiers flag and the
		/// reverse test uses this input's flag.
		/// </summary>
		public bool ConflictsWith(CustomInputInfo info, CustomInput customInput)
		{
			if (info == null) throw new ArgumentNullException(nameof(info));
			if (customInput == null) throw new ArgumentNullException(nameof(customInput));

			if (!CanConflictWith(customInput, out bool isForwardConflicting, out bool isReverseConflicting)) return false;
			if (CurPrimary != null)
			{
				if (isForwardConflicting && CurPrimary.WillTrigger(info, customInput.ExclusiveModifiers)) return true;
				if (isReverseConflicting && info.WillTrigger(CurPrimary, CustomInput.ExclusiveModifiers)) return true;
			}
			if (CurSecondary != null)
			{
				if (isForwardConflicting && CurSecondary.WillTrigger(info, customInput.ExclusiveModifiers)) return true;
				if (isReverseConflicting && info.WillTrigger(CurSecondary, CustomInput.ExclusiveModifiers)) return true;
			}
			return false;
		}
		/// <summary>
		/// Compares this state with every other state, skipping itself by reference; the first
		/// conflict returns true, and an empty dictionary gives false.
		/// </summary>
		public bool IsPrimaryConflicted(Dictionary<CustomInput, CustomInputState> inputStates)
		{
			if (inputStates == null) throw new ArgumentNullException(nameof(inputStates));
			foreach ((_, CustomInputState other) in inputStates)
			{
				if (other != this)
				{
					if (PrimaryConflictsWith(other)) return true;
				}
			}
			return false;
		}
		public bool IsSecondaryConflicted(Dictionary<CustomInput, CustomInputState> inputStates)
		{
			if (inputStates == null) throw new ArgumentNullException(nameof(inputStates));
			foreach ((_, CustomInputState other) in inputStates)
			{
				if (other != this)
				{
					if (SecondaryConflictsWith(other)) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks only this state's primary against both of the other state's bindings, in both
		/// directions allowed by CanConflictWith.
		/// </summary>
		private bool PrimaryConflictsWith(CustomInputState other)
		{
			if (other == null) throw new ArgumentNullException(nameof(other));

			if (!CanConflictWith(other.CustomInput, out bool isForwardConflicting, out bool isReverseConflicting)) return false;
			if (CurPrimary != null && isForwardConflicting)
			{
				if (other.CurPrimary != null && CurPrimary.WillTrigger(other.CurPrimary, other.CustomInput.ExclusiveModifiers)) return true;
				if (other.CurSecondary != null && CurPrimary.WillTrigger(other.CurSecondary, other.CustomInput.ExclusiveModifiers)) return true;
			}
			if (isReverseConflicting)
			{
				if (other.CurPrimary != null && CurPrimary != null && other.CurPrimary.WillTrigger(CurPrimary, CustomInput.ExclusiveModifiers)) return true;
				if (other.CurSecondary != null && CurPrimary != null && other.CurSecondary.WillTrigger(CurPrimary, CustomInput.ExclusiveModifiers)) return true;
			}
			return false;
		}
		/// <summary>
		/// Mirrors PrimaryConflictsWith for the secondary slot, so each button's marker reflects
		/// only its own binding.
		/// </summary>
		private bool SecondaryConflictsWith(CustomInputState other)
		{
			if (other == null) throw new ArgumentNullException(nameof(other));

			if (!CanConflictWith(other.CustomInput, out bool isForwardConflicting, out bool isReverseConflicting)) return false;
			if (CurSecondary != null && isForwardConflicting)
			{
				if (other.CurPrimary != null && CurSecondary.WillTrigger(other.CurPrimary, other.CustomInput.ExclusiveModifiers)) return true;
				if (other.CurSecondary != null && CurSecondary.WillTrigger(other.CurSecondary, other.CustomInput.ExclusiveModifiers)) return true;
			}
			if (isReverseConflicting)
			{
				if (other.CurPrimary != null && CurSecondary != null && other.CurPrimary.WillTrigger(CurSecondary, CustomInput.ExclusiveModifiers)) return true;
				if (other.CurSecondary != null && CurSecondary != null && other.CurSecondary.WillTrigger(CurSecondary, CustomInput.ExclusiveModifiers)) return true;
			}
			return false;
		}

		/// <summary>
		/// Decides whether two inputs may clash at all: their contexts must conflict, differing UI
		/// cursor contexts rule it out only when both are set, and either DontConflictWith
		/// predicate can veto.
		/// </summary>
		private bool CanConflictWith(CustomInput other, out bool isForwardConflicting, out bool isReverseConflicting)
		{
			isForwardConflicting = false;
			isReverseConflicting = false;

			if (!CustomInput.Context.ConflictsWith(other.Context)) return false;
			if (CustomInput.UICursorContext != null && other.UICursorContext != null && CustomInput.UICursorContext != other.UICursorContext) return false;
			if (CustomInput.DontConflictWith?.Invoke(other) == true) return false;
			if (other.DontConflictWith?.Invoke(CustomInput) == true) return false;
			// Inputs that ignore non-exclusive conflicts are exempt only when neither side uses
			// exclusive modifiers.
			if ((CustomInput.IgnoreNonExclusiveConflicts || other.IgnoreNonExclusiveConflicts) && !CustomInput.ExclusiveModifiers && !other.ExclusiveModifiers) return false;
			// Example: this exclusive and other not gives forward false and reverse true; both
			// non-exclusive gives both true.
			isForwardConflicting = other.ExclusiveModifiers || CustomInput.ExclusiveModifiers == other.ExclusiveModifiers;
			isReverseConflicting = CustomInput.ExclusiveModifiers || CustomInput.ExclusiveModifiers == other.ExclusiveModifiers;
			return isForwardConflicting || isReverseConflicting;
		}
	}
	/// <summary>
	/// One row per input: name label in the left half, primary and secondary buttons in a quarter
	/// each.
	/// </summary>
	private class CustomInputWidget : SimpleBox
	{
		private readonly CustomInputState _state;
		private readonly Button _primaryBtn;
		private readonly Button _secondaryBtn;
		private readonly Label _primaryConflictLbl;
		private readonly Label _secondaryConflictLbl;

		public event Action Changed;
		/// <summary>
		/// Search matches this name, which comes from the state. When a state is shared, this is
		/// the name from the first registration, not the `name` passed to this widget.
		/// </summary>
		public string InputName => _state.InputName.Text;

		public CustomInputWidget(CustomInputState state, ITextProvider name, ITextProvider description, Dictionary<CustomInput, CustomInputState> inputStates)
		{
			_state = state ?? throw new ArgumentNullException(nameof(state));
			if (name == null) throw new ArgumentNullException(nameof(name));

			Height = 40;
			Children.BorderPadding = new Borders(2);

			// Dynamic inputs pass a null description, so no tooltip is set for them.
			if (description != null)
				ToolTips.TextProvider = description;

			Label nameLbl = new()
			{
				PercentileRect = new Rect(0, 0, 50, 100),
				TextProvider = name,
				TextRenderer =
				{
					HAlignment = Halfling.Graphics.Text.HAlignment.Left,
					FontSize = 14,
					Padding = new Borders(10, 0, 0, 0)
				}
			};
			AddChild(nameLbl);

			_primaryBtn = new Button
			{
				PercentileRect = new Rect(50, 0, 25, 100),
				Text = _state.CurPrimary?.ToString() ?? "",
				StateNormalTextRenderer = { XmlFormatting = true, FontSize = 14 },
				StateHighlightedTextRenderer = { XmlFormatting = true, FontSize = 14 },
				StatePressedTextRenderer = { XmlFormatting = true, FontSize = 14 },
				StateDisabledTextRenderer = { XmlFormatting = true, FontSize = 14 }
			};
			// Together with `Left += 1` on the secondary button, this pulls in the two facing
			// edges so the buttons do not touch.
			_primaryBtn.Right -= 1;
			// Whatever the dialog returns, including null, replaces the pending binding. Changed
			// then lets the tab recompute conflicts for all rows.
			_primaryBtn.Clicked += async (_, _) =>
			{
				_state.CurPrimary = await CustomizeInputDialog.Show(_state.CustomInput, _state.CurPrimary, _state.CustomInput.DefaultPrimary, inputStates);
				_primaryBtn.Text = _state.CurPrimary?.ToString() ?? "";
				Changed?.Invoke();
			};
			AddChild(_primaryBtn);

			_primaryConflictLbl = new Label { Text = "❗" };
			_primaryConflictLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
			_primaryConflictLbl.TextRenderer.Font = WidgetRules.Instance.GlowFont;
			_primaryConflictLbl.TextRenderer.FontSize = 24;
			_primaryConflictLbl.PercentileHeight = 100;
			_primaryConflictLbl.AutoSize.AutoWidthMode = AutoSizeMode.Expand;
			// Puts the marker label into the button's component list just before the normal-state
			// text renderer and gives it that renderer's rect, so it sits in the button's text
			// area. RefreshConflicted shows or hides it.
			_primaryBtn.Components.Insert(_primaryBtn.Components.IndexOf(_primaryBtn.StateNormalTextRenderer), new WidgetSingleChild<Label>(_primaryBtn.StateNormalTextRenderer.RectProvider, _primaryConflictLbl));

			_secondaryBtn = new Button
			{
				PercentileRect = new Rect(75, 0, 25, 100),
				Text = _state.CurSecondary?.ToString() ?? "",
				StateNormalTextRenderer = { XmlFormatting = true, FontSize = 14 },
				StateHighlightedTextRenderer = { XmlFormatting = true, FontSize = 14 },
				StatePressedTextRenderer = { XmlFormatting = true, FontSize = 14 },
				StateDisabledTextRenderer = { XmlFormatting = true, FontSize = 14 }
			};
			_secondaryBtn.Left += 1;
			_secondaryBtn.Clicked += async (_, _) =>
			{
				_state.CurSecondary = await CustomizeInputDialog.Show(_state.CustomInput, _state.CurSecondary, _state.CustomInput.DefaultSecondary, inputStates);
				_secondaryBtn.Text = _state.CurSecondary?.ToString() ?? "";
				Changed?.Invoke();
			};
			AddChild(_secondaryBtn);

			_secondaryConflictLbl = new Label { Text = "❗" };
			_secondaryConflictLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
			_secondaryConflictLbl.TextRenderer.Font = WidgetRules.Instance.GlowFont;
			_secondaryConflictLbl.TextRenderer.FontSize = 24;
			_secondaryConflictLbl.PercentileHeight = 100;
			_secondaryConflictLbl.AutoSize.AutoWidthMode = AutoSizeMode.Expand;
			_secondaryBtn.Components.Insert(_secondaryBtn.Components.IndexOf(_secondaryBtn.StateNormalTextRenderer), new WidgetSingleChild<Label>(_secondaryBtn.StateNormalTextRenderer.RectProvider, _secondaryConflictLbl));
		}

		/// <summary>
		/// Passing false lets a caller reset many rows and run one conflict refresh afterward
		/// instead of one per row.
		/// </summary>
		public void SetToDefault(bool invokeChanged)
		{
			_state.CurPrimary = _state.CustomInput.DefaultPrimary;
			_primaryBtn.Text = _state.CurPrimary?.ToString() ?? "";
			_state.CurSecondary = _state.CustomInput.DefaultSecondary;
			_secondaryBtn.Text = _state.CurSecondary?.ToString() ?? "";
			if (invokeChanged) Changed?.Invoke();
		}

		public void RefreshConflicted(Dictionary<CustomInput, CustomInputState> inputStates)
		{
			if (inputStates == null) throw new ArgumentNullException(nameof(inputStates));
			// Sets each marker's visibility separately, so a row can flag its primary, its
			// secondary or both.
			_primaryConflictLbl.SelfActive = _state.IsPrimaryConflicted(inputStates);
			_secondaryConflictLbl.SelfActive = _state.IsSecondaryConflicted(inputStates);
		}
	}
	/// <summary>
	/// Shared with every widget and dialog for conflict checks; keyed by CustomInput so duplicates
	/// reuse one state.
	/// </summary>
	private readonly Dictionary<CustomInput, CustomInputState> _inputStates = new();
	private readonly List<CustomInputWidget> _inputWidgets = new();
	/// <summary>
	/// Pairs each category widget with its inputs box so search can hide categories that have no
	/// visible rows.
	/// </summary>
	private readonly List<(Widget Category, LayoutBox Inputs)> _inputCategories = new();

	private bool _hasChanges;

	public override bool HasChanges() => _hasChanges;
	/// <summary>
	/// The non-short-circuit |= makes every state apply even after one change is found.
	/// Strings.Reload runs only when at least one binding actually differed.
	/// </summary>
	public override void ApplySettings()
	{
		bool hasChanges = false;
		foreach (CustomInputState inputState in _inputStates.Values)
		{
			hasChanges |= inputState.Apply();
		}
		_hasChanges = false;
		if (hasChanges)
			Strings.Reload();
	}
	public override void CreateSettingsGui(ScrollBox page)
	{
		SimpleBox header = new()
		{
			Height = 28,
			NineSlice = { Flags = NineSliceFlags.None }
		};
		page.AddChild(header);
		{
			TextSearchField searchField = new()
			{
				PercentileRect = new Rect(0, 0, 50, 100),
				Right = -5,
			};
			header.AddChild(searchField);
			searchField.TextChanged += OnSearchChanged;

			Button defaultsBtn = new()
			{
				PercentileRect = new Rect(50, 0, 50, 100),
				Left = 5,
				TextProvider = Strings.KeyString("Settings/Controls/Defaults"),
			};
			header.AddChild(defaultsBtn);
			defaultsBtn.Clicked += OnDefaultsClicked;
		}
		// Only nested types with InputCategoryAttribute become categories. Inside them, only
		// public static fields and properties carrying the matching attributes produce rows.
		foreach (Type inputType in typeof(Inputs).GetNestedTypes())
		{
			InputCategoryAttribute? catAttr = inputType.GetCustomAttribute<InputCategoryAttribute>();
			if (catAttr == null) continue;

			Widget category = CreateToggledCategory(catAttr.Name, false, out LayoutBox inputsBox, out _);
			page.AddChild(category);
			_inputCategories.Add((category, inputsBox));

			foreach (FieldInfo info in inputType.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				CustomInputAttribute? inputAttr = info.GetCustomAttribute<CustomInputAttribute>();
				if (inputAttr != null)
				{
					CustomInput ci = (CustomInput)info.GetValue(null)!;
					// Reuses an existing state so an input found twice shares its pending
					// bindings; the category and name of the first occurrence are kept.
					if (!_inputStates.TryGetValue(ci, out CustomInputState? state))
					{
						_inputStates.Add(ci, state = new CustomInputState(ci, catAttr.Name, inputAttr.Name));
					}
					CustomInputWidget widget = new(state, inputAttr.Name, inputAttr.Description, _inputStates);
					widget.Changed += OnInputChanged;
					inputsBox.AddChild(widget);
					_inputWidgets.Add(widget);
				}

				CustomInputArrayAttribute? inputArrAttr = info.GetCustomAttribute<CustomInputArrayAttribute>();
				if (inputArrAttr != null)
				{
					CustomInput[] inputs = (CustomInput[])info.GetValue(null)!;
					for (int i = 0; i < inputs.Length; i++)
					{
						// Names are formatted from the index plus IndexOffset. Example: i = 0 with
						// IndexOffset 1 formats index 1.
						FormattedKeyString name = inputArrAttr.FormatName(i + inputArrAttr.IndexOffset);
						FormattedKeyString description = inputArrAttr.FormatDescription(i + inputArrAttr.IndexOffset);
						CustomInput ci = inputs[i];
						if (!_inputStates.TryGetValue(ci, out CustomInputState? state))
						{
							_inputStates.Add(ci, state = new CustomInputState(ci, catAttr.Name, name));
						}
						CustomInputWidget widget = new(state, name, description, _inputStates);
						widget.Changed += OnInputChanged;
						inputsBox.AddChild(widget);
						_inputWidgets.Add(widget);
					}
				}
			}
			foreach (PropertyInfo info in inputType.GetProperties(BindingFlags.Public | BindingFlags.Static))
			{
				DynamicCustomInputsAttribute? inputAttr = info.GetCustomAttribute<DynamicCustomInputsAttribute>();
				if (inputAttr == null) continue;

				// The property must yield CustomInput and KeyString pairs; each pair becomes a row
				// with no description.
				IEnumerable<KeyValuePair<CustomInput, KeyString>> inputs = (IEnumerable<KeyValuePair<CustomInput, KeyString>>)info.GetValue(null)!;
				foreach ((CustomInput ci, KeyString name) in inputs)
				{
					if (!_inputStates.TryGetValue(ci, out CustomInputState? state))
					{
						_inputStates.Add(ci, state = new CustomInputState(ci, catAttr.Name, name));
					}
					CustomInputWidget widget = new(state, name, null, _inputStates);
					widget.Changed += OnInputChanged;
					inputsBox.AddChild(widget);
					_inputWidgets.Add(widget);
				}
			}
		}
		WidgetRules.AddChildrenLocationTweens(page.Children);
		// Computes the initial conflict markers, but OnInputChanged also sets _hasChanges. The
		// next line clears it so a freshly built tab reports no changes.
		OnInputChanged();
		_hasChanges = false;
	}
	private void OnSearchChanged(object? sender, Halfling.Events.ValueChangedEventArgs<string> e)
	{
		foreach (CustomInputWidget widget in _inputWidgets)
		{
			// A culture-aware, case-insensitive substring match; an empty search string matches
			// every row.
			widget.SelfActive = widget.InputName.Contains(e.NewValue, StringComparison.CurrentCultureIgnoreCase);
		}
		foreach ((Widget category, LayoutBox box) in _inputCategories)
		{
			// A category stays visible while any row in its box is still active.
			category.SelfActive = box.Children.Any(c => c.SelfActive);
		}
	}
	/// <summary>
	/// Only an OK response resets the rows. They are reset without raising Changed, then one
	/// OnInputChanged refreshes markers and marks the tab changed.
	/// </summary>
	private async void OnDefaultsClicked(object? sender, EventArgs e)
	{
		TwoButtonDialog.DialogResponse resp = await TwoButtonDialog.Show(Strings.GetText("Settings/Controls/ConfirmDefaults"), null, null);
		if (resp == TwoButtonDialog.DialogResponse.OK)
		{
			foreach (CustomInputWidget widget in _inputWidgets)
			{
				widget.SetToDefault(false);
			}
			OnInputChanged();
		}
	}
	/// <summary>
	/// Refreshes every row, because changing one binding can create or clear conflicts on other
	/// inputs as well.
	/// </summary>
	private void OnInputChanged()
	{
		foreach (CustomInputWidget widget in _inputWidgets)
		{
			widget.RefreshConflicted(_inputStates);
		}
		_hasChanges = true;
	}
}
