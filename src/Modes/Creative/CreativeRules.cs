/*
 * Holds creative-mode data read from the game rules: icons, GUI visuals and editing widget
 * sprites, the starting money, the list of map sizes, and the generators for planets and FTL
 * gates. The lobby panels and the simulation mode manager reach it through
 * GameApp.Rules.CreativeMode.
 */
using Garvetix.Generators.Simulation;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Creative;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class CreativeModeRules
{
	[Serialize]
	public ISprite Icon;
	[Serialize]
	public ISprite LargeIcon;

	[Serialize]
	public CreativeModeGuiRules Gui;

	/// <summary>
	/// Only fields tagged PortableHash are marked for hashing: money, map sizes and the two
	/// generators. Sprites and GUI rules carry no such tag.
	/// </summary>
	[Serialize]
	[PortableHash]
	public int StartingMoney;
	
	/// <summary>
	/// The lobbies and CreativeInit refer to entries by index, and the multiplayer lobby defaults
	/// to entry 0.
	/// </summary>
	[Serialize]
	[PortableHash]
	public MapSize[] MapSizes;

	/// <summary>
	/// CreativeSimModeManager.InitSimRoot runs this, and the FTL gate generator below, when the
	/// matching generation flag is set.
	/// </summary>
	[Serialize]
	[PortableHash]
	public SimulationGenerator PlanetsGenerator;
	[Serialize]
	[PortableHash]
	public SimulationGenerator FtlGatesGenerator;
}

[ReflectiveSerialization(Explicit = true)]
class CreativeModeGuiRules
{
	[Serialize]
	public ISprite ShipLibraryIcon;
	[Serialize]
	public ISprite DoodadsIcon;

	[Serialize]
	public ISprite EditNodesIcon;
	[Serialize]
	public ISprite EditConnectionsIcon;
	[Serialize]
	public ISprite SelectObjectsIcon;

	[Serialize]
	public Halfling.Windows.Cursor SelectObjectsCursor;
	[Serialize]
	public ISprite ObjectSelectionOutlineSprite;
	[Serialize]
	public ISprite ObjectSelectionFillSprite;
	[Serialize]
	public Garvetix.Simulation.Overlays.NineSlice SelectedObjectNineSlice;
	[Serialize]
	public Garvetix.Simulation.Overlays.NineSlice TentativeSelectedObjectNineSlice;
	[Serialize]
	public Halfling.Graphics.Color ObjectGhostColor;

	[Serialize]
	public ISprite ShipsPresentSprite;
	[Serialize]
	public Halfling.Geometry.Vector2 ShipsPresentSpriteOffset;
	[Serialize]
	public ISprite OtherPlayerCursorSprite;
	[Serialize]
	public Halfling.Geometry.Vector2 OtherPlayerCursorOffset;

	[Serialize]
	public Garvetix.Generators.Names.NameGenerator DefaultNewNodeNameGenerator;
	[Serialize]
	public float DefaultNewNodeConnectionDistance;
	[Serialize]
	public Halfling.Graphics.Color DefaultNewNodeConnectionLineColor;
	[Serialize]
	public Garvetix.Simulation.Overlays.CappedLine DeleteConnectionLine;

	[Serialize]
	public SOSWidgetRules ObjectMoverWidget;
	[Serialize]
	public SOSWidgetRules ObjectRotatorWidget;
	[Serialize]
	public SOSWidgetRules ObjectScalerWidget;
	[Serialize]
	public SOSWidgetRules ObjectConfigWidget;
}

/// <summary>
/// Holds one sprite per widget state (none, over, down). The offset and size fields are optional
/// and may be absent from the rules data.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
class SOSWidgetRules
{
	[Serialize]
	public ISprite StateNoneSprite;
	[Serialize]
	public ISprite StateOverSprite;
	[Serialize]
	public ISprite StateDownSprite;

	[Serialize(Optional = true)]
	public Halfling.Geometry.Vector2 PixelOffset;
	[Serialize(Optional = true)]
	public Halfling.Geometry.Vector2 MaxWorldSize;
	[Serialize(Optional = true)]
	public Halfling.Geometry.Vector2 MaxObjectRelativeSize;
}
