/*
 * Bundles several inputs so that they travel and run as one. On both paths, each sub-input runs in
 * list order only if it is not empty and the game mode allows it for the player, and Execute
 * passes the force flag on unchanged.
 */
using System.Collections.Generic;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Multi")]
class MPMultiInput : MPInput
{
    [Serialize(ReadContentOnly = true)]
    public List<MPInput> SubInputs { get; } = new();

    /// <summary>
    /// Empty when there are no sub-inputs or when each sub-input is itself empty, so a bundle of
    /// empty inputs counts as empty.
    /// </summary>
    public override bool IsEmpty => SubInputs.Count == 0 || SubInputs.TrueForAll(mpi => mpi.IsEmpty);

    public MPMultiInput() { }

    public MPMultiInput(MPInput subInput)
    {
        SubInputs.Add(subInput);
    }

    public MPMultiInput(IEnumerable<MPInput> subInputs)
    {
        SubInputs.AddRange(subInputs);
    }

    public override void ExecuteLocalImmediate(GameRoot game)
    {
        for (var i = 0; i < SubInputs.Count; i++)
        {
            var subInput = SubInputs[i];

            // The local path asks the mode with the local player's index and ID, because no sender
            // exists yet.
            if (!subInput.IsEmpty && game.Mode.AllowMPInput(subInput, game.LocalPlayerIndex, game.NetManager.LocalPlayerID))
            {
                subInput.ExecuteLocalImmediate(game);
            }
        }
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        for (var i = 0; i < SubInputs.Count; i++)
        {
            var subInput = SubInputs[i];

            // Permission is checked for each sub-input, so one disallowed entry is skipped without
            // blocking the rest.
            if (!subInput.IsEmpty && game.Mode.AllowMPInput(subInput, playerIndex, playerID))
            {
                subInput.Execute(game, playerIndex, playerID, force);
            }
        }
    }
}
