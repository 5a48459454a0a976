/*
 * Spreads a set of chained child components across an arc of angles. The arc is sized to cover the
 * targeted ship as seen from this component or, when there is no target, set to a configured
 * default. On joining a part, the controller resolves the weapon that supplies the target and the
 * child components, giving each child a zero offset. While operational, a fixed update recomputes
 * the arc and, only when its size changes, rewrites the per-child offsets and invalidates
 * rotation. Children read their rotation through GetParentRulesRotationForChild, which adds their
 * offset to this component's own rotation.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "FanArcController")]
    class FanArcControllerRules : OperationalChainablePartComponentRules
    {
        [Serialize, PortableHash]
        public ID<PartComponentRules> GetTargetFrom = default;
        [Serialize(Optional = true), PortableHash]
        public BuffableAngle MinArc = Angle.Zero;
        [Serialize(Optional = true), PortableHash]
        public BuffableAngle MaxArc = Angle.ThreeSixty;
        /// <summary>
        /// Arc used when the weapon has no ship target. Unlike the targeted arc, it is not scaled
        /// by ArcSizeFactor or clamped to MinArc and MaxArc.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffableAngle DefaultArc = Angle.Zero;
        [Serialize(Optional = true), PortableHash]
        public float ArcSizeFactor = 1f;
        [Serialize, PortableHash]
        public ID<PartComponentRules>[] FanComponents = null;
        public override PartComponent CreateComponent()
        {
            return new FanArcController(this);
        }
    }
    class FanArcController : OperationalChainablePartComponent
    {
        public FanArcControllerRules Rules { get; }

        private Weapon _targetFrom = null;
        private readonly Dictionary<ChainablePartComponent, Angle> _rotOffsets = new Dictionary<ChainablePartComponent, Angle>();
        private ChainablePartComponent[] _fanComponents = null;
        /// <summary>
        /// Last arc applied. Starting at zero matches the zero offsets set on joining, so a first
        /// arc of zero needs no invalidation.
        /// </summary>
        private Angle _prevArc = Angle.Zero;

        public FanArcController(FanArcControllerRules rules)
            : base(rules)
        {
            Rules = rules;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            if (_fanComponents is object)
            {
                for (int i = 0; i < _fanComponents.Length; i++)
                {
                    PartDebugger.DoExpandableComponentGui(gui, _fanComponents[i], $"#{i}");
                }
            }
        }

        protected sealed override void OnAddedToPart3(Part part)
        {
            _targetFrom = part.GetComponent<Weapon>(Rules.GetTargetFrom);

            _fanComponents = new ChainablePartComponent[Rules.FanComponents.Length];
            for (int i = 0; i < _fanComponents.Length; i++)
            {
                ChainablePartComponent fanComponent = part.GetComponent<ChainablePartComponent>(Rules.FanComponents[i]);
                _fanComponents[i] = fanComponent;
                // Dictionary.Add throws if two IDs resolve to the same component, so each fan
                // component must be listed once.
                _rotOffsets.Add(fanComponent, Angle.Zero);
            }
        }

        protected sealed override void OnRemovedFromPart3(Part part)
        {
            _targetFrom = null;
            _fanComponents = null;
            _rotOffsets.Clear();
            // Resetting the cached arc makes the next part recompute offsets instead of skipping
            // an unchanged size.
            _prevArc = Angle.Zero;
        }

        protected sealed override void OnOperational()
        {
            Ship.Parts.RegisterFixedUpdateCallback(16, OnUpdateFan);
            OnUpdateFan(null, null);
        }

        protected sealed override void OnNonOperational()
        {
            Ship.Parts.UnregisterFixedUpdateCallback(16, OnUpdateFan);
        }

        private void OnUpdateFan(Halfling.Timing.FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
        {
            Ship targetShip = _targetFrom.GetShipTarget(false, false);
            if(targetShip is object)
            {
                Arc? tangent = targetShip.Parts.GetDetWorldConvexHullTangents(DetWorldLocation, 0f);
                // Without hull tangents the full circle is used. Example: a 40 degree width with
                // ArcSizeFactor 1.5 becomes 60, which is then clamped to the buffed MinArc and
                // MaxArc.
                Angle arcSize = tangent.HasValue ? tangent.GetValueOrDefault().Width : Angle.ThreeSixty;
                arcSize = (Angle)Mathx.Clamp((float)arcSize * Rules.ArcSizeFactor, (float)Rules.MinArc.GetValue(Part), (float)Rules.MaxArc.GetValue(Part));
                if (arcSize != _prevArc)
                {
                    // Example: three children and a 60 degree arc give a start of -30 and a step
                    // of 30, so the offsets are -30, 0 and 30. A single child stays at 0, since
                    // its step would divide by zero.
                    Angle startArc = _fanComponents.Length > 1 ? (Angle)(-(float)arcSize / 2f) : Angle.Zero;
                    Angle delta = _fanComponents.Length > 1 ? (Angle)((float)arcSize / (_fanComponents.Length - 1)) : Angle.Zero;
                    for (int i = 0; i < _fanComponents.Length; i++)
                    {
                        _rotOffsets[_fanComponents[i]] = (Angle)((float)startArc + i * (float)delta);
                    }
                    _prevArc = arcSize;
                    InvalidateRotation();
                }
            }
            else
            {
                Angle arcSize = Rules.DefaultArc.GetValue(Part);
                if(arcSize != _prevArc)
                {
                    Angle startArc = _fanComponents.Length > 1 ? (Angle)(-(float)arcSize / 2f) : Angle.Zero;
                    Angle delta = _fanComponents.Length > 1 ? (Angle)((float)arcSize / (_fanComponents.Length - 1)) : Angle.Zero;
                    for (int i = 0; i < _fanComponents.Length; i++)
                    {
                        _rotOffsets[_fanComponents[i]] = (Angle)((float)startArc + i * (float)delta);
                    }
                    _prevArc = arcSize;
                    InvalidateRotation();
                }
            }
        }

        protected override Direction GetParentRulesRotationForChild(ChainablePartComponent child)
        {
            // Only children listed in FanComponents have an offset; any other chained child
            // throws.
            if(_rotOffsets.TryGetValue(child, out Angle offset))
            {
                return RulesRotation + (float)offset;
            }
            else
            {
                throw new System.InvalidOperationException("Fan component must be chained to the FanArcController.");
            }
        }
    }
}
