/*
 * Identifies a command by an optional player and a sequence number, used for serialization,
 * integrity hashing and ordering.
 */
using System;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
record struct CommandID(
   MessengerID? PlayerID,
   int SequenceNum
) : IComparable<CommandID> {
    [Serialize]
    public MessengerID? PlayerID = PlayerID;

    [Serialize]
    public int SequenceNum = SequenceNum;

    /// <summary>
    /// A null PlayerID hashes the same as MessengerID.Zero.
    /// </summary>
    public readonly void GetIntegrityHash(IntegrityHash iHash) {
        ((ulong)(PlayerID ?? MessengerID.Zero)).GetIntegrityHash(iHash);
        SequenceNum.GetIntegrityHash(iHash);
    }

    public int CompareTo(CommandID other) {
        // A null player sorts first, so {NULL, 5} precedes any {player, 1}, and equal players fall
        // through to SequenceNum.
        if (PlayerID is { } tha) {
            if (other.PlayerID is not {} thus) return 1;
            var cmp = tha.CompareTo(thus);
            if (cmp is not 0) return cmp;
        } else if (other.PlayerID != null) {
            return -1;
        }

        return SequenceNum.CompareTo(other.SequenceNum);
    }

    public override readonly string ToString() {
        // Doubled braces are literal, so the output looks like {NULL, 3}.
        return $"{{{PlayerID?.ToString() ?? "NULL"}, {SequenceNum}}}";
    }
}
