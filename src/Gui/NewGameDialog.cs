/*
 * Builds a centered mode-selection dialog with a heading, one image button per single-player mode
 * in SPModes.ModesInOrder order, a separator and a cancel bar. Clicking a mode button pops this
 * dialog from App.Director and pushes a NewGameConfigDialog for that mode, handing it this dialog
 * and the showFakeBackground flag. That config dialog's StartingNewGame event is relayed as this
 * dialog's own. The relay reads the handler list only when the config dialog raises its event, so
 * subscribers added after construction still receive it. Cancel only pops this dialog.
 */
using System;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Halfling;
using Halfling.Application;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;

namespace Garvetix.Gui;

internal class NewGameDialog : DialogBase
{
    public NewGameDialog(bool showFakeBackground)
    {
        // The menu spans 550 units around the horizontal center (Left -275 to Right 275), and its
        // height is measured from children stacked top to bottom with 20 units of border and gap
        // padding.
        LayoutBox menu = new()
        {
            AnchorRect = AnchorPresets.Center,
            Left = -275f,
            Right = 275f,
            AutoSize =
            {
                AutoHeightMode = AutoSizeMode.Measure,
                Anchor = new(0.5f),
            },
            Children =
            {
                BorderPadding = new(20f),
                WidgetPadding = new(20f),
                LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
            }
        };
        AddChild(menu);
        {
            Label label = new()
            {
                TextProvider = Strings.KeyString("NewGame/SelectMode"),
                TextRenderer =
                {
                    FontSize = 28
                },
                AutoSize =
                {
                    AutoHeightMode = AutoSizeMode.Measure
                }
            };
            menu.AddChild(label);
        }
        // The Clicked lambda below captures modeInfo; foreach gives each iteration its own
        // variable, so every button opens its own mode.
        foreach (SPModes.ModeInfo modeInfo in SPModes.ModesInOrder)
        {
            // All four state text renderers get identical settings, so the mode name looks the
            // same whether the button is normal, highlighted, pressed or disabled.
            ImageButton button = new(modeInfo.Metadata.GetLargeIcon(modeInfo.ConfigGuiType!))
            {
                AutoSize =
                {
                    AutoHeightMode = AutoSizeMode.Measure,
                    MinHeight = 100f,
                },
                TextProvider = modeInfo.Metadata.NameKey,
                StateNormalTextRenderer =
                {
                    Color = WidgetRules.Instance.GoodTextColor,
                    FontSize = 32,
                    HAlignment = HAlignment.Left,
                    VAlignment = VAlignment.Top,
                    Padding = new Borders(0f, 5f, 10f, 10f),
                },
                StateHighlightedTextRenderer =
                {
                    Color = WidgetRules.Instance.GoodTextColor,
                    FontSize = 32,
                    HAlignment = HAlignment.Left,
                    VAlignment = VAlignment.Top,
                    Padding = new Borders(0f, 5f, 10f, 10f),
                },
                StatePressedTextRenderer =
                {
                    Color = WidgetRules.Instance.GoodTextColor,
                    FontSize = 32,
                    HAlignment = HAlignment.Left,
                    VAlignment = VAlignment.Top,
                    Padding = new Borders(0f, 5f, 10f, 10f),
                },
                StateDisabledTextRenderer =
                {
                    Color = WidgetRules.Instance.GoodTextColor,
                    FontSize = 32,
                    HAlignment = HAlignment.Left,
                    VAlignment = VAlignment.Top,
                    Padding = new Borders(0f, 5f, 10f, 10f),
                },
                ImageRectController =
                {
                    InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.Relative,
                    InnerRectSize = new(98f, 98f),
                }
            };
            menu.AddChild(button);
            // The description renderer reuses the title renderer's rect provider, so both texts
            // lay out in the same area and are kept apart only by their different paddings;
            // ShrinkToFit scales long descriptions down instead of letting them overflow.
            var textRenderer = new Halfling.Gui.Components.Graphics.WidgetTextRenderer(button.StateNormalTextRenderer.RectProvider);
            textRenderer.CopySettingsFrom(Label.Default!.TextRenderer);
            textRenderer.TextProvider = modeInfo.Metadata.DescriptionKey;
            textRenderer.Padding = new Borders(2f, 45f, 10f, 10f);
            textRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            textRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
            textRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.ShrinkToFit;
            button.Components.Add(textRenderer);
            // Max keeps the larger of the existing content size and the description's size, so a
            // description taller than the image area still grows the button beyond its 100-unit
            // minimum height.
            button.ImageRectController.RemainderContentsDesiredSizeProvider = new Halfling.Gui.Components.AutoSizing.DesiredSizeMultiProvider(
                Halfling.Gui.Components.AutoSizing.DesiredSizeMultiOperation.Max,
                button.ImageRectController.RemainderContentsDesiredSizeProvider,
                textRenderer);
            button.Clicked += (_, _) =>
            {
                // This dialog is popped before the config dialog is pushed, so the config dialog
                // replaces it on the director's stack.
                App.Director.PopState(this);
                var dialog = new NewGameConfigDialog(this,
                    modeInfo,
                    showFakeBackground);
                dialog.StartingNewGame += (_, _) =>
                {
                    this.StartingNewGame?.Invoke(this, EventArgs.Empty);
                };
                App.Director.PushState(dialog);
            };
        }
        menu.AddChild(new MenuSeparator());
        LayoutBox buttonBar = new()
        {
            NineSlice =
            {
                Flags = NineSliceFlags.None,
            },
            Height = 50f,
            Children =
            {
                ClipChildren = false
            }
        };
        menu.AddChild(buttonBar);
        // The 30%-wide button starts at 35%, so its middle sits at 35 + 30/2 = 50%, centering it
        // in the bar.
        Button cancelButton = new()
        {
            PercentileRect = new(35f, 0f, 30f, 100f),
            TextProvider = Strings.KeyString("Misc/Cancel"),
            Hotkey = Inputs.General.Cancel,
        };
        cancelButton.Clicked += OnCancelClicked;
        buttonBar.AddChild(cancelButton);

        // Tweens and blur are attached only after every child widget has been added.
        WidgetRules.AddDialogTweens(this);
        WidgetRules.AddBlur(menu);
    }

    public event EventHandler<EventArgs>? StartingNewGame;

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        App.Director.PopState(this);
    }
}
