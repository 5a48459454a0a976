/*
 * Draws a simulation scene that takes no input as a full-size menu backdrop, optionally with a
 * ship and with a planet placed at that ship's centre. The public constructor builds its own
 * SimRoot with a mode manager that grants every team full sight. Clone wraps the same SimRoot in
 * another widget. Both constructors run CommonInit, which turns off viewport input and adds the
 * draw hooks.
 */
using Garvetix.Backgrounds;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Performance;
using Halfling.Scene2D;
using System;
using System.IO.Compression;

namespace Garvetix.Gui;

internal partial class MenuBackground : SceneViewportWidget, IDisposable
{
    public SimRoot Sim { get; }

    public Ship LogoShip { get; }

    public bool MovingBackground { get; set; } = true;

    /// <summary>
    /// A random direction is picked for each instance, and clones take it from their source.
    /// </summary>
    private readonly Direction _bgDirection = App.Rand.Direction();
    public bool ShowLogoShipRoof { get; set; } = true;

    private void CommonInit()
    {
        base.NineSlice.Flags = NineSliceFlags.None;
        base.AnchorRect = AnchorPresets.Fill;
        base.ViewportController.EnableViewportInput = false;
        // Inserted at index 0 so OnBeforeDraw runs before the other components; OnAfterDraw is
        // added last so it runs after them.
        base.Components.Insert(0, new WidgetDelegatedRenderer(OnBeforeDraw, this));
        base.Components.Add(new WidgetDelegatedRenderer(OnAfterDraw, this));
    }

    public MenuBackground(BackgroundKey bgKey, Vector3? lightNormal = null, MenuBackgroundPlanetRules planet = null, ShipFile logoShip = null)
    {
        CommonInit();
        Sim = new SimRoot(null, null, bgKey, new SimModeFactory((SimRoot g) => new MenuBackgroundSimModeManager(g)), 0uL, lightNormal);
        Sim.Rendering.Grid.SelfActive = false;
        base.Viewport = Sim.Viewport;
        if (logoShip != null)
        {
            LogoShip = logoShip.LoadFullShip();
            Sim.Ships.Add(LogoShip);
        }
        if (planet != null)
        {
            // The planet is centred on the ship's bounding box in world space, or at the origin
            // when there is no ship.
            Vector2 planetCenter = LogoShip == null ? Vector2.Zero : LogoShip.TransformShapeToWorld<Rect>(LogoShip.Parts.BoundingRect.Value).Center;
            PlanetDoodadRules planetDoodadRules = (PlanetDoodadRules)GameApp.Rules.GetDoodadRules(planet.DoodadID);
            uint seed = planet.Seed;
            Vector2 position = planetCenter;
            float scale = planet.Scale;
            // The planet uses the minimum of its rules' distance range and is created with its
            // instant and menu flags set.
            PlanetDoodad item = new PlanetDoodad(planetDoodadRules, seed, position, scale, planetDoodadRules.DistanceRange.Min, instant: true, isForMenu: true)
            {
                Rotation = planet.Rotation
            };
            Sim.Doodads.Add(item);
        }
    }

    private MenuBackground(SimRoot sim, Ship logoShip, Direction bgDirection)
    {
        if (sim == null)
        {
            throw new ArgumentNullException("sim");
        }
        CommonInit();
        Sim = sim;
        LogoShip = logoShip;
        _bgDirection = bgDirection;
        base.Viewport = Sim.Viewport;
    }

    public void Dispose()
    {
        Sim.Dispose();
    }

    /// <summary>
    /// The clone shares this SimRoot rather than copying it. With showLogoShip false it drops only
    /// the LogoShip reference, while the ship stays in the sim.
    /// </summary>
    public MenuBackground Clone(bool showLogoShip = true)
    {
        MenuBackground menuBackground = new MenuBackground(Sim, showLogoShip ? LogoShip : null, _bgDirection);
        return menuBackground;
    }

    private static void OnAfterDraw(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
    {
        App.Graphics.Clear(null, null, 0);
    }

    private class MenuBackgroundSimModeManager : SimModeManager
    {
        public MenuBackgroundSimModeManager(SimRoot sim)
            : base(sim)
        {
        }

        /// <summary>
        /// Every team sees everything, so nothing in the menu scene is hidden by sight limits.
        /// </summary>
        public override bool TeamHasUnlimitedSight(int team)
        {
            return true;
        }
    }
}
