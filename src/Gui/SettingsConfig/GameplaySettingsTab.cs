/*
 * Keeps a pending copy of every gameplay setting, builds the controls that edit that copy, and
 * writes the copy back to the global Settings on request. Each private field is a snapshot of its
 * Settings property, taken when the tab object is constructed. CreateSettingsGui seeds each
 * control from those values, although some drop lists read Settings directly, and hooks handlers
 * that change only the fields. HasChanges compares every field with its Settings property, and
 * ApplySettings copies every field back, so no edit reaches Settings until ApplySettings runs. The
 * controls are grouped into five category boxes: interface, commands, direct control, overlays and
 * multiplayer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;

namespace Garvetix.Gui.SettingsConfig;

/// <summary>
/// Settings tab whose three overrides share the pending fields below. CreateCategoryBox, used to
/// make the section boxes, comes from the SettingsTab base class.
/// </summary>
internal class GameplaySettingsTab : SettingsTab
{
    /// <summary>
    /// Reports whether any of the thirty pending fields differs from its Settings property, and is
    /// true as soon as one does. A setting added to this tab needs a term here, a line in
    /// ApplySettings, a field and a control. If the term is missing, edits to that setting go
    /// unnoticed. If the ApplySettings line is missing, the edits are never saved.
    /// </summary>
    public override bool HasChanges()
    {
        // The || chain stops at the first difference, so order has no effect on the result. The
        // auto-slow float is compared with Equals rather than !=. Equals treats two NaN values as
        // equal, where != would report a change forever. The PositiveInfinity used for the
        // disabled option equals itself under both.
        return Settings.AllowShipDeselection != _allowShipDeselection ||
               Settings.ShowAdvancedCommands != _showAdvancedCommands ||
               Settings.CtrlSelectsParts != _ctrlSelectsParts ||
               Settings.ShowNearbyMissionsCount != _showNearbyMissionsCount ||
               Settings.EnableCollisionAvoidance != _enableCollisionAvoidance ||
               Settings.EnableArrivalMatching != _enableArrivalMatching ||
               Settings.AutoRecallCrew != _autoRecallCrew ||
               Settings.BreakFormationToAttack != _breakFormationToAttack ||
               Settings.AutoCollectNuggets != _autoCollectNuggets ||
               Settings.ShowAllCommands != _showAllCommands ||
               Settings.AlwaysShowCommandWidgets != _alwaysShowCommandWidgets ||
               Settings.PreferWorldRelativeAttackAngle != _preferWorldRelativeAttackAngle ||
               Settings.PreferWorldRelativeFollowAngle != _preferWorldRelativeFollowAngle ||
               Settings.DirectControlEnableWeapons != _directControlEnableWeapons ||
               Settings.DirectControlAimAssist != _directControlAimAssist ||
               Settings.DirectControlAutoBrake != _directControlAutoBrake ||
               Settings.DirectControlAutoFaceCursor != _directControlAutoFaceCursor ||
               Settings.DirectControlShowWeaponCoverage != _directControlShowWeaponCoverage ||
               Settings.ResourceDisplayMode != _resourceDisplayMode ||
               Settings.ShowOnShipIndicators != _showOnShipIndicators ||
               Settings.ShowSelectedPartStatusBars != _showSelectedPartStatusBars ||
               Settings.ShowSpaceCrewLines != _showSpaceCrewLines ||
               Settings.ShowResourcePickupLines != _showResourcePickupLines ||
               Settings.ShowZoomedOutBlips != _showZoomedOutBlips ||
               Settings.ShowOffScreenBlips != _showOffScreenBlips ||
               Settings.ShowBreadcrumbTrails != _showBreadcrumbTrails ||
               !Settings.AutoSlowWhenEnemySpotted.Equals(_autoSlowWhenEnemySpotted) ||
               Settings.PartToolTips != _partToolTips ||
               Settings.MPBlipColorMode != _blipColorMode ||
               Settings.MPShowDamagePoints != _showDamagePoints;
    }

    /// <summary>
    /// Copies every pending field into its Settings property in one pass, with no checks on the
    /// values. The fields are not reloaded from Settings here or anywhere else in this class. A
    /// change made to Settings by other code after construction is therefore overwritten by the
    /// tab's older value when this runs.
    /// </summary>
    public override void ApplySettings()
    {
        Settings.AllowShipDeselection = _allowShipDeselection;
        Settings.ShowAdvancedCommands = _showAdvancedCommands;
        Settings.CtrlSelectsParts = _ctrlSelectsParts;
        Settings.ShowNearbyMissionsCount = _showNearbyMissionsCount;
        Settings.EnableCollisionAvoidance = _enableCollisionAvoidance;
        Settings.EnableArrivalMatching = _enableArrivalMatching;
        Settings.AutoRecallCrew = _autoRecallCrew;
        Settings.BreakFormationToAttack = _breakFormationToAttack;
        Settings.AutoCollectNuggets = _autoCollectNuggets;
        Settings.ShowAllCommands = _showAllCommands;
        Settings.AlwaysShowCommandWidgets = _alwaysShowCommandWidgets;
        Settings.PreferWorldRelativeAttackAngle = _preferWorldRelativeAttackAngle;
        Settings.PreferWorldRelativeFollowAngle = _preferWorldRelativeFollowAngle;
        Settings.DirectControlEnableWeapons = _directControlEnableWeapons;
        Settings.DirectControlAimAssist = _directControlAimAssist;
        Settings.DirectControlAutoBrake = _directControlAutoBrake;
        Settings.DirectControlAutoFaceCursor = _directControlAutoFaceCursor;
        Settings.DirectControlShowWeaponCoverage = _directControlShowWeaponCoverage;
        Settings.ResourceDisplayMode = _resourceDisplayMode;
        Settings.ShowOnShipIndicators = _showOnShipIndicators;
        Settings.ShowSelectedPartStatusBars = _showSelectedPartStatusBars;
        Settings.ShowSpaceCrewLines = _showSpaceCrewLines;
        Settings.ShowResourcePickupLines = _showResourcePickupLines;
        Settings.ShowZoomedOutBlips = _showZoomedOutBlips;
        Settings.ShowOffScreenBlips = _showOffScreenBlips;
        Settings.ShowBreadcrumbTrails = _showBreadcrumbTrails;
        Settings.AutoSlowWhenEnemySpotted = _autoSlowWhenEnemySpotted;
        Settings.PartToolTips = _partToolTips;
        Settings.MPBlipColorMode = _blipColorMode;
        Settings.MPShowDamagePoints = _showDamagePoints;
    }

    /// <summary>
    /// Pending values. Each initializer reads Settings once, when the tab is constructed, so a new
    /// tab starts with HasChanges false. Only the handlers wired in CreateSettingsGui modify these
    /// fields.
    /// </summary>
    private bool _allowShipDeselection = Settings.AllowShipDeselection;
    private bool _showAdvancedCommands = Settings.ShowAdvancedCommands;
    private bool _ctrlSelectsParts = Settings.CtrlSelectsParts;
    /// <summary>
    /// Count of nearby missions to show. The drop list below stores the chosen item's position,
    /// which runs from 0 to MaxTrackedMissions.
    /// </summary>
    private int _showNearbyMissionsCount = Settings.ShowNearbyMissionsCount;
    private bool _enableCollisionAvoidance = Settings.EnableCollisionAvoidance;
    private bool _enableArrivalMatching = Settings.EnableArrivalMatching;
    private bool _breakFormationToAttack = Settings.BreakFormationToAttack;
    private bool _autoRecallCrew = Settings.AutoRecallCrew;
    private bool _autoCollectNuggets = Settings.AutoCollectNuggets;
    private bool _showAllCommands = Settings.ShowAllCommands;
    private bool _alwaysShowCommandWidgets = Settings.AlwaysShowCommandWidgets;
    private bool _preferWorldRelativeAttackAngle = Settings.PreferWorldRelativeAttackAngle;
    private bool _preferWorldRelativeFollowAngle = Settings.PreferWorldRelativeFollowAngle;

    /// <summary>
    /// Direct-control options, edited by the toggles in the direct control box.
    /// </summary>
    private bool _directControlEnableWeapons = Settings.DirectControlEnableWeapons;
    private bool _directControlAimAssist = Settings.DirectControlAimAssist;
    private bool _directControlAutoBrake = Settings.DirectControlAutoBrake;
    private bool _directControlAutoFaceCursor = Settings.DirectControlAutoFaceCursor;
    private bool _directControlShowWeaponCoverage = Settings.DirectControlShowWeaponCoverage;
    /// <summary>
    /// Only values in SELECTABLE_RESOURCE_DISPLAY_MODES can be stored here through the GUI, because
    /// the drop list maps its items back through that list.
    /// </summary>
    private ResourceDisplayMode _resourceDisplayMode = Settings.ResourceDisplayMode;
    private bool _showOnShipIndicators = Settings.ShowOnShipIndicators;
    private bool _showSelectedPartStatusBars = Settings.ShowSelectedPartStatusBars;
    private bool _showSpaceCrewLines = Settings.ShowSpaceCrewLines;
    private bool _showResourcePickupLines = Settings.ShowResourcePickupLines;
    private bool _showZoomedOutBlips = Settings.ShowZoomedOutBlips;
    private bool _showOffScreenBlips = Settings.ShowOffScreenBlips;
    private bool _showBreadcrumbTrails = Settings.ShowBreadcrumbTrails;
    /// <summary>
    /// Holds 0 for the pause option, a GameSpeed's Speed value, or PositiveInfinity for the
    /// disabled option, as set by the auto-slow drop list.
    /// </summary>
    private float _autoSlowWhenEnemySpotted = Settings.AutoSlowWhenEnemySpotted;
    private bool _partToolTips = Settings.PartToolTips;
    /// <summary>
    /// Only values in SELECTABLE_BLIP_COLOR_MODES can be chosen through the GUI.
    /// </summary>
    private MPBlipColorMode _blipColorMode = Settings.MPBlipColorMode;
    private bool _showDamagePoints = Settings.MPShowDamagePoints;

    /// <summary>
    /// Values offered by the resource display drop list, in the order they appear. A mode added
    /// here also needs a case in the item factory in CreateSettingsGui. Its default case throws
    /// ArgumentOutOfRangeException while the GUI is being built.
    /// </summary>
    private static readonly List<ResourceDisplayMode> SELECTABLE_RESOURCE_DISPLAY_MODES = new()
    {
        ResourceDisplayMode.Context,
        ResourceDisplayMode.Owned,
        ResourceDisplayMode.Construction,
        ResourceDisplayMode.All
    };

    /// <summary>
    /// Values offered by the blip color drop list, in display order. If the current setting is not
    /// in this list, the drop list shows RandomPerPlayer instead.
    /// </summary>
    private static readonly List<MPBlipColorMode> SELECTABLE_BLIP_COLOR_MODES = new()
    {
        MPBlipColorMode.RandomPerPlayer,
        MPBlipColorMode.RandomPerTeam,
        MPBlipColorMode.FriendAndFoe
    };

    /// <summary>
    /// Builds every control into page, section by section. Each control is added to its category
    /// box in the order written here. Handlers only update the pending fields, so closing the page
    /// without ApplySettings leaves Settings unchanged. The new widgets are not kept in fields, so
    /// each call builds a fresh set that reads the fields' values at that moment.
    /// </summary>
    public override void CreateSettingsGui(ScrollBox page)
    {
        // INTERFACE
        LayoutBox interfaceBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/InterfaceLbl"));

        // The pattern used for every toggle below: set the label and tooltip text keys, a height
        // of 32, and the start state from the pending field, then add the toggle to its box and
        // attach the handler. Because the handler is attached after IsSelected is set, seeding the
        // start state does not run it.
        ToggleButton allowShipDeselection = new ToggleButton();
        allowShipDeselection.TextProvider =
            Strings.KeyString("Settings/Gameplay/AllowShipDeselection");
        allowShipDeselection.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/AllowShipDeselectionTip");
        allowShipDeselection.Height = 32f;
        allowShipDeselection.IsSelected = _allowShipDeselection;
        interfaceBox.AddChild(allowShipDeselection);
        // The lambda captures the local toggle and reads its IsSelected, so the field follows the
        // button after every change in either direction.
        allowShipDeselection.SelectionChanged += (_, _) => _allowShipDeselection = allowShipDeselection.IsSelected;

        ToggleButton showAdvancedCommands = new ToggleButton();
        showAdvancedCommands.TextProvider =
            Strings.KeyString("Settings/Gameplay/ShowAdvancedCommands");
        showAdvancedCommands.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/ShowAdvancedCommandsTip");
        showAdvancedCommands.Height = 32f;
        showAdvancedCommands.IsSelected = _showAdvancedCommands;
        interfaceBox.AddChild(showAdvancedCommands);
        showAdvancedCommands.SelectionChanged += (_, _) => _showAdvancedCommands = showAdvancedCommands.IsSelected;

        ToggleButton ctrlSelectsParts = new ToggleButton();
        ctrlSelectsParts.TextProvider = Strings.KeyString("Settings/Gameplay/CtrlSelectsParts");
        ctrlSelectsParts.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/CtrlSelectsPartsTip");
        // XmlFormatting is enabled on the renderers for all four visual states: normal,
        // highlighted, pressed and disabled. This keeps the label's formatting in every state. A
        // state without the flag would render the text without XML formatting.
        ctrlSelectsParts.StateNormalTextRenderer.XmlFormatting = true;
        ctrlSelectsParts.StateHighlightedTextRenderer.XmlFormatting = true;
        ctrlSelectsParts.StatePressedTextRenderer.XmlFormatting = true;
        ctrlSelectsParts.StateDisabledTextRenderer.XmlFormatting = true;
        ctrlSelectsParts.Height = 32f;
        ctrlSelectsParts.IsSelected = _ctrlSelectsParts;
        interfaceBox.AddChild(ctrlSelectsParts);
        ctrlSelectsParts.SelectionChanged += (_, _) => _ctrlSelectsParts = ctrlSelectsParts.IsSelected;

        // COMMANDS
        LayoutBox commandsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/CommandsLbl"));

        // The commands box follows the same toggle pattern. The toggles are listed here in a
        // different order from the fields, but each handler writes its own field.
        ToggleButton collisionAvoidance = new ToggleButton();
        collisionAvoidance.TextProvider = Strings.KeyString("Settings/Gameplay/EnableCollisionAvoidance");
        collisionAvoidance.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/EnableCollisionAvoidanceTip");
        collisionAvoidance.Height = 32f;
        collisionAvoidance.IsSelected = _enableCollisionAvoidance;
        commandsBox.AddChild(collisionAvoidance);
        collisionAvoidance.SelectionChanged += (_, _) => _enableCollisionAvoidance = collisionAvoidance.IsSelected;

        ToggleButton arrivalMatching = new ToggleButton();
        arrivalMatching.TextProvider = Strings.KeyString("Settings/Gameplay/EnableArrivalMatching");
        arrivalMatching.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/EnableArrivalMatchingTip");
        arrivalMatching.Height = 32f;
        arrivalMatching.IsSelected = _enableArrivalMatching;
        commandsBox.AddChild(arrivalMatching);
        arrivalMatching.SelectionChanged += (_, _) => _enableArrivalMatching = arrivalMatching.IsSelected;

        ToggleButton autoRecallCrew = new ToggleButton();
        autoRecallCrew.TextProvider = Strings.KeyString("Settings/Gameplay/AutoRecallCrew");
        autoRecallCrew.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/AutoRecallCrewTip");
        autoRecallCrew.Height = 32f;
        autoRecallCrew.IsSelected = _autoRecallCrew;
        commandsBox.AddChild(autoRecallCrew);
        autoRecallCrew.SelectionChanged += (_, _) => _autoRecallCrew = autoRecallCrew.IsSelected;

        ToggleButton breakToAttack = new ToggleButton();
        breakToAttack.TextProvider = Strings.KeyString("Settings/Gameplay/BreakFormationToAttack");
        breakToAttack.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/BreakFormationToAttackTip");
        breakToAttack.Height = 32f;
        breakToAttack.IsSelected = _breakFormationToAttack;
        commandsBox.AddChild(breakToAttack);
        breakToAttack.SelectionChanged += (_, _) => _breakFormationToAttack = breakToAttack.IsSelected;

        ToggleButton showAllCommands = new ToggleButton();
        showAllCommands.TextProvider =
            Strings.KeyString("Settings/Gameplay/ShowAllCommands");
        showAllCommands.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/ShowAllCommandsTip");
        showAllCommands.Height = 32f;
        showAllCommands.IsSelected = _showAllCommands;
        commandsBox.AddChild(showAllCommands);
        showAllCommands.SelectionChanged += (_, _) => _showAllCommands = showAllCommands.IsSelected;

        ToggleButton alwaysShowCommandWidgets = new ToggleButton();
        alwaysShowCommandWidgets.TextProvider =
            Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgets");
        alwaysShowCommandWidgets.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgetsTip");
        alwaysShowCommandWidgets.Height = 32f;
        alwaysShowCommandWidgets.IsSelected = _alwaysShowCommandWidgets;
        commandsBox.AddChild(alwaysShowCommandWidgets);
        alwaysShowCommandWidgets.SelectionChanged += (_, _) =>
            _alwaysShowCommandWidgets = alwaysShowCommandWidgets.IsSelected;

        ToggleButton preferWorldRelativeAttackAngle = new ToggleButton();
        preferWorldRelativeAttackAngle.TextProvider =
            Strings.KeyString("Settings/Gameplay/PreferWorldRelativeAttackAngle");
        preferWorldRelativeAttackAngle.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/PreferWorldRelativeAttackAngleTip");
        preferWorldRelativeAttackAngle.Height = 32f;
        preferWorldRelativeAttackAngle.IsSelected = _preferWorldRelativeAttackAngle;
        commandsBox.AddChild(preferWorldRelativeAttackAngle);
        preferWorldRelativeAttackAngle.SelectionChanged += (_, _) =>
            _preferWorldRelativeAttackAngle = preferWorldRelativeAttackAngle.IsSelected;

        ToggleButton preferWorldRelativeFollowAngle = new ToggleButton();
        preferWorldRelativeFollowAngle.TextProvider =
            Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngle");
        preferWorldRelativeFollowAngle.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngleTip");
        preferWorldRelativeFollowAngle.Height = 32f;
        preferWorldRelativeFollowAngle.IsSelected = _preferWorldRelativeFollowAngle;
        commandsBox.AddChild(preferWorldRelativeFollowAngle);
        preferWorldRelativeFollowAngle.SelectionChanged += (_, _) =>
            _preferWorldRelativeFollowAngle = preferWorldRelativeFollowAngle.IsSelected;

        ToggleButton autoCollectNuggets = new ToggleButton();
        autoCollectNuggets.TextProvider = Strings.KeyString("Settings/Gameplay/AutoCollectNuggets");
        autoCollectNuggets.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/AutoCollectNuggetsTip");
        autoCollectNuggets.Height = 32f;
        autoCollectNuggets.IsSelected = _autoCollectNuggets;
        commandsBox.AddChild(autoCollectNuggets);
        autoCollectNuggets.SelectionChanged += (_, _) => _autoCollectNuggets = autoCollectNuggets.IsSelected;

        // DIRECT CONTROL
        LayoutBox directControlBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/DirectControlLbl"));

        // In the direct control box, weapons comes first because the aim assist toggle is linked
        // to it below.
        ToggleButton enableWeapons = new ToggleButton();
        enableWeapons.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlEnableWeapons");
        enableWeapons.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlEnableWeaponsTip");
        enableWeapons.Height = 32f;
        enableWeapons.IsSelected = _directControlEnableWeapons;
        directControlBox.AddChild(enableWeapons);
        enableWeapons.SelectionChanged += (_, _) => _directControlEnableWeapons = enableWeapons.IsSelected;

        ToggleButton aimAssist = new ToggleButton();
        aimAssist.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAimAssist");
        aimAssist.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/DirectControlAimAssistTip");
        aimAssist.Height = 32f;
        aimAssist.IsSelected = _directControlAimAssist;
        directControlBox.AddChild(aimAssist);
        // Adds aimAssist to enableWeapons' ComponentToggles, keyed by aimAssist and driven by
        // enableWeapons' selection controller with the flag true. This ties the aim assist
        // toggle's state to whether weapons are selected. The link changes only widget state;
        // _directControlAimAssist keeps its own value.
        enableWeapons.ComponentToggles[aimAssist] =
            new SelectionStateToggle(enableWeapons.SelectionController, true);
        aimAssist.SelectionChanged += (_, _) => _directControlAimAssist = aimAssist.IsSelected;

        ToggleButton autoBrake = new ToggleButton();
        autoBrake.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoBrake");
        autoBrake.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoBrakeTip");
        autoBrake.Height = 32f;
        autoBrake.IsSelected = _directControlAutoBrake;
        directControlBox.AddChild(autoBrake);
        autoBrake.SelectionChanged += (_, _) => _directControlAutoBrake = autoBrake.IsSelected;

        ToggleButton autoFaceCursor = new ToggleButton();
        autoFaceCursor.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoFaceCursor");
        autoFaceCursor.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/DirectControlAutoFaceCursorTip");
        autoFaceCursor.Height = 32f;
        autoFaceCursor.IsSelected = _directControlAutoFaceCursor;
        directControlBox.AddChild(autoFaceCursor);
        autoFaceCursor.SelectionChanged += (_, _) => _directControlAutoFaceCursor = autoFaceCursor.IsSelected;

        ToggleButton showWeaponCoverage = new ToggleButton();
        showWeaponCoverage.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlShowWeaponCoverage");
        showWeaponCoverage.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/DirectControlShowWeaponCoverageTip");
        showWeaponCoverage.Height = 32f;
        showWeaponCoverage.IsSelected = _directControlShowWeaponCoverage;
        directControlBox.AddChild(showWeaponCoverage);
        // The handler spans two lines but follows the same rule: the field mirrors the toggle.
        showWeaponCoverage.SelectionChanged += (_, _) => _directControlShowWeaponCoverage =
            showWeaponCoverage.IsSelected;

        // OVERLAYS
        LayoutBox overlaysBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/OverlaysLbl"));

        // The resource display drop list takes its items from a binding over
        // SELECTABLE_RESOURCE_DISPLAY_MODES rather than from AddChild calls. The binding maps
        // items to modes in both directions.
        DropList resourceMode = new DropList();
        resourceMode.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ResourceDisplayModeTip");

        // The factory runs once per mode in the list. It creates a ListItem and sets the label and
        // tooltip keys for that mode.
        var resourceModeBinding = resourceMode.ListBox.Children.BindToData(SELECTABLE_RESOURCE_DISPLAY_MODES,
            mode =>
            {
                ListItem listItem = new ListItem();
                switch (mode)
                {
                    case ResourceDisplayMode.Context:
                        listItem.TextProvider = Strings.KeyString("Settings/Gameplay/ResourceDisplayModeContext");
                        listItem.ToolTips.TextProvider =
                            Strings.KeyString("Settings/Gameplay/ResourceDisplayModeContextTip");
                        break;
                    case ResourceDisplayMode.All:
                        listItem.TextProvider = Strings.KeyString("Settings/Gameplay/ResourceDisplayModeAll");
                        listItem.ToolTips.TextProvider =
                            Strings.KeyString("Settings/Gameplay/ResourceDisplayModeAllTip");
                        break;
                    case ResourceDisplayMode.Owned:
                        listItem.TextProvider = Strings.KeyString("Settings/Gameplay/ResourceDisplayModeOwned");
                        listItem.ToolTips.TextProvider =
                            Strings.KeyString("Settings/Gameplay/ResourceDisplayModeOwnedTip");
                        break;
                    case ResourceDisplayMode.Construction:
                        listItem.TextProvider =
                            Strings.KeyString("Settings/Gameplay/ResourceDisplayModeConstruction");
                        listItem.ToolTips.TextProvider =
                            Strings.KeyString("Settings/Gameplay/ResourceDisplayModeConstructionTip");
                        break;
                    // Reached only for a mode that is in the selectable list but has no case
                    // above. The exception stops CreateSettingsGui partway through.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }
                return listItem;
            });
        // Selects the item for the current mode when the binding has one. Otherwise it falls back
        // to the Context item, for example when the stored mode is not in
        // SELECTABLE_RESOURCE_DISPLAY_MODES.
        resourceMode.SelectedWidget = resourceModeBinding.HasWidgetForData(_resourceDisplayMode)
            ? resourceModeBinding.GetWidgetForData(Settings.ResourceDisplayMode)
            : resourceModeBinding.GetWidgetForData(ResourceDisplayMode.Context);
        overlaysBox.AddChild(
            UITools.WrapInLabeledBox(resourceMode,
                                     Strings.KeyString("Settings/Gameplay/ResourceDisplayMode"), 50f));
        // Each pick maps the selected item back through the binding, so the field only ever
        // receives a mode from the selectable list.
        resourceMode.ListBox.SelectionManager.WidgetSelected += (_, _) =>
            _resourceDisplayMode = resourceModeBinding.GetDataForWidget(resourceMode.SelectedWidget);

        // Unlike the lists above, this drop list is filled directly with numbered items, and the
        // value is taken from the item's position.
        DropList showNearbyMissionsCount = new DropList();
        showNearbyMissionsCount.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ShowNearbyMissionsTip");
        // The bound is inclusive, so the list has MaxTrackedMissions + 1 items. If
        // MaxTrackedMissions is 3, the items are 0, 1, 2 and 3.
        for (int i = 0; i <= GameApp.Rules.CareerMode.Gui.Missions.MaxTrackedMissions; ++i)
        {
            ListItem listItem = new ListItem();
            // The text is formatted with the current culture, so digit shapes follow the user's
            // locale. The stored value never comes from this text.
            listItem.Text = i.ToString(CultureInfo.CurrentCulture);
            showNearbyMissionsCount.AddChild(listItem);
            // Preselects the item whose number equals the saved count, read from Settings. A count
            // above MaxTrackedMissions, or a negative one, leaves no item preselected.
            if (i == Settings.ShowNearbyMissionsCount)
                listItem.IsSelected = true;
        }

        overlaysBox.AddChild(UITools.WrapInLabeledBox(showNearbyMissionsCount,
                                                      Strings.KeyString("Settings/Gameplay/ShowNearbyMissions"), 75f));
        // The stored value is the selected item's position among the list box's children. That
        // matches the item's number as long as the items sit there in the order they were added,
        // starting at 0. Picking the third item stores 2.
        showNearbyMissionsCount.ListBox.SelectionManager.WidgetSelected += (_, _) =>
            _showNearbyMissionsCount =
                showNearbyMissionsCount.ListBox.Children.IndexOf(showNearbyMissionsCount.SelectedWidget);

        ToggleButton zoomedOutBlips = new ToggleButton();
        zoomedOutBlips.TextProvider = Strings.KeyString("Settings/Gameplay/ZoomedOutBlips");
        zoomedOutBlips.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ZoomedOutBlipsTip");
        zoomedOutBlips.Height = 32f;
        zoomedOutBlips.IsSelected = _showZoomedOutBlips;
        overlaysBox.AddChild(zoomedOutBlips);
        zoomedOutBlips.SelectionChanged += (_, _) => _showZoomedOutBlips = zoomedOutBlips.IsSelected;

        // The state of offScreenBlips also controls whether the auto-slow box below is shown.
        ToggleButton offScreenBlips = new ToggleButton();
        offScreenBlips.TextProvider = Strings.KeyString("Settings/Gameplay/OffScreenBlips");
        offScreenBlips.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/OffScreenBlipsTip");
        offScreenBlips.Height = 32f;
        offScreenBlips.IsSelected = _showOffScreenBlips;
        overlaysBox.AddChild(offScreenBlips);
        offScreenBlips.SelectionChanged += (_, _) => _showOffScreenBlips = offScreenBlips.IsSelected;

        // The auto-slow drop list. Each item holds its own speed through the local function below.
        DropList autoSlow = new DropList();
        autoSlow.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/AutoSlowWhenEnemySpottedTip");

        // Adds one item whose speed is captured in a closure, so every item has its own value.
        // Selecting the item stores that speed. The item starts selected when its speed exactly
        // equals the saved setting, so a saved value matching no option leaves nothing
        // preselected.
        void AddAutoSlowOption(ITextProvider name, float speed)
        {
            ListItem listItem = new ListItem();
            listItem.TextProvider = name;
            autoSlow.AddChild(listItem);
            if (speed.Equals(Settings.AutoSlowWhenEnemySpotted))
                listItem.IsSelected = true;
            listItem.Selected += (_, _) => _autoSlowWhenEnemySpotted = speed;
        }

        // Items appear in this order: pause (0), then the game speeds, then disabled
        // (PositiveInfinity). With four GameSpeeds, for example, the list holds pause, speeds 0 to
        // 2 and disabled, five items in all.
        AddAutoSlowOption(Strings.KeyString("Settings/Gameplay/AutoSlowWhenEnemySpottedPause"), 0f);
        // Stopping at Length - 1 leaves out the last game speed. With one or zero GameSpeeds the
        // loop adds nothing and only pause and disabled remain.
        for (int i = 0; i < GameApp.Rules.Simulation.GameSpeeds.Length - 1; ++i)
        {
            GameSpeed gameSpeed = GameApp.Rules.Simulation.GameSpeeds[i];
            AddAutoSlowOption(
                Strings.KeyStringFmt("Settings/Gameplay/AutoSlowWhenEnemySpottedSpeedFmt", gameSpeed.NameKey),
                gameSpeed.Speed);
        }
        AddAutoSlowOption(Strings.KeyString("Settings/Gameplay/AutoSlowWhenEnemySpottedDisabled"),
                          float.PositiveInfinity);
        SimpleBox autoSlowBox = UITools.WrapInLabeledBox(autoSlow,
                                                         Strings.KeyString(
                                                             "Settings/Gameplay/AutoSlowWhenEnemySpotted"),
                                                         50f);
        overlaysBox.AddChild(autoSlowBox);
        // The auto-slow box is shown only while off-screen blips are on. It starts from the
        // toggle's current state and then follows its Selected and Deselected events. Hiding the
        // box does not reset _autoSlowWhenEnemySpotted, so the chosen speed is still saved and
        // compared.
        autoSlowBox.SelfActive = offScreenBlips.IsSelected;
        offScreenBlips.Selected += (_, _) => autoSlowBox.SelfActive = true;
        offScreenBlips.Deselected += (_, _) => autoSlowBox.SelfActive = false;

        // The remaining overlay toggles follow the standard pattern, each writing only its own
        // field.
        ToggleButton onShipIndicators = new ToggleButton();
        onShipIndicators.TextProvider = Strings.KeyString("Settings/Gameplay/OnShipIndicators");
        onShipIndicators.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/OnShipIndicatorsTip");
        onShipIndicators.Height = 32f;
        onShipIndicators.IsSelected = _showOnShipIndicators;
        overlaysBox.AddChild(onShipIndicators);
        onShipIndicators.SelectionChanged += (_, _) => _showOnShipIndicators = onShipIndicators.IsSelected;

        ToggleButton selectedPartStatusBars = new ToggleButton();
        selectedPartStatusBars.TextProvider = Strings.KeyString("Settings/Gameplay/SelectedPartStatusBars");
        selectedPartStatusBars.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/SelectedPartStatusBarsTip");
        selectedPartStatusBars.Height = 32f;
        selectedPartStatusBars.IsSelected = _showSelectedPartStatusBars;
        overlaysBox.AddChild(selectedPartStatusBars);
        selectedPartStatusBars.SelectionChanged += (_, _) =>
            _showSelectedPartStatusBars = selectedPartStatusBars.IsSelected;

        ToggleButton partToolTips = new ToggleButton();
        partToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/PartToolTips");
        partToolTips.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/PartToolTipsTip");
        partToolTips.Height = 32f;
        partToolTips.IsSelected = _partToolTips;
        overlaysBox.AddChild(partToolTips);
        partToolTips.SelectionChanged += (_, _) => _partToolTips = partToolTips.IsSelected;

        ToggleButton breadcrumbTrails = new ToggleButton();
        breadcrumbTrails.TextProvider = Strings.KeyString("Settings/Gameplay/BreadcrumbTrails");
        breadcrumbTrails.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/BreadcrumbTrailsTip");
        breadcrumbTrails.Height = 32f;
        breadcrumbTrails.IsSelected = _showBreadcrumbTrails;
        overlaysBox.AddChild(breadcrumbTrails);
        breadcrumbTrails.SelectionChanged += (_, _) => _showBreadcrumbTrails = breadcrumbTrails.IsSelected;

        ToggleButton showSpaceCrewLines = new ToggleButton();
        showSpaceCrewLines.TextProvider = Strings.KeyString("Settings/Gameplay/ShowSpaceCrewLines");
        showSpaceCrewLines.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ShowSpaceCrewLinesTip");
        showSpaceCrewLines.Height = 32f;
        showSpaceCrewLines.IsSelected = _showSpaceCrewLines;
        overlaysBox.AddChild(showSpaceCrewLines);
        showSpaceCrewLines.SelectionChanged += (_, _) => _showSpaceCrewLines = showSpaceCrewLines.IsSelected;

        ToggleButton showResourcePickupLines = new ToggleButton();
        showResourcePickupLines.TextProvider = Strings.KeyString("Settings/Gameplay/ShowResourcePickupLines");
        showResourcePickupLines.ToolTips.TextProvider =
            Strings.KeyString("Settings/Gameplay/ShowResourcePickupLinesTip");
        showResourcePickupLines.Height = 32f;
        showResourcePickupLines.IsSelected = _showResourcePickupLines;
        overlaysBox.AddChild(showResourcePickupLines);
        showResourcePickupLines.SelectionChanged += (_, _) =>
            _showResourcePickupLines = showResourcePickupLines.IsSelected;

        // MULTIPLAYER
        LayoutBox mpBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/MultiplayerLbl"));

        // The blip color list uses the same binding approach as the resource display list, built
        // over SELECTABLE_BLIP_COLOR_MODES.
        DropList blipColorMode = new DropList();
        blipColorMode.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/BlipColorModeTip");

        var blipColorModeBinding = blipColorMode.ListBox.Children.BindToData(SELECTABLE_BLIP_COLOR_MODES,
            mode =>
            {
                ListItem listItem = new ListItem();
                // The switch has one case for each of the three selectable modes. The list item is
                // returned after the switch whichever case ran.
                switch (mode)
                {
                    case MPBlipColorMode.RandomPerPlayer:
                        listItem.TextProvider = Strings.KeyString("Settings/Gameplay/RandomPerPlayer");
                        listItem.ToolTips.TextProvider =
                            Strings.KeyString("Settings/Gameplay/RandomPerPlayerTip");
                        break;
                    case MPBlipColorMode.RandomPerTeam:
                        listItem.TextProvider = Strings.KeyString("Settings/Gameplay/RandomPerTeam");
                        listItem.ToolTips.TextProvider =
                            Strings.KeyString("Settings/Gameplay/RandomPerTeamTip");
                        break;
                    case MPBlipColorMode.FriendAndFoe:
                        listItem.TextProvider = Strings.KeyString("Settings/Gameplay/FriendAndFoe");
                        listItem.ToolTips.TextProvider =
                            Strings.KeyString("Settings/Gameplay/FriendAndFoeTip");
                        break;
                }
                return listItem;
            });
        // The current value is read from the pending field. If the binding has no item for it, the
        // RandomPerPlayer item is selected instead.
        blipColorMode.SelectedWidget = blipColorModeBinding.HasWidgetForData(_blipColorMode)
            ? blipColorModeBinding.GetWidgetForData(_blipColorMode)
            : blipColorModeBinding.GetWidgetForData(MPBlipColorMode.RandomPerPlayer);
        mpBox.AddChild(
            UITools.WrapInLabeledBox(blipColorMode, Strings.KeyString("Settings/Gameplay/BlipColorMode"), 40f));
        // Maps the picked item back to its mode, so only modes in SELECTABLE_BLIP_COLOR_MODES are
        // stored.
        blipColorMode.ListBox.SelectionManager.WidgetSelected += (_, _) =>
            _blipColorMode = blipColorModeBinding.GetDataForWidget(blipColorMode.SelectedWidget);

        // This is the last control. The multiplayer box ends with it.
        ToggleButton showDamagePoints = new ToggleButton();
        showDamagePoints.TextProvider = Strings.KeyString("Settings/Gameplay/ShowDamagePoints");
        showDamagePoints.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ShowDamagePointsTip");
        showDamagePoints.Height = 32f;
        showDamagePoints.IsSelected = _showDamagePoints;
        mpBox.AddChild(showDamagePoints);
        showDamagePoints.SelectionChanged += (_, _) => _showDamagePoints = showDamagePoints.IsSelected;

        // Called last, once every category box and control exists. Tweens are added to the page's
        // children and to each category box's children, so they cover the sections and the
        // controls inside them. A new category box needs its own call here.
        WidgetRules.AddChildrenLocationTweens(page.Children);
        WidgetRules.AddChildrenLocationTweens(interfaceBox.Children);
        WidgetRules.AddChildrenLocationTweens(commandsBox.Children);
        WidgetRules.AddChildrenLocationTweens(directControlBox.Children);
        WidgetRules.AddChildrenLocationTweens(overlaysBox.Children);
        WidgetRules.AddChildrenLocationTweens(mpBox.Children);
    }
}
