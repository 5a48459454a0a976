/*
 * Fires a trigger when a single health change of the part falls within a buffable damage range,
 * while the component is operational. The health listener stays attached for the whole time the
 * component is on a part, and it checks operational state on each event.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "DamageTrigger")]
    class PartDamageTriggerRules : OperationalPartComponentRules
    {
        [Serialize(Optional = true), PortableHash]
        public BuffableInt MinDamage = int.MinValue;
        [Serialize(Optional = true), PortableHash]
        public BuffableInt MaxDamage = int.MaxValue;
        public override PartComponent CreateComponent()
        {
            return new PartDamageTrigger(this);
        }
    }
    class PartDamageTrigger : OperationalPartComponent, IPartComponentTrigger
    {
        public event EventHandler<EventArgs> Triggered;

        public PartDamageTriggerRules Rules { get; }

        public PartDamageTrigger(PartDamageTriggerRules rules)
            : base(rules)
        {
            Rules = rules;
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            part.HealthChanged += OnPartHealthChanged;
        }

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            part.HealthChanged -= OnPartHealthChanged;
        }

        private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
        {
            // Damage is old health minus new health: 100 to 70 gives 30. Healing gives a negative
            // delta, which the default minimum of int.MinValue still accepts.
            int delta = oldHealth - newHealth;
            if(IsOperational)
            {
                if(delta >= Rules.MinDamage.GetValue(Part) && delta <= Rules.MaxDamage.GetValue(Part))
                {
                    Triggered?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
