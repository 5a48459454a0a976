using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Game.Gui.Crew
{
	/// <summary>
	/// State for picking crew members of the local player's ships by clicking them: a click picks
	/// the crew member under the cursor instead of the ones picked before, or, with the crew's add
	/// to selection key held, adds it to them or takes it out again. The picked crew are marked on
	/// their ships.
	/// </summary>
	internal class SelectCrewState : BaseSelectionState
	{
		private readonly List<CrewSoul> _selectedCrew = new();

		/// <summary>
		/// Raised with the crew member that was just picked.
		/// </summary>
		public event EventHandler<CrewSoul> CrewSelected;

		public IReadOnlyList<CrewSoul> SelectedCrew => _selectedCrew;

		public override bool ClearOnRightClick => true;

		public SelectCrewState(GameRoot game) : base(game) { }

		public override bool TryReset()
		{
			if (_selectedCrew.Count == 0)
				return false;
			_selectedCrew.Clear();
			return true;
		}

		public override void OnDeselected()
		{
			_selectedCrew.Clear();
		}

		public override void Input()
		{
			// Crew that died or left their ship can no longer be picked.
			_selectedCrew.RemoveAll(c => c.HomeShip == null || c.Form == null);
			if (!Inputs.General.UIClick.WasReleased)
				return;
			CrewSoul crew = GetCrewUnderCursor();
			if (crew == null)
				return;
			if (Inputs.Crew.AddToSelection)
			{
				if (_selectedCrew.Remove(crew))
					return;
			}
			else
			{
				_selectedCrew.Clear();
			}
			_selectedCrew.Add(crew);
			CrewSelected?.Invoke(this, crew);
		}

		/// <summary>
		/// Picks every crew member of the ship that is aboard or out in space, instead of the ones
		/// picked before.
		/// </summary>
		public void SelectAll(Ship ship)
		{
			_selectedCrew.Clear();
			foreach (CrewSoul crew in ship.Crew.Assigned)
			{
				if (crew.Form == null)
					continue;
				_selectedCrew.Add(crew);
				CrewSelected?.Invoke(this, crew);
			}
		}

		public override void DrawOverlay()
		{
			Color color = Settings.GetCurrentPlayerColor();
			Color fill = new Color(color.R, color.G, color.B, color.A * 0.25f);
			foreach (CrewSoul crew in _selectedCrew)
			{
				if (crew.Form == null)
					continue;
				float size = crew.Rules.Radius * 2f;
				DrawRect(Rect.CenteredOn(crew.Form.WorldVisualLocation, new Vector2(size, size)), color, fill);
			}
			CrewSoul hovered = GetCrewUnderCursor();
			if (hovered?.Form != null)
			{
				float size = hovered.Rules.Radius * 2f;
				DrawRect(Rect.CenteredOn(hovered.Form.WorldVisualLocation, new Vector2(size, size)), color, Color.Zero);
			}
		}

		/// <summary>
		/// The crew member of a local player's ship in the cell under the cursor.
		/// </summary>
		private CrewSoul GetCrewUnderCursor()
		{
			Ship ship = Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc);
			if (ship == null || !ship.IsLocalPlayerShip)
				return null;
			IntVector2 cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
			foreach (ShipCrew crew in ship.Crew.GetCrewAt(cell))
			{
				if (crew.Soul.HomeShip != null && crew.Soul.HomeShip.IsLocalPlayerShip)
					return crew.Soul;
			}
			return null;
		}
	}
}
