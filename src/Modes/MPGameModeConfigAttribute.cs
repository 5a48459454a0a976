using Garvetix.Localization;
using Garvetix.Multiplayer;

namespace Garvetix.Modes;

/// <summary>
/// Attribute for annotating types derived from <see cref="MPModeConfigGui" /> with metadata.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal class MPGameModeConfigAttribute
    : Attribute
{
    public string             ID            { get; }
    public KeyString          NameKey       { get; }
    public KeyString          DescriptionKey { get; }
    public int                SortOrder     { get; set; }
    public LobbyType          LobbyType     { get; set; }
    /// <summary>
    /// A hidden mode is offered to the host only; clients still see it when the host picks it.
    /// </summary>
    public bool               HideFromUI    { get; set; }

    /// <summary>
    /// SortOrder has no constructor parameter and stays 0 unless set by name. Modes with equal
    /// SortOrder are ordered among themselves only by OrderBy's stable sort.
    /// </summary>
    public MPGameModeConfigAttribute(string id, string nameKey, string descriptionKey, LobbyType lobbyType)
    {
        ID = id;
        // Both keys are wrapped in KeyString here, so callers read them as localization keys and
        // never as raw strings.
        NameKey = new KeyString(nameKey);
        DescriptionKey = new KeyString(descriptionKey);
        LobbyType = lobbyType;
    }
}
