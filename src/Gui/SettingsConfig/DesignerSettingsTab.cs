/*
 * Holds an editable copy of the designer-related settings and builds the page that edits it. Every
 * private field starts as a snapshot of the matching Settings property when the tab object is
 * constructed. CreateSettingsGui then builds toggle buttons and drop lists seeded from those
 * fields, and each control's handler writes the user's choice back into its field, not into
 * Settings. HasChanges compares the fields against Settings, and ApplySettings copies all of them
 * into Settings, so nothing reaches Settings until ApplySettings is called. The two default-tool
 * choices and the parts-row count use drop lists; every other option is a boolean toggle.
 */
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;


namespace Garvetix.Gui.SettingsConfig
{
    /// <summary>
    /// The fields are read from Settings only in their initializers, so a value changed in Settings
    /// elsewhere after construction is not reflected here until a new instance is created.
    /// </summary>
    class DesignerSettingsTab : SettingsTab
    {
        /// <summary>
        /// Reports whether any buffered value differs from Settings. The comparison is by value,
        /// not by whether a handler ran, so a control toggled away and back again counts as
        /// unchanged. The || chain stops at the first difference and returns false only when every
        /// pair matches.
        /// </summary>
        public override bool HasChanges()
        {
            // Each field must appear both here and in ApplySettings; a field left out of this
            // chain would still be applied but could never, on its own, mark the tab as changed.
            return Settings.ShowStatBars        != _showStatBars        ||
                   Settings.BuildShowNearestPaths != _buildShowNearestPaths ||
                   Settings.BuildAutoRotate     != _buildAutoRotate     ||
                   Settings.BuildAutoInteriors  != _buildAutoInteriors  ||
                   Settings.BuildAllowOverwrite != _buildAllowOverwrite ||
                   Settings.RequirePartialRefundConfirmation  != _partialRefundConfirmation ||
                   Settings.BuildAllowInsufficientCommand != _buildAllowInsufficientCommand ||
                   Settings.GrabLeavesCorridors            != _grabLeavesCorridors            ||
                   Settings.BuildAutoDoors                != _buildAutoDoors                ||
                   Settings.DiscardBlueprintsWhenCanceling != _discardWhenCanceling       ||
                   Settings.BlueprintAutoPause             != _blueprintAutoPause             ||
                   Settings.ConstructExitsBuild            != _constructExitsBuild            ||
                   Settings.ShowInvalidBlueprints          != _showInvalidBlueprints          ||
                   Settings.ShowMissingPartsWarning        != _showMissingPartsWarning        ||
                   Settings.ShowAutoRemovedParts           != _showAutoRemovedParts           ||
                   Settings.PartToolTipsDefaultToStats     != _partToolTipsDefaultToStats     ||
                   Settings.DefaultBuildTool               != _defaultBuildTool               ||
                   Settings.RowsOfParts                    != _rowsOfParts                    ||
                   Settings.PaintAutoRotate                != _paintAutoRotate                ||
                   Settings.PaintAllowOverwrite            != _paintAllowOverwrite            ||
                   Settings.ShowAutoRemovedDecals          != _showAutoRemovedDecals          ||
                   Settings.DefaultDecalTool               != _defaultDecalTool               ||
                   Settings.CrewAutoRotate                 != _crewAutoRotate                 ||
                   Settings.ResourcesAutoRotate            != _resourcesAutoRotate            ||
                   Settings.RepairAutoDoors                != _repairAutoDoors;
        }

        /// <summary>
        /// Writes every buffered value into Settings, including those the user never touched, which
        /// are re-assigned with the values read when the tab was constructed.
        /// </summary>
        public override void ApplySettings()
        {
            Settings.ShowStatBars        = _showStatBars;
            Settings.BuildShowNearestPaths = _buildShowNearestPaths;
            Settings.BuildAutoRotate     = _buildAutoRotate;
            Settings.BuildAutoInteriors  = _buildAutoInteriors;
            Settings.BuildAllowOverwrite = _buildAllowOverwrite;
            // Some field names are shortened: _partialRefundConfirmation feeds
            // RequirePartialRefundConfirmation and _discardWhenCanceling feeds
            // DiscardBlueprintsWhenCanceling, so match by the Settings property when adding or
            // renaming entries.
            Settings.RequirePartialRefundConfirmation  = _partialRefundConfirmation;
            Settings.BuildAllowInsufficientCommand     = _buildAllowInsufficientCommand;
            Settings.GrabLeavesCorridors               = _grabLeavesCorridors;
            Settings.BuildAutoDoors                    = _buildAutoDoors;
            Settings.DiscardBlueprintsWhenCanceling    = _discardWhenCanceling;
            Settings.BlueprintAutoPause                = _blueprintAutoPause;
            Settings.ConstructExitsBuild               = _constructExitsBuild;
            Settings.ShowInvalidBlueprints             = _showInvalidBlueprints;
            Settings.ShowMissingPartsWarning           = _showMissingPartsWarning;
            Settings.ShowAutoRemovedParts              = _showAutoRemovedParts;
            Settings.PartToolTipsDefaultToStats        = _partToolTipsDefaultToStats;
            Settings.DefaultBuildTool                  = _defaultBuildTool;
            // _rowsOfParts is written exactly as stored; if Settings held a count outside 1 to 3
            // and the user never picked one, that value goes back unchanged, because the clamp in
            // CreateSettingsGui only chooses which item to highlight.
            Settings.RowsOfParts                       = _rowsOfParts;
            Settings.PaintAutoRotate                   = _paintAutoRotate;
            Settings.PaintAllowOverwrite               = _paintAllowOverwrite;
            Settings.ShowAutoRemovedDecals             = _showAutoRemovedDecals;
            Settings.DefaultDecalTool                  = _defaultDecalTool;
            Settings.CrewAutoRotate                    = _crewAutoRotate;
            Settings.ResourcesAutoRotate               = _resourcesAutoRotate;
            Settings.RepairAutoDoors                   = _repairAutoDoors;
        }

        /// <summary>
        /// Builds four category boxes on the page, one each for build, paint, crew and resources
        /// options by their label keys, and fills them with controls. Each control is seeded from
        /// its buffered field and then wired so later user edits update that field; this method
        /// never writes to Settings.
        /// </summary>
        public override void CreateSettingsGui(ScrollBox page)
        {
            // category1 receives every build-related control below, including the default-tool and
            // row-count drop lists, so it is the box whose child list grows when build options are
            // added.
            var category1 = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/BuildLbl"));

            // Each toggle follows the same sequence: label and tooltip from localization keys, a
            // fixed height of 32, the initial state from its buffered field, then AddChild into
            // its category box.
            var showStatBars = new ToggleButton();
            showStatBars.TextProvider         = Strings.KeyString("Settings/Designer/ShowStatBars");
            showStatBars.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ShowStatBarsTip");
            showStatBars.Height               = 32;
            showStatBars.IsSelected           = _showStatBars;
            category1.AddChild(showStatBars);

            // The handler is attached after IsSelected was set, so the initial seeding cannot run
            // it; it reads the button's own IsSelected rather than the event arguments and updates
            // only the buffered field.
            showStatBars.SelectionChanged += (a, b) => { _showStatBars = showStatBars.IsSelected; };

            var buildShowNearestPaths = new ToggleButton();
            buildShowNearestPaths.TextProvider         = Strings.KeyString("Settings/Designer/BuildShowNearestPaths");
            buildShowNearestPaths.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildShowNearestPathsTip");
            buildShowNearestPaths.Height               = 32;
            buildShowNearestPaths.IsSelected           = _buildShowNearestPaths;
            category1.AddChild(buildShowNearestPaths);

            buildShowNearestPaths.SelectionChanged += (a, b) => { _buildShowNearestPaths = buildShowNearestPaths.IsSelected; };

            var buildAutoRotate = new ToggleButton();
            buildAutoRotate.TextProvider         = Strings.KeyString("Settings/Designer/BuildAutoRotate");
            buildAutoRotate.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoRotateTip");
            buildAutoRotate.Height               = 32;
            buildAutoRotate.IsSelected           = _buildAutoRotate;
            category1.AddChild(buildAutoRotate);

            buildAutoRotate.SelectionChanged += (a, b) => { _buildAutoRotate = buildAutoRotate.IsSelected; };

            var buildAutoInteriors = new ToggleButton();
            buildAutoInteriors.TextProvider         = Strings.KeyString("Settings/Designer/BuildAutoInterior");
            buildAutoInteriors.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoInteriorTip");
            buildAutoInteriors.Height               = 32;
            buildAutoInteriors.IsSelected           = _buildAutoInteriors;
            category1.AddChild(buildAutoInteriors);

            buildAutoInteriors.SelectionChanged += (a, b) => { _buildAutoInteriors = buildAutoInteriors.IsSelected; };

            var buildAllowOverwrite = new ToggleButton();
            buildAllowOverwrite.TextProvider         = Strings.KeyString("Settings/Designer/BuildAllowOverwrite");
            buildAllowOverwrite.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAllowOverwriteTip");
            buildAllowOverwrite.Height               = 32;
            buildAllowOverwrite.IsSelected           = _buildAllowOverwrite;
            category1.AddChild(buildAllowOverwrite);

            buildAllowOverwrite.SelectionChanged += (a, b) => { _buildAllowOverwrite = buildAllowOverwrite.IsSelected; };

            var partialRefundConfirmation = new ToggleButton();
            partialRefundConfirmation.TextProvider         = Strings.KeyString("Settings/Designer/RequirePartialRefundConfirmation");
            partialRefundConfirmation.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/RequirePartialRefundConfirmationTip");
            partialRefundConfirmation.Height               = 32;
            partialRefundConfirmation.IsSelected           = _partialRefundConfirmation;
            category1.AddChild(partialRefundConfirmation);

            partialRefundConfirmation.SelectionChanged += (a, b) => { _partialRefundConfirmation = partialRefundConfirmation.IsSelected; };

            var buildAllowInsufficientCommand = new ToggleButton();
            buildAllowInsufficientCommand.TextProvider         = Strings.KeyString("Settings/Designer/BuildAllowInsufficientCommand");
            buildAllowInsufficientCommand.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAllowInsufficientCommandTip");
            buildAllowInsufficientCommand.Height               = 32;
            buildAllowInsufficientCommand.IsSelected           = _buildAllowInsufficientCommand;
            category1.AddChild(buildAllowInsufficientCommand);

            buildAllowInsufficientCommand.SelectionChanged += (a, b) => { _buildAllowInsufficientCommand = buildAllowInsufficientCommand.IsSelected; };

            var grabLeavesCorridors = new ToggleButton();
            grabLeavesCorridors.TextProvider         = Strings.KeyString("Settings/Designer/GrabLeavesCorridors");
            grabLeavesCorridors.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/GrabLeavesCorridorsTip");
            grabLeavesCorridors.Height               = 32;
            grabLeavesCorridors.IsSelected           = _grabLeavesCorridors;
            category1.AddChild(grabLeavesCorridors);

            grabLeavesCorridors.SelectionChanged += (a, b) => { _grabLeavesCorridors = grabLeavesCorridors.IsSelected; };

            var buildAutoDoors = new ToggleButton();
            buildAutoDoors.TextProvider         = Strings.KeyString("Settings/Designer/BuildAutoDoors");
            buildAutoDoors.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoDoorsTip");
            buildAutoDoors.Height               = 32;
            buildAutoDoors.IsSelected           = _buildAutoDoors;
            category1.AddChild(buildAutoDoors);

            buildAutoDoors.SelectionChanged += (a, b) => { _buildAutoDoors = buildAutoDoors.IsSelected; };

            // The repair-door toggle is added to the build box right after the build-door toggle,
            // even though its field is listed last in HasChanges and ApplySettings; the on-page
            // order and the field order are independent.
            var repairAutoDoors = new ToggleButton();
            repairAutoDoors.TextProvider         = Strings.KeyString("Settings/Designer/RepairAutoDoors");
            repairAutoDoors.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/RepairAutoDoorsTip");
            repairAutoDoors.Height               = 32;
            repairAutoDoors.IsSelected           = _repairAutoDoors;
            category1.AddChild(repairAutoDoors);

            repairAutoDoors.SelectionChanged += (a, b) => { _repairAutoDoors = repairAutoDoors.IsSelected; };

            var discardWhenCanceling = new ToggleButton();
            discardWhenCanceling.TextProvider         = Strings.KeyString("Settings/Designer/DiscardWhenCanceling");
            discardWhenCanceling.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/DiscardWhenCancelingTip");
            discardWhenCanceling.Height               = 32;
            discardWhenCanceling.IsSelected           = _discardWhenCanceling;
            category1.AddChild(discardWhenCanceling);

            discardWhenCanceling.SelectionChanged += (a, b) => { _discardWhenCanceling = discardWhenCanceling.IsSelected; };

            var blueprintAutoPause = new ToggleButton();
            blueprintAutoPause.TextProvider         = Strings.KeyString("Settings/Designer/BlueprintAutoPause");
            blueprintAutoPause.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BlueprintAutoPauseTip");
            blueprintAutoPause.Height               = 32;
            blueprintAutoPause.IsSelected           = _blueprintAutoPause;
            category1.AddChild(blueprintAutoPause);

            blueprintAutoPause.SelectionChanged += (a, b) => { _blueprintAutoPause = blueprintAutoPause.IsSelected; };

            var constructExitsBuild = new ToggleButton();
            constructExitsBuild.TextProvider         = Strings.KeyString("Settings/Designer/ConstructExitsBuild");
            constructExitsBuild.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ConstructExitsBuildTip");
            constructExitsBuild.Height               = 32;
            constructExitsBuild.IsSelected           = _constructExitsBuild;
            category1.AddChild(constructExitsBuild);

            constructExitsBuild.SelectionChanged += (a, b) => { _constructExitsBuild = constructExitsBuild.IsSelected; };

            var showInvalidBlueprints = new ToggleButton();
            showInvalidBlueprints.TextProvider         = Strings.KeyString("Settings/Designer/ShowInvalidBlueprints");
            showInvalidBlueprints.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ShowInvalidBlueprintsTip");
            showInvalidBlueprints.Height               = 32;
            showInvalidBlueprints.IsSelected           = _showInvalidBlueprints;
            category1.AddChild(showInvalidBlueprints);

            showInvalidBlueprints.SelectionChanged += (a, b) => { _showInvalidBlueprints = showInvalidBlueprints.IsSelected; };

            var showMissingPartsWarning = new ToggleButton();
            showMissingPartsWarning.TextProvider         = Strings.KeyString("Settings/Designer/ShowMissingPartsWarning");
            showMissingPartsWarning.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ShowMissingPartsWarningTip");
            showMissingPartsWarning.Height               = 32;
            showMissingPartsWarning.IsSelected           = _showMissingPartsWarning;
            category1.AddChild(showMissingPartsWarning);

            showMissingPartsWarning.SelectionChanged += (a, b) => { _showMissingPartsWarning = showMissingPartsWarning.IsSelected; };

            var showAutoRemovedParts = new ToggleButton();
            showAutoRemovedParts.TextProvider         = Strings.KeyString("Settings/Designer/ShowAutoRemovedParts");
            showAutoRemovedParts.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ShowAutoRemovedPartsTip");
            showAutoRemovedParts.Height               = 32;
            showAutoRemovedParts.IsSelected           = _showAutoRemovedParts;
            category1.AddChild(showAutoRemovedParts);

            showAutoRemovedParts.SelectionChanged += (a, b) => { _showAutoRemovedParts = showAutoRemovedParts.IsSelected; };

            // The local is named defaultToStats but reads and writes _partToolTipsDefaultToStats.
            var defaultToStats = new ToggleButton();
            defaultToStats.TextProvider         = Strings.KeyString("Settings/Designer/PartToolTipsDefaultToStats");
            defaultToStats.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/PartToolTipsDefaultToStatsTip");
            defaultToStats.Height               = 32;
            defaultToStats.IsSelected           = _partToolTipsDefaultToStats;
            category1.AddChild(defaultToStats);

            defaultToStats.SelectionChanged += (a, b) => { _partToolTipsDefaultToStats = defaultToStats.IsSelected; };

            // Drop list for the default build tool; its items come from
            // SELECTABLE_DEFAULT_BUILD_TOOLS through a data binding instead of being added by
            // hand, so the binding can translate between widgets and enum values in both
            // directions.
            var defaultBuildTool = new DropList();
            defaultBuildTool.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/DefaultBuildToolTip");

            // BindToData is given the list of selectable tools and a factory that turns one
            // DefaultBuildTool into a ListItem; the returned binding is kept because both the
            // seeding and the selection handler below use it to map between a ListItem and its
            // value.
            var defaultBuildToolBinding = defaultBuildTool.ListBox.Children.BindToData(
                SELECTABLE_DEFAULT_BUILD_TOOLS, mode =>
                {
                    var listItem = new ListItem();

                    // Both values in SELECTABLE_DEFAULT_BUILD_TOOLS have a case; a value added to
                    // that list without a case here would get a ListItem with no text or tooltip
                    // assigned.
                    switch (mode)
                    {
                        case DefaultBuildTool.Grab:
                            listItem.TextProvider = Strings.KeyString("Settings/Designer/BuildGrabTool");
                            listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildGrabToolTip");
                            break;
                        case DefaultBuildTool.Select:
                            listItem.TextProvider = Strings.KeyString("Settings/Designer/BuildSelectTool");
                            listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildSelectToolTip");
                            break;
                    }

                    return listItem;
                });

            // Seeds the selection from the buffered value, falling back to the Grab item when the
            // binding has no widget for it. The fallback changes only what is highlighted:
            // _defaultBuildTool keeps the stored value, so HasChanges stays false and
            // ApplySettings writes that value back unless the user picks an item.
            defaultBuildTool.SelectedWidget = defaultBuildToolBinding.HasWidgetForData(_defaultBuildTool) ?
                defaultBuildToolBinding.GetWidgetForData(_defaultBuildTool) : defaultBuildToolBinding.GetWidgetForData(DefaultBuildTool.Grab);

            // The drop list is added wrapped in a labeled box, so category1's child is the wrapper
            // and not the DropList itself.
            category1.AddChild(UITools.WrapInLabeledBox(defaultBuildTool, Strings.KeyString("Settings/Designer/DefaultBuildTool")));

            // Subscribed after the initial SelectedWidget assignment, so the seeding does not pass
            // through this handler.
            defaultBuildTool.ListBox.SelectionManager.WidgetSelected += (a, b) =>
            {
                // Reads the list's current SelectedWidget, not the event arguments, and maps it
                // back to its enum value through the binding.
                _defaultBuildTool = defaultBuildToolBinding.GetDataForWidget(defaultBuildTool.SelectedWidget);
            };

            // Row-count drop list built from plain items rather than a binding; an item's position
            // in the list equals its count minus one, and both the seeding and the handler rely on
            // that.
            var rowsOfParts = new DropList();
            rowsOfParts.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/RowsOfPartsTip");

            // Creates exactly three items with the texts 1, 2 and 3, so the counts offered are 1
            // to 3.
            for (int i = 0; i < 3; ++i)
            {
                var listItem = new ListItem();
                listItem.Text = (i + 1).ToString();
                rowsOfParts.AddChild(listItem);
            }

            // Clamps the stored count before using it as an index so it stays within the three
            // items: a stored 5 clamps to 3 and selects index 2 (text 3), and a stored 0 clamps to
            // 1 and selects index 0. The field itself is left unclamped here.
            rowsOfParts.ListBox.Children[Mathx.Clamp(_rowsOfParts, 1, 3) - 1].IsSelected = true;
            category1.AddChild(UITools.WrapInLabeledBox(rowsOfParts, Strings.KeyString("Settings/Designer/RowsOfParts")));

            // Subscribed after the initial selection was made, so the seeding does not run it.
            rowsOfParts.ListBox.SelectionManager.WidgetSelected += (a, b) =>
            {
                // Turns the selected item's position back into a count by adding one; the second
                // item, at index 1, stores 2.
                _rowsOfParts = rowsOfParts.ListBox.Children.IndexOf(rowsOfParts.SelectedWidget) + 1;
            };

            // Paint box: three toggles, then a drop list for the default decal tool built the same
            // way as the build-tool list.
            var category2 = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/PaintLbl"));

            var paintAutoRotate = new ToggleButton();
            paintAutoRotate.TextProvider         = Strings.KeyString("Settings/Designer/PaintAutoRotate");
            paintAutoRotate.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/PaintAutoRotateTip");
            paintAutoRotate.Height               = 32;
            paintAutoRotate.IsSelected           = _paintAutoRotate;
            category2.AddChild(paintAutoRotate);

            paintAutoRotate.SelectionChanged += (a, b) => { _paintAutoRotate = paintAutoRotate.IsSelected; };

            var paintAllowOverwrite = new ToggleButton();
            paintAllowOverwrite.TextProvider         = Strings.KeyString("Settings/Designer/PaintAllowOverwrite");
            paintAllowOverwrite.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/PaintAllowOverwriteTip");
            paintAllowOverwrite.Height               = 32;
            paintAllowOverwrite.IsSelected           = _paintAllowOverwrite;
            category2.AddChild(paintAllowOverwrite);

            paintAllowOverwrite.SelectionChanged += (a, b) => { _paintAllowOverwrite = paintAllowOverwrite.IsSelected; };

            var showAutoRemovedDecals = new ToggleButton();
            showAutoRemovedDecals.TextProvider         = Strings.KeyString("Settings/Designer/ShowAutoRemovedDecals");
            showAutoRemovedDecals.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ShowAutoRemovedDecalsTip");
            showAutoRemovedDecals.Height               = 32;
            showAutoRemovedDecals.IsSelected           = _showAutoRemovedDecals;
            category2.AddChild(showAutoRemovedDecals);

            showAutoRemovedDecals.SelectionChanged += (a, b) => { _showAutoRemovedDecals = showAutoRemovedDecals.IsSelected; };

            // Mirrors the build-tool drop list; the two blocks differ only in enum type, source
            // list, localization keys and target box.
            var defaultDecalTool = new DropList();
            defaultDecalTool.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/DefaultPaintToolTip");

            // Binds SELECTABLE_DEFAULT_DECAL_TOOLS to the list items with a factory whose switch
            // covers both of its values; a value without a case would get an unlabeled item.
            var defaultDecalToolBinding = defaultDecalTool.ListBox.Children.BindToData(
                SELECTABLE_DEFAULT_DECAL_TOOLS, mode =>
                {
                    var listItem = new ListItem();

                    switch (mode)
                    {
                        case DefaultDecalTool.Grab:
                            listItem.TextProvider = Strings.KeyString("Settings/Designer/PaintGrabTool");
                            listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/PaintGrabToolTip");
                            break;
                        case DefaultDecalTool.Select:
                            listItem.TextProvider = Strings.KeyString("Settings/Designer/PaintSelectTool");
                            listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/PaintSelectToolTip");
                            break;
                    }

                    return listItem;
                });

            // Falls back to the DefaultDecalTool.Grab item when the buffered value has no widget;
            // as with the build tool, this changes only what is highlighted, not
            // _defaultDecalTool.
            defaultDecalTool.SelectedWidget = defaultDecalToolBinding.HasWidgetForData(_defaultDecalTool) ?
                defaultDecalToolBinding.GetWidgetForData(_defaultDecalTool) : defaultDecalToolBinding.GetWidgetForData(DefaultDecalTool.Grab);

            category2.AddChild(UITools.WrapInLabeledBox(defaultDecalTool, Strings.KeyString("Settings/Designer/DefaultPaintTool")));

            // Subscribed after the initial selection; maps the chosen widget back to its
            // DefaultDecalTool through the binding.
            defaultDecalTool.ListBox.SelectionManager.WidgetSelected += (a, b) =>
            {
                _defaultDecalTool = defaultDecalToolBinding.GetDataForWidget(defaultDecalTool.SelectedWidget);
            };

            // The crew box holds a single toggle.
            var category3 = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/CrewLbl"));

            var crewAutoRotate = new ToggleButton();
            crewAutoRotate.TextProvider         = Strings.KeyString("Settings/Designer/CrewAutoRotate");
            crewAutoRotate.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/CrewAutoRotateTip");
            crewAutoRotate.Height               = 32;
            crewAutoRotate.IsSelected           = _crewAutoRotate;
            category3.AddChild(crewAutoRotate);

            crewAutoRotate.SelectionChanged += (a, b) => { _crewAutoRotate = crewAutoRotate.IsSelected; };

            // The resources box holds a single toggle.
            var category4 = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/ResourcesLbl"));

            var resourcesAutoRotate = new ToggleButton();
            resourcesAutoRotate.TextProvider         = Strings.KeyString("Settings/Designer/ResourcesAutoRotate");
            resourcesAutoRotate.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ResourcesAutoRotateTip");
            resourcesAutoRotate.Height               = 32;
            resourcesAutoRotate.IsSelected           = _resourcesAutoRotate;
            category4.AddChild(resourcesAutoRotate);

            resourcesAutoRotate.SelectionChanged += (a, b) => { _resourcesAutoRotate = resourcesAutoRotate.IsSelected; };

            // Runs last, once every category box and control has been added, and is called on the
            // page and on each of the four boxes separately because each call takes one child
            // collection.
            WidgetRules.AddChildrenLocationTweens(page.Children);
            WidgetRules.AddChildrenLocationTweens(category1.Children);
            WidgetRules.AddChildrenLocationTweens(category2.Children);
            WidgetRules.AddChildrenLocationTweens(category3.Children);
            WidgetRules.AddChildrenLocationTweens(category4.Children);
        }

        /// <summary>
        /// Buffered values: each is read from Settings when the tab is constructed, and these
        /// fields, not Settings, are what the controls display and edit until ApplySettings copies
        /// them over.
        /// </summary>
        private bool _showStatBars                  = Settings.ShowStatBars;
        private bool _buildShowNearestPaths         = Settings.BuildShowNearestPaths;
        private bool _buildAutoRotate               = Settings.BuildAutoRotate;
        private bool _buildAutoInteriors            = Settings.BuildAutoInteriors;
        private bool _buildAllowOverwrite           = Settings.BuildAllowOverwrite;
        private bool _partialRefundConfirmation     = Settings.RequirePartialRefundConfirmation;
        private bool _buildAllowInsufficientCommand = Settings.BuildAllowInsufficientCommand;
        private bool _grabLeavesCorridors           = Settings.GrabLeavesCorridors;
        private bool _buildAutoDoors                = Settings.BuildAutoDoors;
        private bool _discardWhenCanceling          = Settings.DiscardBlueprintsWhenCanceling;
        private bool _blueprintAutoPause            = Settings.BlueprintAutoPause;
        private bool _constructExitsBuild           = Settings.ConstructExitsBuild;
        private bool _showInvalidBlueprints         = Settings.ShowInvalidBlueprints;
        private bool _showMissingPartsWarning       = Settings.ShowMissingPartsWarning;
        private bool _showAutoRemovedParts          = Settings.ShowAutoRemovedParts;
        private bool _partToolTipsDefaultToStats    = Settings.PartToolTipsDefaultToStats;
        /// <summary>
        /// Enum-valued fields for the default tools; the drop lists can leave these holding a value
        /// that is not among the selectable tools if Settings held one, since the Grab fallback
        /// only affects the highlight.
        /// </summary>
        private DefaultBuildTool _defaultBuildTool  = Settings.DefaultBuildTool;
        /// <summary>
        /// Parts-row count; the drop list offers 1 to 3, but this initial value is taken from
        /// Settings as it is, without clamping.
        /// </summary>
        private int _rowsOfParts                    = Settings.RowsOfParts;
        private bool _paintAutoRotate               = Settings.PaintAutoRotate;
        private bool _paintAllowOverwrite           = Settings.PaintAllowOverwrite;
        private bool _showAutoRemovedDecals         = Settings.ShowAutoRemovedDecals;
        private DefaultDecalTool _defaultDecalTool  = Settings.DefaultDecalTool;
        private bool _crewAutoRotate                = Settings.CrewAutoRotate;
        private bool _resourcesAutoRotate           = Settings.ResourcesAutoRotate;
        private bool _repairAutoDoors               = Settings.RepairAutoDoors;

        /// <summary>
        /// Enum values offered in the default-build-tool drop list through BindToData; a value left
        /// out here has no widget, which is the case the Grab fallback in CreateSettingsGui covers.
        /// Static, so every instance shares it.
        /// </summary>
        private static readonly List<DefaultBuildTool> SELECTABLE_DEFAULT_BUILD_TOOLS = new List<DefaultBuildTool>()
        {
            DefaultBuildTool.Grab,
            DefaultBuildTool.Select
        };

        /// <summary>
        /// Enum values offered in the default-decal-tool drop list; any value missing here is shown
        /// as the Grab item by the fallback in CreateSettingsGui.
        /// </summary>
        private static readonly List<DefaultDecalTool> SELECTABLE_DEFAULT_DECAL_TOOLS = new List<DefaultDecalTool>()
        {
            DefaultDecalTool.Grab,
            DefaultDecalTool.Select
        };
    }
}
