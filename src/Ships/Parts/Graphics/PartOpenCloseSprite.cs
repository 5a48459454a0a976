/*
 * Draws one quad that shows an open animation while the part is operational and a closed animation
 * otherwise, with the sprite picked by the part's damage fraction. On each operational switch it
 * swaps the sprite and moves AnimationStartTime so the new animation resumes at the point matching
 * the old one's progress, so an interrupted close turns into a partly finished open. It listens to
 * HealthChanged only when some damage array has more than one sprite. Every handler except
 * OnPartDetaching ignores calls while no quad exists.
 */
namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Ships.Rendering;
    using Halfling;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using Halfling.Gui.Quick;
    using Halfling.Timing;

    class PartOpenCloseSprite : OperationalChainablePartComponent
    {
        private ManagedShipQuad? _quad;

        public PartOpenCloseSprite(PartOpenCloseSpriteRules rules) : base(rules)
        {
            Rules = rules;
        }

        public new PartOpenCloseSpriteRules Rules { get; }

        protected override void OnPartAttached()
        {
            this._quad = new ManagedShipQuad(this.Ship.Renderer.GetLayerQuads(this.Rules.Layer),
                this.IsOperational ?
                this.Rules.GetOpenAtlasSpriteForDamage(this.Part.DamageFraction) :
                this.Rules.GetClosedAtlasSpriteForDamage(this.Part.DamageFraction),
                0, this.Part.FlipX, this.ShipLocation, Vector2.Zero, this.ShipAngle,
                this.Ship.WorldUniformScale, Color.White, this.Ship.Rules.RenderLayers[this.Rules.Layer].Inflate,
                1.0f, this.Ship.Root?.Clock);
            // With one sprite per state, damage cannot change the sprite, so no subscription is
            // needed. OnPartDetaching must test the same condition so that it unsubscribes exactly
            // when this subscribed.
            if (this.Rules.OpenDamageLevelSprites.Length > 1 || this.Rules.ClosedDamageLevelSprites.Length > 1)
            {
                this.Part.HealthChanged += this.OnHealthChanged;
            }
        }

        protected override void OnPartDetaching()
        {
            if (this.Rules.OpenDamageLevelSprites.Length > 1 || this.Rules.ClosedDamageLevelSprites.Length > 1)
            {
                this.Part.HealthChanged -= this.OnHealthChanged;
            }
            this._quad.Sprite = null;
            this._quad = null;
        }

        protected override void OnOperational()
        {
            if (_quad == null)
            {
                return;
            }
            var partFraction = this.Part.DamageFraction;
            var spriteOpen = this.Rules.GetOpenAtlasSpriteForDamage(partFraction);
            var spriteClose = this.Rules.GetClosedAtlasSpriteForDamage(partFraction);
            _quad.Sprite = spriteOpen;
            Time now = this.Ship.Sim.Clock.Time;
            // Example: the close lasts 1 and started at 10, and now is 10.25, so fractionBack is
            // 0.25. With an open lasting 2, the new start is 10.25 − 0.75×2 = 8.75, putting the
            // open 75% done, the mirror of 25% closed.
            var fractionBack = Mathx.InverseLerp(this._quad.AnimationStartTime, this._quad.AnimationStartTime + spriteClose.AnimationDuration, now);
            _quad.AnimationStartTime = now - (1f - fractionBack) * spriteOpen.AnimationDuration;
        }

        protected override void OnNonOperational()
        {
            if (_quad == null)
            {
                return;
            }
            var partFraction = this.Part.DamageFraction;
            var spriteOpen = this.Rules.GetOpenAtlasSpriteForDamage(partFraction);
            var spriteClose = this.Rules.GetClosedAtlasSpriteForDamage(partFraction);
            _quad.Sprite = spriteClose;
            var now = this.Ship.Sim.Clock.Time;
            // Mirror of OnOperational with the open and closed sprites swapped.
            var fractionBack = Mathx.InverseLerp(this._quad.AnimationStartTime, this._quad.AnimationStartTime + spriteOpen.AnimationDuration, now);
            _quad.AnimationStartTime = now - (1f - fractionBack) * spriteClose.AnimationDuration;
        }

        /// <summary>
        /// Replaces the sprite for the new damage level but keeps AnimationStartTime, so the
        /// animation continues where it is.
        /// </summary>
        private void OnHealthChanged(Part arg1, int arg2, int arg3)
        {
            if (_quad == null)
            {
                return;
            }
            if(IsOperational)
            {
                _quad.Sprite = this.Rules.GetOpenAtlasSpriteForDamage(this.Part.DamageFraction);
            }
            else
            {
                _quad.Sprite = this.Rules.GetClosedAtlasSpriteForDamage(this.Part.DamageFraction);
            }
        }

        protected override void OnLocationChanged()
        {
            if (_quad == null)
            {
                return;
            }
            this._quad.Location = this.ShipLocation;
        }

        protected override void OnRotationChanged()
        {
            if (_quad == null)
            {
                return;
            }
            this._quad.Rotation = this.ShipAngle;
        }
    }
}
