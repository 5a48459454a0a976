/*
 * Variant of the POI placement tool for ringed POIs. It previews the ring under the mouse and
 * sends the rules' default scale along with the placement. A RingRenderer is created on selection,
 * drawn half-transparent on each overlay pass, and disposed on deselection. As in the base state,
 * the doodad is only created when the queued MPPlaceRingedPOIDoodadInput executes.
 */
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Graphics;
using Halfling.Geometry;
using System;

namespace Garvetix.Simulation.Doodads
{
	class PlaceRingedPOIDoodadState : PlacePOIDoodadState
	{
		/// <summary>
		/// Hides the base Rules property with the ringed type. Both properties hold the same
		/// object, because the constructor also passes rules to the base.
		/// </summary>
		public RingedPOIDoodadRules Rules { get; }

		private RingedPOIDoodad.RingRenderer _renderer = null;

		public PlaceRingedPOIDoodadState(Game.GameRoot game, RingedPOIDoodadRules rules) : base(game, rules)
		{
			if(rules == null)
			{
				throw new ArgumentNullException(nameof(rules));
			}

			Rules = rules;
		}

		public override void OnSelected()
		{
			// Built with default POI parameters only for the preview. It lives until OnDeselected
			// disposes it, and DrawOverlay skips drawing while it is null.
			_renderer = new RingedPOIDoodad.RingRenderer(null, Rules, new POIDoodadRules.Parameters());
		}

		public override void OnDeselected()
		{
			_renderer?.Dispose();
			_renderer = null;
		}

		public override void DrawOverlay()
		{
			_renderer?.Draw(
				Sim.WorldMouseLoc, Rules.DefaultScale, Sim.Camera.WorldUniformScale,
				new Color(1f, 1f, 1f, 0.5f), 1f
			);

			base.DrawOverlay();
		}

		/// <summary>
		/// Replaces the base Input entirely, so the ringed input type carrying a scale is queued
		/// instead of the plain one.
		/// </summary>
		public override void Input()
		{
			if(Inputs.Game.UseTool.WasReleased)
			{
				Game.NetManager.EnqueueInput(new MPPlaceRingedPOIDoodadInput(
					Rules.ID, Sim.WorldMouseLoc, Rules.DefaultScale, !Inputs.Game.AppendSelection
				));

				if(!Inputs.Game.AppendSelection)
				{
					Game.Gui.StateSelectionManager.ClearSelected();
				}
			}
		}

		[ReflectiveSerialization(Explicit=true), SerialDerivedType("PlaceRingedPOIDoodad")]
		public class MPPlaceRingedPOIDoodadInput : MPInput
		{
			private readonly bool _localSelect;

			[Serialize]
			public ID<DoodadRules> DoodadID { get; private set; }

			[Serialize]
			public Vector2 Location { get; private set; }

			[Serialize]
			public float Scale { get; private set; }

			public MPPlaceRingedPOIDoodadInput(
				ID<DoodadRules> doodadID, Vector2 loc, float scale, bool localSelect
			)
			{
				DoodadID = doodadID;
				Location = loc;
				Scale = scale;
				_localSelect = localSelect;
			}
			
			public override void Execute(Game.GameRoot game, int playerIndex, MessengerID playerID, bool force=false)
			{
				RingedPOIDoodadRules outer = (RingedPOIDoodadRules)GameApp.Rules.GetDoodadRules(DoodadID);

				// Uses the scale captured when the input was queued rather than reading the rules'
				// default again at execution time.
				RingedPOIDoodad poiDoodad = new RingedPOIDoodad(
					outer, Location, Scale, new POIDoodadRules.Parameters()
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
