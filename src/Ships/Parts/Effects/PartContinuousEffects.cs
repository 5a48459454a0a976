/*
 * Plays a continuous multimedia effect on a part while the part is operational, and ends it when
 * the part stops being operational. The rules class holds the serialized settings and creates the
 * component. When the component is added to a part, it resolves optional sibling components that
 * scale the effect's intensity and supply its color. Start and stop requests are queued as
 * non-deterministic simulation work, and the effect node field records whether an effect is
 * playing.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Graphics;
using Halfling.Geometry;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation.MediaEffects;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling;

namespace Garvetix.Ships.Parts.Effects
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ContinuousEffects")]
    [ReflectivePortableHashing(Explicit = true)]
    class PartContinuousEffectsRules :
        OperationalChainablePartComponentRules
    {
        [Serialize]
        public MultiMediaEffectRules MediaEffects;

        /// <summary>
        /// Base intensity, read through the part's buffs each time the effect asks for its
        /// intensity; it defaults to 1.
        /// </summary>
        [Serialize(Optional = true)]
        public BuffableFloat MediaEffectsIntensityFactor = 1;

        /// <summary>
        /// Optional ID of a component on the same part whose value multiplies the intensity;
        /// without it the multiplier is 1.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? FactorMediaEffectsIntensityWith;

        /// <summary>
        /// Optional ID of a component on the same part that supplies the effect color; without it
        /// the color is white.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? GetColorFrom;

        /// <summary>
        /// When true, the effect is allocated on the ship at the part's ship-local position;
        /// otherwise it is placed at the part's world position with the ship's uniform scale.
        /// </summary>
        [Serialize(Optional = true)]
        public bool ParentToShip;

        public override PartComponent CreateComponent()
        {
            return new PartContinuousEffects(this);
        }
    }

    class PartContinuousEffects :
        OperationalChainablePartComponent
    {
        MultiMediaEffectNode? _effectNode;
        IPartComponentValue? _factorIntensityWith;
        IPartComponentColor? _getColorFrom;

        public new PartContinuousEffectsRules Rules { get; }

        public PartContinuousEffects(PartContinuousEffectsRules rules) :
            base(rules)
        {
            Rules = rules;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_factorIntensityWith, "FactorMediaEffectsIntensityWith");
        }

        protected override sealed void OnAddedToPart3(Part part)
        {
            // The referenced components are looked up once here and kept until the part is
            // removed.
            if (Rules.FactorMediaEffectsIntensityWith.HasValue)
                _factorIntensityWith = part.GetComponent<IPartComponentValue>(Rules.FactorMediaEffectsIntensityWith.Value);
            if (Rules.GetColorFrom.HasValue)
                _getColorFrom = part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.Value);
        }

        protected override sealed void OnRemovedFromPart3(Part part)
        {
            _factorIntensityWith = null;
            _getColorFrom = null;
        }

        protected override sealed void OnOperational()
        {
            // State is checked when the queued action runs, so a stop that arrives before a queued
            // start has run leaves no effect playing.
            Sim.EnqueueNonDeterministic(() =>
            {
                if (IsOperational)
                    StartEffects();
            });
        }
        protected override sealed void OnNonOperational()
        {
            Sim.EnqueueNonDeterministic(() =>
            {
                if (!IsOperational)
                    StopEffects();
            });
        }

        private void StartEffects()
        {
            // Prevents allocating a second node if a start runs while one is already playing.
            if (_effectNode != null)
                return;

            _effectNode = Rules.ParentToShip ?
                MultiMediaEffectNode.Alloc(Rules.MediaEffects, Ship, ShipLocation, ShipDirection) :
                MultiMediaEffectNode.Alloc(Rules.MediaEffects, Sim, base.WorldLocation, base.WorldDirection, Ship.WorldUniformScale);
            _effectNode.SetAnchor(this, default(Vector2), default(Angle),
                (e) =>
                {
                    var self = (PartContinuousEffects)e;
                    // Intensity is the buffed factor times the referenced value; a buffed factor
                    // of 1.5 and a value of 0.4 give 0.6.
                    return self.Rules.MediaEffectsIntensityFactor.GetValue(self.Part.Buffs) * (self._factorIntensityWith?.Value ?? 1f);
                },
                (e) =>
                {
                    var self = (PartContinuousEffects)e;
                    return self._getColorFrom?.Color ?? Color.White;
                },
                !Rules.ParentToShip,
                !Rules.ParentToShip);
            _effectNode.Parameters.AddBuffs(Part.Buffs);
            _effectNode.Parameters.HitPart = Part;
            _effectNode.Parameters.HitShip = Ship;
            _effectNode.Parameters.SourceShip = Ship;
            _effectNode.PlayContinuous();
        }
        private void StopEffects()
        {
            _effectNode?.EndContinuous();
            // Clearing the field lets a later start allocate a fresh node.
            _effectNode = null;
        }
    }
}
