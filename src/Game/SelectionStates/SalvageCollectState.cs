#nullable enable
using Garvetix.Input;
using Garvetix.Resources;
using Garvetix.Ships.Parts;

namespace Garvetix.Game.SelectionStates
{
	/// <summary>
	/// State for giving the selected ships' crew salvage and collection work by clicking: a nugget
	/// is collected, a part is salvaged (a double click takes the matching contiguous parts as well),
	/// and with the cancel key held the work already given there is cancelled instead.
	/// </summary>
	class SalvageCollectState : BaseSelectionState
	{
		public override bool ClearOnRightClick => true;

		public override bool DisableMinimapClicking => true;

		public SalvageCollectState(GameRoot game) : base(game) { }

		public override void Input()
		{
			if (!Inputs.General.UIClick.WasReleased)
				return;
			bool cancelOnly = Inputs.Game.CancelSalvageCollect;
			int clicks = Inputs.Game.CommandDoubleClick.WasReleased ? 2 : 1;
			bool handled;
			Nugget? nugget = Sim.PlayerInput.GetNuggetUnderCursor();
			if (nugget != null)
			{
				handled = Sim.PlayerInput.HandleNuggetContextClicked(nugget, clicks, cancelOnly);
			}
			else
			{
				Part? part = Sim.PlayerInput.GetPartUnderCursor();
				handled = part != null && Sim.PlayerInput.HandleSalvageContextClicked(part, clicks, false, cancelOnly);
			}
			// Holding append or the salvage key keeps the state for more work.
			if (handled && !Inputs.Game.AppendSelection && !Inputs.Game.Salvage)
				Game.Gui.StateSelectionManager.ClearSelected();
		}

		public override void DrawOverlay()
		{
			if (Sim.PlayerInput.GetNuggetUnderCursor() != null)
			{
				Game.Cursor = Inputs.Game.CancelSalvageCollect ? Sim.Rules.SimGui.CancelSalvageCollectCursor : Sim.Rules.SimGui.SalvageCursor;
				return;
			}
			Part? part = Sim.PlayerInput.GetPartUnderCursor();
			if (part == null)
				return;
			if (Inputs.Game.CancelSalvageCollect)
				Sim.Overlays.DrawCancelSalvageContextOverlay(part);
			else
				Sim.Overlays.DrawSalvageContextOverlay(part);
		}
	}
}
