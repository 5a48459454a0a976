/*
 * Produces one Color from several other colour components: those listed by ID in Rules.Colors,
 * plus any supplied through buffs while the part is attached. Listed sources are resolved and
 * subscribed when the component is added to the part, and buff sources arrive and leave through
 * the BuffMultiProxyHandler callbacks. Every source change, and each addition or removal of a
 * source, calls OnColorChanged. CombineRGB and CombineAlpha fold the current sources in a fixed
 * order, listed colours first, then buff-proxied ones. Setting Color raises ColorChanged only on a
 * real change.
 */
namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Ships.Parts.Logic;
    using Halfling;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using Halfling.Gui.Quick;
    using System;

    internal partial class PartMultiColor : PartComponent, IPartComponentColor
    {
        /// <summary>
        /// Index-matched to Rules.Colors; null when the rules list no colours.
        /// </summary>
        private readonly IPartComponentColor[]? _colors;
        /// <summary>
        /// Null when the rules define no ViaBuffs, so every use is null-checked.
        /// </summary>
        private readonly BuffMultiProxyHandler<IPartComponentColor>? _viaBuffs;
        private Color p_color;

        public event EventHandler<EventArgs>? ColorChanged;

        public PartMultiColor(PartMultiColorRules rules) : base(rules)
        {
            Rules = rules;
            if (rules.Colors is not null)
            {
                _colors = new IPartComponentColor[rules.Colors.Length];
            }
            if (rules.ViaBuffs is not null)
            {
                _viaBuffs = new BuffMultiProxyHandler<IPartComponentColor>(
                    rules.ViaBuffs, OnViaBuffValueAdded, OnViaBuffValueRemoved);
            }
        }

        public new PartMultiColorRules Rules { get; }

        public Color Color
        {
            get => p_color;
            // Skips the event when the value is equal, so recomputing an unchanged colour does not
            // notify listeners.
            private set
            {
                if (!value.Equals(ref p_color))
                {
                    p_color = value;
                    ColorChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            if (this._colors is not null)
            {
                for (var i = 0; i < this._colors.Length; i++)
                {
                    PartDebugger.DoExpandableComponentGui(gui, (PartComponent)this._colors[i], $"#{i}");
                }
            }
            if (this._viaBuffs is not null)
            {
                for (var i = 0; i < this._viaBuffs.ProxiedComponents.Count; i++)
                {
                    PartDebugger.DoExpandableComponentGui(gui, (PartComponent)this._viaBuffs.ProxiedComponents[i], $"via buff");
                }
            }
        }

        protected sealed override void OnAddedToPart(Part part)
        {
            if (this.Rules.Colors is not null)
            {
                for (var i = 0; i < this.Rules.Colors.Length; i++)
                {
                    this._colors[i] = part.GetComponent<IPartComponentColor>(this.Rules.Colors[i]);
                    this._colors[i].ColorChanged += this.OnColorChanged;
                }

                // Computes the starting colour once all listed sources are subscribed. When Colors
                // is null, this initial computation is not made here.
                this.OnColorChanged(null, null);
            }
        }

        protected sealed override void OnRemovedFromPart(Part part)
        {
            if (this._colors is not null)
            {
                for (int i = 0; i < this._colors.Length; i++)
                {
                    this._colors[i].ColorChanged -= this.OnColorChanged;
                    this._colors[i] = null;
                }
            }
        }

        /// <summary>
        /// Buff-supplied colours are followed only between attach and detaching.
        /// </summary>
        protected sealed override void OnPartAttached()
        {
            this._viaBuffs?.OnPartAttached(this.Part);
        }

        protected sealed override void OnPartDetaching()
        {
            this._viaBuffs?.OnPartDetaching(this.Part);
        }

        /// <summary>
        /// Left fold from initColor over listed colours in rules order, then buff-proxied ones.
        /// With a multiplying combine, starting at (1,1,1) with sources (0.5,1,1) and (1,0.5,1),
        /// the result is (0.5,0.5,1). With no sources, initColor is returned.
        /// </summary>
        private Vector3 CombineRGB(Vector3 initColor, Func<Vector3, Vector3, Vector3> combine)
        {
            var currentColor = initColor;
            if (this._colors is not null)
            {
                for (var i = 0; i < this._colors.Length; i++)
                {
                    currentColor = combine(currentColor, this._colors[i].Color.RGB);
                }
            }
            if (this._viaBuffs is not null)
            {
                for (var i = 0; i < this._viaBuffs.ProxiedComponents.Count; i++)
                {
                    currentColor = combine(currentColor, this._viaBuffs.ProxiedComponents[i].Color.RGB);
                }
            }
            return currentColor;
        }

        /// <summary>
        /// Same fold as CombineRGB, applied to the alpha channel only.
        /// </summary>
        private float CombineAlpha(float initValue, Func<float, float, float> combine)
        {
            var currentValue = initValue;
            if (this._colors is not null)
            {
                for (var i = 0; i < this._colors.Length; i++)
                {
                    currentValue = combine(currentValue, this._colors[i].Color.A);
                }
            }
            if (this._viaBuffs is not null)
            {
                for (var i = 0; i < this._viaBuffs.ProxiedComponents.Count; i++)
                {
                    currentValue = combine(currentValue, this._viaBuffs.ProxiedComponents[i].Color.A);
                }
            }
            return currentValue;
        }

        /// <summary>
        /// Subscribes before recomputing, so later changes on the new source are also followed.
        /// </summary>
        private void OnViaBuffValueAdded(IPartComponentColor value)
        {
            value.ColorChanged += this.OnColorChanged;
            this.OnColorChanged(null, null);
        }

        /// <summary>
        /// Unsubscribes first, so the removed source can no longer trigger recomputation, then
        /// recomputes.
        /// </summary>
        private void OnViaBuffValueRemoved(IPartComponentColor value)
        {
            value.ColorChanged -= this.OnColorChanged;
            this.OnColorChanged(null, null);
        }
    }
}
