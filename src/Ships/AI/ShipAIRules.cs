using Garvetix.Data;
using Garvetix.Localization;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.AI;

// The rules describing a ship's AI.
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class ShipAIRules
{
    /// <summary>
    /// Not part of the portable hash, so renaming an AI does not change its hash.
    /// </summary>
    [Serialize(Optional = true)] public KeyString NameKey;

    // How often the AI should update.
    [Serialize]
    [PortableHash]
    public Range<Time> UpdateInterval;

    // Behavior descriptors. These each describe one or more types of behavior for this AI.

    [Serialize(Optional = true)][PortableHash] public bool IsAvailableInCreativeMode; // If true, this AI can be chosen in creative mode
    /// <summary>
    /// The creative and multiplayer flags are hashed, so peers disagreeing on them will show a hash
    /// mismatch.
    /// </summary>
    [Serialize(Optional = true)][PortableHash] public bool IsCreativeModeDefault; // If true, this AI is the default choice in creative mode
    [Serialize(Optional = true)][PortableHash] public bool IsAvailableInMultiplayer; // If true, this AI can be chosen in multiplayer
    [Serialize(Optional = true)][PortableHash] public bool IsMultiplayerDefault; // If true, this AI is the default choice in multiplayer
    /// <summary>
    /// Module lists are filled in place and their order becomes the runtime priority, last entry
    /// highest.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true)][PortableHash] public readonly List<AIStrategyModuleRules> StrategyModules = [];
    [Serialize(Optional = true, ReadContentOnly = true)][PortableHash] public readonly List<AITacticsModuleRules> TacticsModules = [];
    [Serialize(Optional = true, ReadContentOnly = true)][PortableHash] public readonly List<AITargetingModuleRules> TargetingModules = [];
    [Serialize(Optional = true, ReadContentOnly = true)][PortableHash] public readonly List<AICommsModuleRules> CommsModules = [];
    [Serialize(Optional = true, ReadContentOnly = true)][PortableHash] public readonly List<AIStasisModuleRules> StasisModules = [];
    /// <summary>
    /// Not serialized or hashed; taken from the key of the current load operation.
    /// </summary>
    public ID<ShipAIRules> ID;

    [GenericConstructor]
    protected ShipAIRules(GenericSerialReader reader)
    {
        reader.ReflectiveRead(this);
        // Only valid while a serialization operation that supplies a "Key" object is running;
        // constructing outside one fails here.
        ID = (ID<ShipAIRules>)SerialState.CurrentOperation.GetCustomObject("Key")!;
    }
}
