#nullable enable
using System;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Halfling.Geometry;

namespace Garvetix.Game.SelectionStates
{
	/// <summary>
	/// State for starting a new ship: clicking in space asks, for every player, for a new ship of
	/// the class chosen on the button, for the local player at that place, with the default roles
	/// and paint of the settings. Where the mode refuses, its reason is shown at the cursor.
	/// </summary>
	class NewShipState : BaseSelectionState
	{
		private readonly Func<ShipRules> _getShipClass;

		public override bool ClearOnRightClick => true;

		public override bool DisableMinimapClicking => true;

		public NewShipState(GameRoot game, Func<ShipRules> getShipClass) : base(game)
		{
			_getShipClass = getShipClass ?? throw new ArgumentNullException(nameof(getShipClass));
		}

		public override void Input()
		{
			if (!Inputs.General.UIClick.WasReleased)
				return;
			Vector2 loc = Sim.WorldMouseLoc;
			if (!Sim.Mode.AllowStartNewShip(Game.LocalPlayerIndex, loc, out string? errorText))
			{
				PlayErrorSound();
				if (errorText != null)
					Game.Gui.CreateFloatingText(errorText, loc, WidgetRules.Instance.BadTextColor);
				return;
			}
			ShipRules shipClass = _getShipClass();
			Game.NetManager.EnqueueInput(new MPNewShipInput(shipClass.ID, shipClass.NameKey.Text, Game.LocalPlayerIndex, loc,
				Settings.DefaultRoles, Settings.DefaultPaintScheme));
			// Holding append keeps placing ships.
			if (!Inputs.Game.AppendSelection)
				Game.Gui.StateSelectionManager.ClearSelected();
		}

		public override void DrawOverlay()
		{
			if (!Sim.Mode.AllowStartNewShip(Game.LocalPlayerIndex, Sim.WorldMouseLoc, out string? errorText) && errorText != null)
				DrawTextUnderCursor(errorText, error: true);
			else
				DrawTextUnderCursor(_getShipClass().NameKey.Text);
		}
	}
}
