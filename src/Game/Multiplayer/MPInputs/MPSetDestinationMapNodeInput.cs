/*
 * Multiplayer input that sets the shared destination map node, showing it at once on the sender
 * and replacing the whole value when executed.
 */
using Garvetix.GalaxyMap;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetDestinationMapNode")]
internal class MPSetDestinationMapNodeInput : MPInput
{
	[Serialize]
	public MapNode Node { get; private set; }

	/// <summary>
	/// Not marked for serialization, so it only affects the sender's local immediate step.
	/// </summary>
	public bool PlayLocalSound { get; }

	public MPSetDestinationMapNodeInput(MapNode node, bool playLocalSound)
	{
		Node = node;
		PlayLocalSound = playLocalSound;
	}

	public override void ExecuteLocalImmediate(GameRoot game)
	{
		// Only the displayed value changes; the previously confirmed node is kept until Execute
		// runs.
		game.DestinationMapNode = new MPValue<MapNode>(Node, game.DestinationMapNode.Confirmed);
		if (PlayLocalSound)
		{
			Halfling.App.Audio.Play(GameApp.Rules.Game.GameGui.PlotCourseSound, AudioGroups.Interface, false);
		}
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		game.DestinationMapNode = new MPValue<MapNode>(Node);
	}
}
