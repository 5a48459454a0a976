/*
 * Creative-mode tool state that places a POI doodad at the mouse when the use-tool input is
 * released. Placement is not applied locally. Instead, an MPPlacePOIDoodadInput is queued through
 * the net manager, and its Execute later creates and adds the doodad. Execute selects the new
 * doodad only for the player who sent the input, and only if that player was not holding
 * append-selection.
 */
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Simulation.Doodads
{
	class PlacePOIDoodadState : Garvetix.Game.SelectionStates.BaseSelectionState
	{
		public POIDoodadRules Rules { get; }

		public PlacePOIDoodadState(Game.GameRoot game, POIDoodadRules rules) : base(game)
		{
			if(rules == null)
			{
				throw new ArgumentNullException(nameof(rules));
			}

			Rules = rules;
		}

		public override void Input()
		{
			if(Inputs.Game.UseTool.WasReleased)
			{
				// The select flag is the inverse of AppendSelection, so a placement made without
				// append gets selected when the input executes.
				Game.NetManager.EnqueueInput(new MPPlacePOIDoodadInput(
					Rules.ID, Sim.WorldMouseLoc, !Inputs.Game.AppendSelection
				));

				if(!Inputs.Game.AppendSelection)
				{
					Game.Gui.StateSelectionManager.ClearSelected();
				}
			}
		}

		[ReflectiveSerialization(Explicit=true), SerialDerivedType("PlacePOIDoodad")]
		public class MPPlacePOIDoodadInput : MPInput
		{
			private readonly bool _localSelect;

			[Serialize]
			public ID<DoodadRules> DoodadID { get; private set; }

			[Serialize]
			public Vector2 Location { get; private set; }

			public MPPlacePOIDoodadInput(
				ID<DoodadRules> doodadID, Vector2 loc, bool localSelect
			)
			{
				DoodadID = doodadID;
				Location = loc;
				_localSelect = localSelect;
			}
			
			public override void Execute(Game.GameRoot game, int playerIndex, MessengerID playerID, bool force=false)
			{
				// The cast throws if the ID names rules that are not POIDoodadRules.
				POIDoodadRules rules = (POIDoodadRules)GameApp.Rules.GetDoodadRules(DoodadID);

				POIDoodad poiDoodad = new POIDoodad(
					rules, Location, new POIDoodadRules.Parameters()
				);

				game.Sim.Doodads.Add(poiDoodad);

				if(_localSelect && playerID == game.NetManager.LocalPlayerID)
				{
					Modes.Creative.CreativeGameModeManager mode =
						(Modes.Creative.CreativeGameModeManager)game.Mode;

					game.Gui.ActivateSelectionState(mode.SelectObjectsState);
					mode.SelectObjectsState.SelectObject(poiDoodad);
				}
			}
		}
	}
}
