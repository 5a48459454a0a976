using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

/// <summary>
/// Creative mode's galaxy map node editor. A click on empty space adds a node there, linked to the
/// nodes within the rules' default connection distance unless the no-default-connections input is
/// held; dragging a node moves it; the rename input renames the node under the cursor, the
/// set-faction input gives it the chosen Faction, and the delete input removes it (the current
/// node stays). Every change goes through the network input queue.
/// </summary>
internal class EditNodesState : BaseSelectionState
{
	MapNode _draggedNode;
	bool _pressedOnEmpty;

	/// <summary>
	/// The faction that new nodes get and that the set-faction input gives a node; null for none.
	/// </summary>
	public ID<FactionRules>? Faction { get; set; }

	public CreativeModeGuiRules Rules => GameApp.Rules.CreativeMode.Gui;

	public EditNodesState(GameRoot game)
		: base(game)
	{
	}

	public override void OnDeselected()
	{
		_draggedNode = null;
		_pressedOnEmpty = false;
	}

	public override void NoInput()
	{
		_draggedNode = null;
		_pressedOnEmpty = false;
	}

	public override void Input()
	{
		if (!Game.ShowMap)
			return;

		MapNode nodeUnderCursor = Map.Nodes.GetNodeUnderCursor();

		if (Inputs.CreativeMode.DeleteNode.WasPressed)
		{
			if (nodeUnderCursor != null && nodeUnderCursor != Game.CurrentMapNode)
				Game.NetManager.EnqueueInput(new MPDeleteMapNodeInput(nodeUnderCursor));
			return;
		}
		if (Inputs.CreativeMode.SetNodeFaction.WasPressed)
		{
			if (nodeUnderCursor != null)
				Game.NetManager.EnqueueInput(new MPSetMapNodeFactionInput(nodeUnderCursor, Faction));
			return;
		}
		if (Inputs.CreativeMode.RenameNode.WasPressed)
		{
			if (nodeUnderCursor != null)
				RenameNode(nodeUnderCursor);
			return;
		}

		if (Inputs.General.UIClick.WasPressed)
		{
			_draggedNode = nodeUnderCursor;
			_pressedOnEmpty = nodeUnderCursor == null;
		}
		else if (Inputs.General.UIClick.WasReleased)
		{
			Vector2 loc = Map.WorldMouseLoc;
			if (_draggedNode != null)
			{
				if (_draggedNode.Location != loc)
					Game.NetManager.EnqueueInput(new MPMoveMapNodeInput(_draggedNode, loc));
			}
			else if (_pressedOnEmpty)
			{
				string name = Rules.DefaultNewNodeNameGenerator?.GenerateName(App.Rand, 30) ?? "";
				Game.NetManager.EnqueueInput(new MPCreateMapNodeInput(loc, name, App.Rand.UInt64(),
					!(bool)Inputs.CreativeMode.NoDefaultConnections, Faction));
			}
			_draggedNode = null;
			_pressedOnEmpty = false;
		}
	}

	async void RenameNode(MapNode node)
	{
		string name = await TwoButtonTextEntryDialog.Show(Strings.GetText("CreativeMode/RenameNodeMsg"), node.Name);
		if (name != null && Map.Nodes.ContainsNode(node))
			Game.NetManager.EnqueueInput(new MPRenameMapNodeInput(node, name));
	}

	/// <summary>
	/// Shows where a dragged node goes, with its lanes; or, over empty space, the lanes a new node
	/// there would get.
	/// </summary>
	public override void DrawMapOverlay(float scale)
	{
		if (!Game.ShowMap)
			return;

		Vector2 loc = Map.WorldMouseLoc;
		if (_draggedNode != null)
		{
			foreach (var conn in _draggedNode.Connections)
				Map.Nodes.DrawCourseLine(conn.Location, loc, Rules.DefaultNewNodeConnectionLineColor);
		}
		else if (Map.Nodes.GetNodeUnderCursor() == null && !(bool)Inputs.CreativeMode.NoDefaultConnections)
		{
			foreach (var node in GetDefaultConnections(Map, loc, Rules.DefaultNewNodeConnectionDistance))
				Map.Nodes.DrawCourseLine(node.Location, loc, Rules.DefaultNewNodeConnectionLineColor);
		}
	}

	/// <summary>
	/// The nodes a new node at a location links to by default: those within the distance whose
	/// lane to it would cross no other lane.
	/// </summary>
	static List<MapNode> GetDefaultConnections(MapRoot map, Vector2 loc, float distance)
	{
		return map.Nodes.FindNodesWithin(new Circle(loc, distance))
			.Where(n => !map.Nodes.HasIntersectingConnections(n, loc))
			.ToList();
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CreateMapNode")]
	public class MPCreateMapNodeInput : MPInput
	{
		[Serialize]
		public Vector2 Location { get; private set; }

		[Serialize]
		public string Name { get; private set; }

		[Serialize]
		public ulong SimSeed { get; private set; }

		[Serialize]
		public bool DefaultConnections { get; private set; }

		[Serialize(Optional = true)]
		public ID<FactionRules>? Faction { get; private set; }

		public MPCreateMapNodeInput(Vector2 location, string name, ulong simSeed, bool defaultConnections, ID<FactionRules>? faction)
		{
			Location = location;
			Name = name;
			SimSeed = simSeed;
			DefaultConnections = defaultConnections;
			Faction = faction;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			var map = game.Map;
			// The lanes are picked before the node is added, so that they don't count each other
			// as crossing at the new node.
			var connections = DefaultConnections
				? GetDefaultConnections(map, Location, GameApp.Rules.CreativeMode.Gui.DefaultNewNodeConnectionDistance)
				: new List<MapNode>();

			var node = new MapNode(game, Location, Name, SimSeed);
			map.Nodes.AddNode(node);
			foreach (var other in connections)
				map.Nodes.AddConnection(node, other);
			if (Faction is { } faction)
				node.SetFactionStrength(faction, 1f, true);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "MoveMapNode")]
	public class MPMoveMapNodeInput : MPInput
	{
		[Serialize]
		public MapNode Node { get; private set; }

		[Serialize]
		public Vector2 Location { get; private set; }

		public MPMoveMapNodeInput(MapNode node, Vector2 location)
		{
			Node = node ?? throw new ArgumentNullException(nameof(node));
			Location = location;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Node != null && game.Map.Nodes.ContainsNode(Node))
				game.Map.Nodes.MoveNode(Node, Location);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "RenameMapNode")]
	public class MPRenameMapNodeInput : MPInput
	{
		[Serialize]
		public MapNode Node { get; private set; }

		[Serialize]
		public string Name { get; private set; }

		public MPRenameMapNodeInput(MapNode node, string name)
		{
			Node = node ?? throw new ArgumentNullException(nameof(node));
			Name = name ?? "";
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Node != null)
				Node.Name = Name;
		}
	}

	/// <summary>
	/// Makes a faction control a node alone, or, with no faction, leaves it to none.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetMapNodeFaction")]
	public class MPSetMapNodeFactionInput : MPInput
	{
		[Serialize]
		public MapNode Node { get; private set; }

		[Serialize(Optional = true)]
		public ID<FactionRules>? Faction { get; private set; }

		public MPSetMapNodeFactionInput(MapNode node, ID<FactionRules>? faction)
		{
			Node = node ?? throw new ArgumentNullException(nameof(node));
			Faction = faction;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Node == null)
				return;
			if (Faction is { } faction)
				Node.SetFactionStrength(faction, 1f, true);
			else
				Node.ClearAllFactionStrengths();
		}
	}

	/// <summary>
	/// Removes a node, its lanes and its stored simulation. The node the game is at stays.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DeleteMapNode")]
	public class MPDeleteMapNodeInput : MPInput
	{
		[Serialize]
		public MapNode Node { get; private set; }

		public MPDeleteMapNodeInput(MapNode node)
		{
			Node = node ?? throw new ArgumentNullException(nameof(node));
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Node == null || Node == game.CurrentMapNode || !game.Map.Nodes.ContainsNode(Node))
				return;
			game.Map.Nodes.RemoveNode(Node);
		}
	}
}
