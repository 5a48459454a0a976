/*
 * The limits of stackable resources are edited for the ships selected to take crew commands, with
 * at most one window per game, kept in a weak table. OpenWindow either brings the existing window
 * back and raises it, or creates one and registers it; when the window stops rendering it is taken
 * off the floating windows and forgotten. Before each frame's input, the fields are reloaded only
 * when the first selected ship changes, and a flag keeps those writes from being read as edits. A
 * valid edit is sent as a network input that shows the limit at once, unconfirmed, and confirms it
 * when run for ships its sender may command.
 */
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Gui.Resources;

/// <summary>
/// Sets how much of each stackable resource the selected ships keep at most (ShipMetadata
/// .ResourceLimits). Each resource has a field: a number sets the limit of every selected ship the
/// player can give crew commands to, and an empty field lifts it. The fields show the limits of
/// the first of those ships when the selection changes.
/// </summary>
class ResourceLimitsWindow : WindowBox
{
    /// <summary>
    /// One window per game, as with the resource transfer window.
    /// </summary>
    static readonly ConditionalWeakTable<GameRoot, ResourceLimitsWindow> s_openWindows = new();

    public GameRoot Game { get; }

    /// <summary>
    /// Holds fields only for stackable types; types that are not stackable get no field and no
    /// limit.
    /// </summary>
    readonly Dictionary<ID<ResourceRules>, TextEditField> _limitFields = new();

    /// <summary>
    /// The ship whose limits the fields last showed; null when none is selected.
    /// </summary>
    Ship? _shownShip;
    /// <summary>
    /// True only while RefreshFromSelection writes the fields, because those writes raise
    /// TextChanged too.
    /// </summary>
    bool _isRefreshing;

    ResourceLimitsWindow(GameRoot game)
    {
        Game = game ?? throw new ArgumentNullException(nameof(game));

        TitleTextProvider = Strings.KeyString("ResourceLimits/Title");
        Size = new Vector2(400, 500);
        Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        Children.BorderPadding = new Borders(10);
        Children.WidgetPadding = new Vector2(10);

        foreach (var resource in GameApp.Rules.Resources)
        {
            if (!resource.IsStackable)
                continue;

            var resourceType = resource.ID;
            var field = new TextEditField();
            // The handler receives this iteration's type and field, so each field edits its own
            // resource.
            field.TextChanged += (_, _) => OnLimitChanged(resourceType, field);
            // When a type has no plural name key, its singular name labels the field.
            AddChild(UITools.WrapInLabeledBox(field, resource.PluralNameKey ?? resource.NameKey, 60, 28));
            _limitFields.Add(resourceType, field);
        }

        // The fields are checked against the selection on every frame, before input.
        BeforeFrameInput += (_, _) => RefreshFromSelection();
    }

    public static void OpenWindow(GameRoot game)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        if (s_openWindows.TryGetValue(game, out var window))
        {
            window.SelfActive = true;
            game.Gui.FloatingWindows.Children.RaiseToFront(window);
        }
        else
        {
            window = new ResourceLimitsWindow(game);
            game.Gui.FloatingWindows.AddChild(window);
            // Once removed from the table, the next OpenWindow builds a fresh window.
            window.SelfRenderingDeactivated += (_, _) =>
            {
                game.Gui.FloatingWindows.Children.Remove(window);
                s_openWindows.Remove(game);
            };
            s_openWindows.Add(game, window);
        }
    }

    void RefreshFromSelection()
    {
        Ship? ship = Game.Sim.PlayerInput.SelectedCrewCommandableShips.FirstOrDefault();
        // The fields are left alone while the same ship stays first, so text being typed is not
        // overwritten every frame.
        if (ship == _shownShip)
            return;
        _shownShip = ship;

        _isRefreshing = true;
        foreach (var (resourceType, field) in _limitFields)
        {
            // No ship, or no limit, reads as int.MaxValue and shows an empty field; a limit of 20
            // shows "20".
            int limit = ship?.Metadata.GetResourceLimit(resourceType, MPValueType.Displayed) ?? int.MaxValue;
            field.Text = limit == int.MaxValue ? "" : limit.ToString();
        }
        _isRefreshing = false;
    }

    void OnLimitChanged(ID<ResourceRules> resourceType, TextEditField field)
    {
        if (_isRefreshing)
            return;

        int limit;
        // An empty or blank field sends int.MaxValue; text such as "abc" or "-5" sends nothing,
        // while "12" sends 12.
        if (string.IsNullOrWhiteSpace(field.Text))
            limit = int.MaxValue;
        else if (!int.TryParse(field.Text, out limit) || limit < 0)
            return;

        // The list is a snapshot of the selection at the time of the edit; with no ships selected,
        // nothing is sent.
        var ships = Game.Sim.PlayerInput.SelectedCrewCommandableShips.ToList();
        if (ships.Count > 0)
            Game.NetManager.EnqueueInput(new MPSetResourceLimitInput(ships, resourceType, limit));
    }

    /// <summary>
    /// Sets the limit of one resource type on the ships; int.MaxValue lifts it. The limit shows at
    /// once and is confirmed when the input runs.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetResourceLimit")]
    internal class MPSetResourceLimitInput : MPInput
    {
        [Serialize]
        public List<Ship> Ships { get; private set; } = new();

        [Serialize]
        public ID<ResourceRules> ResourceType { get; private set; }

        [Serialize]
        public int Limit { get; private set; }

        protected MPSetResourceLimitInput()
        {
        }

        public MPSetResourceLimitInput(IEnumerable<Ship> ships, ID<ResourceRules> resourceType, int limit)
        {
            // The ships are copied into a new list, so later changes to the selection do not alter
            // the input.
            Ships = new List<Ship>(ships);
            ResourceType = resourceType;
            Limit = limit;
        }

        public override bool IsEmpty => Ships.Count == 0;

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            foreach (Ship ship in Ships)
            {
                // Null ships are skipped, and only ships the local player may command get the
                // unconfirmed limit.
                if (ship != null && ship.Commands.CanExecuteCrewCommandsFromLocalPlayer)
                    ship.Metadata.SetResourceLimit(ResourceType, Limit, confirmed: false);
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            foreach (Ship ship in Ships)
            {
                // Ships the sender's player may command get the confirmed limit; with force set,
                // every non-null ship gets it.
                if (ship != null && (ship.Commands.IsCommandableBy(playerIndex) || force))
                    ship.Metadata.SetResourceLimit(ResourceType, Limit, confirmed: true);
            }
        }
    }
}
