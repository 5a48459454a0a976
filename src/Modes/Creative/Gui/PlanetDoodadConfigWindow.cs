/*
 * Three inputs carry the window's edits to a planet's style, seed and distance. The window redraws
 * each frame from the planet's Displayed values. When an edit is made, it queues the matching
 * input. That input's ExecuteLocalImmediate writes only the Displayed part, so this machine shows
 * the edit before it is confirmed. Execute later replaces the whole value with a new MPValue. It
 * does so only while the planet is still in the game's current simulation, so a planet that has
 * left it is not changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// The settings window of a planet in creative mode (the select objects tool's config handle): its
/// style, the seed its look is generated from, and its distance behind the play area. Edits show at
/// once on this machine and are sent as inputs; the window closes when the planet is removed.
/// </summary>
internal class PlanetDoodadConfigWindow : QuickWindowBox
{
    private readonly GameRoot _game;
    private readonly PlanetDoodad _planet;
    private readonly List<PlanetDoodadRules> _styles;

    public PlanetDoodadConfigWindow(GameRoot game, PlanetDoodad planet)
        : base(null)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        _planet = planet ?? throw new ArgumentNullException(nameof(planet));
        // Built once per window, leaving out styles hidden in creative mode; the drop list's index
        // points into this list, so names and IDs stay in the same order.
        _styles = GameApp.Rules.Doodads.OfType<PlanetDoodadRules>().Where(r => !r.HideInCreativeMode).ToList();

        TitleTextProvider = Strings.KeyString("CreativeMode/PlanetConfig/Title");
        Size = new Halfling.Geometry.Vector2(360, 220);
        QuickWidgetManager.Callback += OnQuickGui;
    }

    private void OnQuickGui(QuickGui gui)
    {
        // A planet that left the simulation (deleted, or the game jumped elsewhere) can't be
        // edited any more.
        if (_planet.Root != _game.Sim)
        {
            SelfActive = false;
            return;
        }

        gui.LayoutAlgorithm = Halfling.Gui.LayoutAlgorithms.StretchTopToBottom;

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/PlanetConfig/Style")))
        {
            // A style with no description key is listed by its ID text.
            var names = _styles.Select(r => r.DescriptionKey?.Text ?? r.ID.ToString()).ToList();
            // Gives -1 when the displayed style is not in the list, such as a style hidden in
            // creative mode.
            int index = _styles.FindIndex(r => r.ID == _planet.Style.Displayed);
            // Only an index of 0 or more reaches the list, so a -1 left by FindIndex never indexes
            // it.
            if (gui.DropList(names, ref index) && index >= 0)
                _game.NetManager.EnqueueInput(new MPSetPlanetDoodadStyleInput(_planet, _styles[index].ID));
        }

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/PlanetConfig/Seed")))
        {
            // Starts from Displayed so the field keeps showing a local edit that is not yet
            // confirmed.
            uint seed = _planet.Seed.Displayed;
            if (gui.UInt32EditField(ref seed))
                _game.NetManager.EnqueueInput(new MPSetPlanetDoodadSeedInput(_planet, seed));
        }

        // The seed is drawn here on the sending machine and travels in the input, so every peer
        // applies the same number.
        if (gui.Button(Strings.GetText("CreativeMode/PlanetConfig/RandomizeSeed")))
            _game.NetManager.EnqueueInput(new MPSetPlanetDoodadSeedInput(_planet, App.Rand.UInt32()));

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/PlanetConfig/Distance")))
        {
            float distance = _planet.Distance.Displayed;
            // The typed value is clamped before comparing. For example, with a range of 10 to 50
            // and a typed 80, edited is 50. An input goes out only if that differs from the shown
            // distance. An unchanged field sends nothing.
            float edited = _planet.Rules.DistanceRange.Clamp(gui.SingleEditField(distance));
            if (edited != distance)
                _game.NetManager.EnqueueInput(new MPSetPlanetDoodadDistanceInput(_planet, edited));
        }
    }

    /// <summary>
    /// Planet is serialized as a Doodad, so each Execute method checks that it is still a
    /// PlanetDoodad before using it.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetPlanetDoodadStyle")]
    public class MPSetPlanetDoodadStyleInput : MPInput
    {
        [Serialize]
        public Doodad Planet { get; private set; }

        [Serialize]
        public ID<DoodadRules> Style { get; private set; }

        public MPSetPlanetDoodadStyleInput(PlanetDoodad planet, ID<DoodadRules> style)
        {
            Planet = planet ?? throw new ArgumentNullException(nameof(planet));
            Style = style;
        }

        /// <summary>
        /// Reads the value, sets only its Displayed part and writes it back; this is the immediate
        /// local preview.
        /// </summary>
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            if (Planet is PlanetDoodad planet)
            {
                var value = planet.Style;
                value.Displayed = Style;
                planet.Style = value;
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // The style is applied only if its ID resolves to planet rules; any other doodad rules
            // ID leaves the planet as it is.
            if (Planet is PlanetDoodad planet && planet.Root == game.Sim && GameApp.Rules.GetDoodadRules(Style) is PlanetDoodadRules)
                planet.Style = new MPValue<ID<DoodadRules>>(Style);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetPlanetDoodadSeed")]
    public class MPSetPlanetDoodadSeedInput : MPInput
    {
        [Serialize]
        public Doodad Planet { get; private set; }

        [Serialize]
        public uint Seed { get; private set; }

        public MPSetPlanetDoodadSeedInput(PlanetDoodad planet, uint seed)
        {
            Planet = planet ?? throw new ArgumentNullException(nameof(planet));
            Seed = seed;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            if (Planet is PlanetDoodad planet)
            {
                var value = planet.Seed;
                value.Displayed = Seed;
                planet.Seed = value;
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // Replaces the whole value with one built from the seed, for a planet still in this
            // simulation.
            if (Planet is PlanetDoodad planet && planet.Root == game.Sim)
                planet.Seed = new MPValue<uint>(Seed);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetPlanetDoodadDistance")]
    public class MPSetPlanetDoodadDistanceInput : MPInput
    {
        [Serialize]
        public Doodad Planet { get; private set; }

        [Serialize]
        public float Distance { get; private set; }

        public MPSetPlanetDoodadDistanceInput(PlanetDoodad planet, float distance)
        {
            Planet = planet ?? throw new ArgumentNullException(nameof(planet));
            Distance = distance;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            if (Planet is PlanetDoodad planet)
            {
                var value = planet.Distance;
                value.Displayed = Distance;
                planet.Distance = value;
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // Clamped again against the planet's rules when applied, the same range the window
            // uses.
            if (Planet is PlanetDoodad planet && planet.Root == game.Sim)
                planet.Distance = new MPValue<float>(planet.Rules.DistanceRange.Clamp(Distance));
        }
    }
}
