/*
 * Builds a fixed registry of multiplayer game modes when the type is first used. It takes the
 * types that GetTypesWithAttribute returns for MPModeConfigGui together with their
 * MPGameModeConfigAttribute, and creates one prototype GUI per type using a placeholder game info.
 * The results are exposed both in sort order and keyed by mode ID, and neither collection changes
 * after the static constructor runs.
 */
using System.Collections.ObjectModel;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;

namespace Garvetix.Modes;

/// <summary>
/// Provides access to all multiplayer game modes.
/// </summary>
internal static class MPModes
{
    public static ReadOnlyCollection<ModeInfo> ModesInOrder { get; }

    public static ReadOnlyDictionary<string, ModeInfo> ModesByID { get; }

    static MPModes()
    {
        List<ModeInfo> modesInOrder = [];
        Dictionary<string, ModeInfo> modesByID = [];

        // OrderBy is a stable sort, so modes with equal SortOrder keep the order in which the
        // reflection call returned them.
        foreach (var (type, attr) in typeof(MPModeConfigGui).GetTypesWithAttribute<MPGameModeConfigAttribute>().
            OrderBy(a => a.Item2.SortOrder))
        {
            // Each config GUI type needs a public constructor taking a single IGameInfo; otherwise
            // Activator.CreateInstance throws during type initialization.
            var modeInfo = new ModeInfo
            {
                Metadata = attr,
                ConfigGuiType = type,
                ConfigGuiPrototype = (MPModeConfigGui)Activator.CreateInstance(type, PrototypeGameInfo.Instance)!,
            };

            modesInOrder.Add(modeInfo);
            // Dictionary.Add throws on a duplicate mode ID, which surfaces as a
            // TypeInitializationException the first time MPModes is used.
            modesByID.Add(attr.ID, modeInfo);
        }

        ModesInOrder = modesInOrder.AsReadOnly();
        ModesByID = new ReadOnlyDictionary<string, ModeInfo>(modesByID);
    }

    /// <summary>
    /// Information about a game mode.
    /// </summary>
    public struct ModeInfo
    {
        public MPGameModeConfigAttribute Metadata;
        public Type ConfigGuiType;
        public MPModeConfigGui ConfigGuiPrototype;
    }

    /// <summary>
    /// Prototype implementation of <see cref="MPModeConfigGui.IGameInfo" />. Allows game mode configuration GUIs to be
    /// instantiated just for the purpose of creating their controls.
    /// </summary>
    private class PrototypeGameInfo
        : MPModeConfigGui.IGameInfo
    {
        public static readonly PrototypeGameInfo Instance = new();

        public event EventHandler<MPModeConfigGui.PlayerEventArgs>? PlayerAdded
        {
            // Subscribing to events or reading network or player members throws, so a GUI built as
            // a prototype must check IsPrototype before touching them.
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public event EventHandler<MPModeConfigGui.PlayerEventArgs>? PlayerRemoved
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        public bool IsHost => false;

        public bool IsPrototype => true;

        public Halfling.Network.Rpc.RpcManager RpcManager => throw new NotSupportedException();

        public MPModeConfigGui.IPlayerInfo LocalPlayer => throw new NotSupportedException();

        public IEnumerable<MPModeConfigGui.IPlayerInfo> Players => throw new NotSupportedException();

        private PrototypeGameInfo()
        {
        }
    }
}
