/*
 * Builds the single-player creative setup panel with a map size list and two generation
 * checkboxes, pre-filled from the last choices stored in Settings. CreateGame writes the chosen
 * values back to Settings and packs them into a CreativeInit with no player list and a fresh
 * random seed. It then starts the game through SPManager.Create.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;

namespace Garvetix.Modes.Creative;

[SPGameModeConfig("CreativeMode", "CreativeModeConfig/Name", "CreativeModeConfig/Description", "LargeIcon", SortOrder = -1)]
class CreativeSPModeConfigGui : SPModeConfigGui
{
	private readonly DropList _mapSize;
	private readonly ToggleButton _generatePlanets;
	private readonly ToggleButton _generateFtlGates;

	public CreativeModeRules Rules => GameApp.Rules.CreativeMode;

	public static ISprite LargeIcon => GameApp.Rules.CreativeMode.LargeIcon;

	public CreativeSPModeConfigGui()
	{
		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		Children.BorderPadding = new Borders(10);
		Children.WidgetPadding = new(10, 10);

		_mapSize = new DropList
		{
			ToolTips = { TextProvider = Strings.KeyString("CreativeModeConfig/MapSizeTip") }
		};
		_mapSize.ListBox.Children.BindToData(Rules.MapSizes, mapSize =>
		{
			var item = new ListItem
			{
				TextProvider = mapSize.NameKey,
				ToolTips = { TextProvider = mapSize.TipKey },
			};

			return item;
		});
		// The stored default index is clamped into range so a shrunk list still gets a valid
		// selection; for example, a saved 5 with three sizes selects index 2.
		_mapSize.ListBox.Children[Halfling.Mathx.Clamp(Settings.DefaultCreativeModeMapSize, 0, _mapSize.ListBox.Children.Count - 1)].IsSelected = true;

		WrapInLabeledBox(_mapSize, this, Strings.KeyString("CreativeModeConfig/MapSize"), 45);

		_generatePlanets = new ToggleButton(ToggleButton.Style.Checkbox)
		{
			TextProvider = Strings.KeyString("CreativeModeConfig/GeneratePlanets"),
			ToolTips = { TextProvider = Strings.KeyString("CreativeModeConfig/GeneratePlanetsTip") },
			IsSelected = (Settings.DefaultCreativeModeSimGenFlags & SimGenerationFlags.Planets) != 0
		};
		AddChild(_generatePlanets);

		_generateFtlGates = new ToggleButton(ToggleButton.Style.Checkbox)
		{
			TextProvider = Strings.KeyString("CreativeModeConfig/GenerateFtlGates"),
			ToolTips = { TextProvider = Strings.KeyString("CreativeModeConfig/GenerateFtlGatesTip") },
			IsSelected = (Settings.DefaultCreativeModeSimGenFlags & SimGenerationFlags.FtlGates) != 0
		};
		AddChild(_generateFtlGates);
	}

	public override GameRoot CreateGame()
	{
		SimGenerationFlags flags = SimGenerationFlags.None;
		if (_generatePlanets.IsSelected)
			flags |= SimGenerationFlags.Planets;
		if (_generateFtlGates.IsSelected)
			flags |= SimGenerationFlags.FtlGates;

		Settings.DefaultCreativeModeSimGenFlags = flags;

		// The selected item's position in the list becomes the map size index. No player list is
		// passed, and the seed comes from App.Rand.
		var init = new CreativeInit(null, _mapSize.ListBox.Children.IndexOf(_mapSize.ListBox.SelectedWidget), flags, Halfling.App.Rand.UInt64());
		// Storing the index read back from init keeps the next panel's default equal to what was
		// launched.
		Settings.DefaultCreativeModeMapSize = init.MapSizeIndex;

		return init.CreateGame(SPManager.Create);
	}
}
