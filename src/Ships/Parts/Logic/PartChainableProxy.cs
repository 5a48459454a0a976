/*
 * Makes a chainable component take its location and rotation from another part component reached
 * through a proxy handler. Matching location and matching rotation can each be switched on or off
 * by rules. Lifecycle calls are forwarded to the handler, which reports connection and
 * disconnection. On connect, the proxy subscribes to the change events of a chainable target and
 * invalidates its own transform. On disconnect, it unsubscribes and invalidates again.
 */
using Garvetix.Data;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "ChainableProxy")]
    class PartChainableProxyRules : ChainablePartComponentRules
    {
        [Serialize(Alias = "")] 
        public ProxyRules ProxyRules = null;
        [Serialize(Optional = true), PortableHash]
        public bool MatchLocation = true;
        [Serialize(Optional = true), PortableHash]
        public bool MatchRotation = true;
        public override PartComponent CreateComponent()
        {
            return new PartChainableProxy(this);
        }
    }
    class PartChainableProxy : ChainablePartComponent
    {
        public PartChainableProxyRules Rules { get; }

        private readonly ProxyHandler<PartComponent> _proxy;

        public PartChainableProxy(PartChainableProxyRules rules)
            : base(rules)
        {
            Rules = rules;
            // The handler calls OnConnected and OnDisconnected, which keep the event subscriptions
            // paired with the connection.
            _proxy = new ProxyHandler<PartComponent>(rules.ProxyRules, OnConnected, OnDisconnected);
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            PartDebugger.DoExpandableComponentGui(gui, _proxy.ProxiedComponent, "Proxy");
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            _proxy.OnAddedToPart(Part);
        }

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            _proxy.OnRemovedFromPart(Part);
        }

        protected sealed override void OnPartAttached()
        {
            _proxy.OnPartAttached(Part);
        }

        protected sealed override void OnPartDetaching()
        {
            _proxy.OnPartDetaching(Part);
        }

        private void OnConnected(PartComponent component)
        {
            if(Rules.MatchLocation)
            {
                if(component is ChainablePartComponent chainableComponent)
                {
                    // A target that is not chainable raises no change events, so its position is
                    // picked up only when the connection invalidates it.
                    chainableComponent.LocationChanged += OnProxiedLocationChanged;
                }
                InvalidateLocation();
            }
            if(Rules.MatchRotation)
            {
                if(component is ChainablePartComponent chainableComponent)
                {
                    chainableComponent.RotationChanged += OnProxiedRotationChanged;
                }
                InvalidateRotation();
            }
        }

        private void OnDisconnected(PartComponent component)
        {
            if (Rules.MatchLocation)
            {
                if (component is ChainablePartComponent chainableComponent)
                {
                    chainableComponent.LocationChanged -= OnProxiedLocationChanged;
                }
                // Invalidating here makes the transform be read again under the new connection
                // state.
                InvalidateLocation();
            }
            if (Rules.MatchRotation)
            {
                if(component is ChainablePartComponent chainableComponent)
                {
                    chainableComponent.RotationChanged -= OnProxiedRotationChanged;
                }
                InvalidateRotation();
            }
        }

        private void OnProxiedLocationChanged(object sender, EventArgs e)
        {
            InvalidateLocation();
        }

        private void OnProxiedRotationChanged(object sender, EventArgs e)
        {
            InvalidateRotation();
        }

        protected override Vector2 GetRulesLocation()
        {
            // The pattern match also covers having no proxied component. The proxied component's
            // ship location is converted into this part's rules frame.
            if(Rules.MatchLocation && _proxy.ProxiedComponent is PartComponent proxiedComponent)
            {
                return Part.TransformPointToRules(proxiedComponent.ShipLocation);
            }
            else
            {
                return base.GetRulesLocation();
            }
        }

        protected override Direction GetRulesRotation()
        {
            // Works like the location getter: the proxied ship direction becomes a rules-frame
            // direction. The base rotation is used when matching is off or nothing is connected.
            if(Rules.MatchRotation && _proxy.ProxiedComponent is PartComponent proxiedComponent)
            {
                return Part.TransformDirectionToRules(proxiedComponent.ShipDirection);
            }
            else
            {
                return base.GetRulesRotation();
            }
        }
    }
}
