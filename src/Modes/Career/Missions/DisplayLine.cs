using System;
using Garvetix.Game;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// One line of objective text in the mission GUI, with its state and, when the line can be
	/// clicked, what focusing it does.
	/// </summary>
	internal struct DisplayLine
	{
		public ITextProvider Text;

		public CompletionState State;

		/// <summary>
		/// Null when the line cannot be focused.
		/// </summary>
		public Func<GameRoot, bool> CanFocus;

		public Action<GameRoot> OnFocused;
	}
}
