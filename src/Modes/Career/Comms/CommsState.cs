/*
 * A selection state drives the comms window. For the single selected ship it picks a hail target,
 * sets the cursor, hails on the UseTool press and draws a radio link to the target or toward the
 * mouse. CommsToolbox creates it and selects it while the window is open. The toolbox also sets
 * OverrideTargetShip from a hovered hail button or a pending call. DrawUnderlay clears the
 * override after drawing, so it lasts one frame unless something sets it again.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using JetBrains.Annotations;

namespace Garvetix.Modes.Career.Comms
{
	internal class CommsState : BaseSelectionState
	{
		public CommsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Comms;
		public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;

		public override bool ClearOnEscape => false;
		public override bool DisableSelectionOverlays => true;

		public Ship OverrideTargetShip { get; set; }

		private readonly CommsToolbox _toolbox;

		public CommsState(CommsToolbox toolbox) : base(toolbox.Game)
		{
			if (toolbox == null) throw new ArgumentNullException(nameof(toolbox));

			_toolbox = toolbox;
		}


		public override void Input()
		{
			Ship selectedShip = Sim.PlayerInput.GetSingleSelectedShip();
			if (selectedShip == null)
				return;

			Ship targetShip = GetTargetShip(selectedShip);
			if (OverrideTargetShip == null)
				Game.Cursor = targetShip != null ? Rules.CursorValid : Rules.CursorInvalid;

			// DoShipCall itself drops the press while another call is pending or while a comm
			// window for the target is already open.
			if (Inputs.Game.UseTool.WasPressed && targetShip != null)
				_toolbox.DoShipCall(targetShip);
		}

		public override void DrawUnderlay()
		{
			// Hides the link while the GUI has taken the mouse, unless an override from a hovered
			// row or a pending call still names a target.
			if (Game.Gui.Reacted && OverrideTargetShip == null)
				return;

			Ship selectedShip = Sim.PlayerInput.GetSingleSelectedShip();
			if (selectedShip == null)
				return;

			Ship targetShip = GetTargetShip(selectedShip);

			// Without a target the link ends at the mouse with targetRadius 0, and its width there
			// is twice the caller's radius. A caller of radius 50 gives a quad 100 wide at the
			// ship and 200 wide at the cursor.
			if (targetShip != null)
				DrawRadioUnderlay(selectedShip.WorldBoundingCircle, targetShip.WorldBoundingCircle,
				                  targetShip.WorldBoundingRadius, Rules.RadioUnderlayTargetedMaterial);
			else
				DrawRadioUnderlay(selectedShip.WorldBoundingCircle,
				                  new Circle(Sim.WorldMouseLoc, selectedShip.WorldBoundingCircle.Radius * 2f), 0,
				                  Rules.RadioUnderlayUntargetedMaterial);

			OverrideTargetShip = null;
		}

		/// <summary>
		/// Draws the radio link as one quad from the calling ship toward the target: as wide as the
		/// caller where it starts and as the target circle where it ends, which is targetRadius
		/// short of the target's center, at its edge. The material runs across the link in U and
		/// along it in V.
		/// </summary>
		private static void DrawRadioUnderlay(Circle from, Circle to, float targetRadius, IMaterial material)
		{
			Vector2 dir = (to.Center - from.Center).Normalize();
			// Skips drawing when the direction comes out zero, as when the two centers coincide.
			if (dir == Vector2.Zero)
				return;
			Vector2 side = new Vector2(-dir.Y, dir.X);
			Vector2 end = to.Center - dir * targetRadius;
			App.Graphics.SetToMaterial(material);
			App.Graphics.Draw(new Quad(from.Center - side * from.Radius, from.Center + side * from.Radius,
			                           end - side * to.Radius, end + side * to.Radius, Color.White));
		}

		/// <summary>
		/// Checks the override first, then the GUI's mouse-over indicator ship, then the world ship
		/// under the cursor. The last two count only if CanShipCallShip allows them, and null means
		/// there is no target.
		/// </summary>
		private Ship GetTargetShip(Ship selectedShip)
		{
			if (OverrideTargetShip != null)
				return OverrideTargetShip;

			Ship lastOver = Game.Gui.GetMouseOverIndicatorShip();
			if (lastOver != null && SimMode.CanShipCallShip(selectedShip, lastOver))
				return lastOver;

			return Sim.PlayerInput.GetShipUnderCursor(s => SimMode.CanShipCallShip(selectedShip, s));
		}
	}
}
