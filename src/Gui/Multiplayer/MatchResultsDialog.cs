/*
 * Shows a centered dialog whose LayoutBox grows to fit its content, with a Close button in a row
 * docked to the bottom; Box is public so callers can fill it. Clicking Close pops this dialog's
 * state from the application director. The dialog gets the shared dialog tweens and the box gets a
 * blur.
 */
namespace Garvetix.Gui.Multiplayer;

using System;
using Garvetix.Game;
using Garvetix.Input;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Localization;
using JetBrains.Annotations;
using Garvetix.Multiplayer;

internal class MatchResultsDialog : DialogBase
{
	public LayoutBox Box { get; }

	public MatchResultsDialog(GameRoot Game) : base()
	{
		Box = new()
		{
			AnchorRect = AnchorPresets.Center,
			AutoSize =
			{
				AutoWidthMode = AutoSizeMode.ExpandToFitChildren,
				AutoHeightMode = AutoSizeMode.ExpandToFitChildren,
				Bounds = Game.Gui.ScaledBoundsProvider,
				Anchor = new Vector2(0.5f, 0.5f),
			},
			DockedChildren = { BorderPadding = new(20f) },
			Children = { BorderPadding = new(0f, 0f, 0f, 20f) },
		};

		AddChild(Box);

		var closeLayout = new LayoutBox
		{
			NineSlice = { Flags = NineSliceFlags.None },
			DockMode = DockMode.Bottom,
			Height = 32f,
		};
		// The close row is docked to the bottom of Box, so it sits apart from whatever is added to
		// Box.Children.
		Box.DockedChildren.Add(closeLayout);

		Button closeButton = new()
		{
			TextProvider = Strings.KeyString("Misc/Close"),
			AnchorRect = new(0.5f, 0f, 0f, 1f),
			AutoSize =
			{
				AutoWidthMode = AutoSizeMode.ExpandToFitChildren,
				WidthPadding = 40f,
				Anchor = new Vector2(0.5f, 0f),
			},
			Hotkey = Inputs.General.Cancel,
		};

		closeButton.Clicked += OnCloseClicked;
		closeLayout.AddChild(closeButton);
		WidgetRules.AddDialogTweens(this);

		WidgetRules.AddBlur(Box);
	}

	private void OnCloseClicked(object sender, EventArgs e)
	{
		// Pops this dialog's own state by reference, not whichever state happens to be on top.
		App.Director.PopState(this);
	}
}
