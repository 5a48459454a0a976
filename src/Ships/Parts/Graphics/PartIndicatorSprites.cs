/*
 * Shows at most one indicator sprite on a single ship quad, chosen from Rules.Indicators by the
 * state of each indicator's toggle component and by whether the build toolbox is active.
 * OnAddedToPart2 resolves each indicator's toggle and subscribes to its ToggleChanged.
 * OnPartAttaching registers the instance in a static per-ship table, so OnBuildModeToggled can
 * refresh every indicator on that ship, and OnPartDetached removes it again. UpdateSprite reads
 * the toggles resolved on add, and it does nothing until OnPartAttached has created the quad, so
 * toggle changes before that are ignored.
 */
namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Ships.Parts.Logic;
    using Garvetix.Ships.Rendering;
    using Halfling;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using Halfling.Gui.Quick;
    using Halfling.Timing;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    class PartIndicatorSprites : ChainablePartComponent
    {
        /// <summary>
        /// Same length and order as Rules.Indicators. An index into this array is also an index
        /// into the indicator rules, and that is how a toggle event is traced back to its Delay.
        /// </summary>
        private readonly IPartComponentToggle[] _indicatorToggles;
        /// <summary>
        /// Set in OnPartAttached and cleared in OnPartDetaching; while null, UpdateSprite draws
        /// nothing.
        /// </summary>
        private ManagedShipQuad? _quad;

        public PartIndicatorSprites(PartIndicatorSpritesRules rules) : base(rules)
        {
            Rules = rules;
            _indicatorToggles = new IPartComponentToggle[rules.Indicators.Length];
        }

        public new PartIndicatorSpritesRules Rules { get; }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            for (var i = 0; i < _indicatorToggles.Length; i++)
            {
                PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_indicatorToggles[i], $"#{i}");
            }
        }

        /// <summary>
        /// Re-runs UpdateSprite on every indicator registered to this ship, so each ShowInBuildMode
        /// flag is checked again against the toolbox's current state. A ship with no registered
        /// indicators is ignored.
        /// </summary>
        public static void OnBuildModeToggled(Ship ship)
        {
            if (ship is null)
            {
                throw new ArgumentNullException(nameof(ship));
            }
            if (s_buildModeIndicatorSprites.TryGetValue(ship, out var components))
            {
                foreach (var c in components)
                {
                    c.UpdateSprite();
                }
            }
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            for (int i = 0; i < this.Rules.Indicators.Length; i++)
            {
                var indicator = this.Rules.Indicators[i];
                this._indicatorToggles[i] = part.GetComponent<IPartComponentToggle>(indicator.Toggle);
                this._indicatorToggles[i].ToggleChanged += this.OnIndicatorToggleChanged;
            }
        }

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            for (int i = 0; i < this._indicatorToggles.Length; i++)
            {
                this._indicatorToggles[i].ToggleChanged -= this.OnIndicatorToggleChanged;
                this._indicatorToggles[i] = null;
            }
        }

        /// <summary>
        /// Delays only a switch into the showing state, and only when a simulation exists. With
        /// Delay 2 and ShowWhenToggleOn true, turning the toggle on refreshes the sprite after 2
        /// units of logical time, while turning it off refreshes at once.
        /// </summary>
        private async void OnIndicatorToggleChanged(object? sender, EventArgs e)
        {
            if (this.Sim is not null)
            {
                var toggle = (IPartComponentToggle)sender;
                // If the same toggle object backs two indicators, IndexOf returns the first one,
                // so that indicator's Delay is used.
                var index = Array.IndexOf(this._indicatorToggles, toggle);
                var delay = this.Rules.Indicators[index].Delay;
                if (delay > (Time)0f)
                {
                    if (toggle.IsToggleOn == this.Rules.Indicators[index].ShowWhenToggleOn)
                    {
                        await this.Sim.UntilLogicalTimeElapsed(delay);
                    }
                }
            }

            // The ship is read again after the await because the part may have left it, or the
            // ship may have been disposed, while waiting.
            var ship = this.Ship;
            if (ship is not null && !ship.IsDisposed)
            {
                this.UpdateSprite();
            }
        }

        /// <summary>
        /// The list is created for the first indicator on a ship. ConditionalWeakTable keys do not
        /// keep the ship alive.
        /// </summary>
        protected sealed override void OnPartAttaching(Ship ship)
        {
            if (!s_buildModeIndicatorSprites.TryGetValue(ship, out var components))
            {
                s_buildModeIndicatorSprites.Add(ship, components = new List<PartIndicatorSprites>());
            }
            components.Add(this);
        }

        /// <summary>
        /// Throws if this instance is not in the ship's list, so each detach must pair with an
        /// earlier attach to the same ship.
        /// </summary>
        protected sealed override void OnPartDetached(Ship ship)
        {
            if (!s_buildModeIndicatorSprites.TryGetValue(ship, out var components) ||
                !components.Remove(this))
            {
                throw new Exception("Wasn't registered to the ship.");
            }
        }

        protected override void OnPartAttached()
        {
            // The quad starts with no sprite and zero rotation. UpdateSprite sets the sprite right
            // after, and OnRotationChanged sets the rotation later.
            this._quad = new ManagedShipQuad(this.Ship.Renderer.GetLayerQuads(this.Rules.Layer),
                null, 0, false, this.ShipLocation, Vector2.Zero, Direction.Zero,
                this.Ship.WorldUniformScale, Color.White, this.Ship.Rules.RenderLayers[this.Rules.Layer].Inflate,
                1.0f, this.Part.Sim?.Clock);
            this.UpdateSprite();
        }

        protected override void OnPartDetaching()
        {
            this._quad.Sprite = null;
            this._quad = null;
        }

        /// <summary>
        /// The first matching indicator in rules order wins. An indicator matches when its toggle
        /// is in its showing state and either there is no Game, it has ShowInBuildMode, or the
        /// build toolbox is inactive. Example: A matches by toggle but lacks ShowInBuildMode, and B
        /// matches with it; with the toolbox open B is shown, otherwise A. With no match the sprite
        /// is cleared.
        /// </summary>
        private void UpdateSprite()
        {
            if (this._quad is null)
            {
                return;
            }
            for (var i = 0; i < this.Rules.Indicators.Length; i++)
            {
                if (this._indicatorToggles[i].IsToggleOn == this.Rules.Indicators[i].ShowWhenToggleOn)
                {
                    if (this.Game is null || this.Rules.Indicators[i].ShowInBuildMode ||
                        !this.Game.Gui.ShipGui.BuildToolbox.SelfActive)
                    {
                        this._quad.SetSprite(this.Rules.Indicators[i].AtlasSprite, this.Part.Sim?.Clock);
                        return;
                    }
                }
            }
            this._quad.Sprite = null;
        }

        protected override void OnLocationChanged()
        {
            this._quad.Location = this.ShipLocation;
        }

        protected override void OnRotationChanged()
        {
            this._quad.Rotation = this.ShipAngle;
        }

        /// <summary>
        /// Shared by all instances; keyed by ship so that build-mode refreshes reach only that
        /// ship's indicators.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, List<PartIndicatorSprites>> s_buildModeIndicatorSprites = new();
    }
}
