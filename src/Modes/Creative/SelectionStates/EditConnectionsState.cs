/*
 * Lets a creative player edit the galaxy map's lanes with the mouse. On press, Input records
 * whether the cursor started on a node, or on a lane with no node over it. On release, it turns
 * that into a create or delete input on the network queue. DrawMapOverlay previews the same choice
 * from the same two fields. The nested inputs run on every peer and check that both nodes are
 * still in the map before touching a lane. OnDeselected and NoInput clear the press state, so a
 * drag is never carried over.
 */
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Network;
using Halfling.Serialization;
using System;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

/// <summary>
/// Creative mode's galaxy map lane editor. Dragging from one node to another links them, or
/// unlinks them when they are already linked; a click on a lane removes it. Every change goes
/// through the network input queue.
/// </summary>
internal class EditConnectionsState : BaseSelectionState
{
	MapNode _fromNode;
	bool _pressedOnConnection;

	public CreativeModeGuiRules Rules => GameApp.Rules.CreativeMode.Gui;

	public EditConnectionsState(GameRoot game)
		: base(game)
	{
	}

	public override void OnDeselected()
	{
		_fromNode = null;
		_pressedOnConnection = false;
	}

	public override void NoInput()
	{
		_fromNode = null;
		_pressedOnConnection = false;
	}

	public override void Input()
	{
		if (!Game.ShowMap)
			return;

		if (Inputs.General.UIClick.WasPressed)
		{
			_fromNode = Map.Nodes.GetNodeUnderCursor();
			// True only when the press hit a lane and no node, so releasing over a lane after
			// pressing elsewhere does nothing.
			_pressedOnConnection = _fromNode == null && Map.Nodes.GetConnectionUnderCursor() != null;
		}
		else if (Inputs.General.UIClick.WasReleased)
		{
			if (_fromNode != null)
			{
				MapNode toNode = Map.Nodes.GetNodeUnderCursor();
				// Releasing on the start node or on empty space sends nothing; releasing on
				// another node toggles the lane, e.g. A to B already linked sends a delete,
				// otherwise a create.
				if (toNode != null && toNode != _fromNode)
				{
					if (_fromNode.IsConnectedTo(toNode))
						Game.NetManager.EnqueueInput(new MPDeleteMapNodeConnectionInput(_fromNode, toNode));
					else
						Game.NetManager.EnqueueInput(new MPCreateMapNodeConnectionInput(_fromNode, toNode));
				}
			}
			else if (_pressedOnConnection && Map.Nodes.GetConnectionUnderCursor() is { } conn)
			{
				// The lane must still be under the cursor at release, so pressing on a lane and
				// moving off it cancels.
				Game.NetManager.EnqueueInput(new MPDeleteMapNodeConnectionInput(conn.From, conn.To));
			}
			_fromNode = null;
			_pressedOnConnection = false;
		}
	}

	/// <summary>
	/// Draws the lane being dragged out, or marks the lane under the cursor that a click removes.
	/// </summary>
	public override void DrawMapOverlay(float scale)
	{
		if (!Game.ShowMap)
			return;

		if (_fromNode != null)
		{
			MapNode toNode = Map.Nodes.GetNodeUnderCursor();
			// Snaps the preview end to the node under the cursor, otherwise it follows the world
			// mouse location.
			Vector2 end = toNode?.Location ?? Map.WorldMouseLoc;
			Map.Nodes.DrawCourseLine(_fromNode.Location, end, Rules.DefaultNewNodeConnectionLineColor);
		}
		else if (Map.Nodes.GetNodeUnderCursor() == null && Map.Nodes.GetConnectionUnderCursor() is { } conn)
		{
			// Square root of the camera's world scale: a scale of 4 gives a thickness of 2, so the
			// marker grows more slowly than the zoom.
			float thickness = Mathx.Sqrt(Map.Camera.Node.WorldUniformScale);
			Rules.DeleteConnectionLine.Draw(conn.From.Location, conn.To.Location, Color.White, 0f, thickness);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CreateMapNodeConnection")]
	public class MPCreateMapNodeConnectionInput : MPInput
	{
		[Serialize]
		public MapNode Node1 { get; private set; }

		[Serialize]
		public MapNode Node2 { get; private set; }

		public MPCreateMapNodeConnectionInput(MapNode node1, MapNode node2)
		{
			Node1 = node1 ?? throw new ArgumentNullException(nameof(node1));
			Node2 = node2 ?? throw new ArgumentNullException(nameof(node2));
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			var nodes = game.Map.Nodes;
			// Each peer rechecks both nodes, because either may have been deleted between sending
			// and running; a node linked to itself is refused.
			if (Node1 == null || Node2 == null || Node1 == Node2 || !nodes.ContainsNode(Node1) || !nodes.ContainsNode(Node2))
				return;
			// An already linked pair is left alone, so two identical inputs add only one lane.
			if (!Node1.IsConnectedTo(Node2))
				nodes.AddConnection(Node1, Node2);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DeleteMapNodeConnection")]
	public class MPDeleteMapNodeConnectionInput : MPInput
	{
		[Serialize]
		public MapNode Node1 { get; private set; }

		[Serialize]
		public MapNode Node2 { get; private set; }

		public MPDeleteMapNodeConnectionInput(MapNode node1, MapNode node2)
		{
			Node1 = node1 ?? throw new ArgumentNullException(nameof(node1));
			Node2 = node2 ?? throw new ArgumentNullException(nameof(node2));
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			var nodes = game.Map.Nodes;
			if (Node1 == null || Node2 == null || !nodes.ContainsNode(Node1) || !nodes.ContainsNode(Node2))
				return;
			nodes.RemoveConnection(Node1, Node2);
		}
	}
}
