/*
 * Mirrors the on/off state of a toggle component reached through a ProxyHandler and republishes it
 * through its own ToggleChanged event. The part lifecycle hooks are forwarded to the handler,
 * which is given OnConnected and OnDisconnected as callbacks; while nothing is connected, the
 * state falls back to IsOnWhenNotConnected.
 */
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ToggleProxy")]
[ReflectivePortableHashing(Explicit = true)]
class PartToggleProxyRules : PartComponentRules
{
	[Serialize(Alias = "")] public ProxyRules ProxyRules;
	[Serialize(Optional = true)] [PortableHash] public bool IsOnWhenNotConnected;

	public override PartComponent CreateComponent()
	{
		return new PartToggleProxy(this);
	}
}

class PartToggleProxy : PartComponent, IPartComponentToggle
{
	private readonly ProxyHandler<IPartComponentToggle> _proxy;

	/// <summary>
	/// Cached state; it starts false and changes only through OnConnected, OnDisconnected and
	/// OnToggleChanged.
	/// </summary>
	bool p_isToggleOn;

	public PartToggleProxyRules Rules { get; }
	
	public event EventHandler<EventArgs> ToggleChanged;
	
	public bool IsToggleOn
	{
		get { return p_isToggleOn; }
		private set
		{
			// ToggleChanged fires only on a real change, so copying an identical state on connect
			// or disconnect raises nothing.
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Unlike IsToggleOn, this reads the connected component live instead of the cached value.
	/// </summary>
	public bool IsToggleOnAnticipated => _proxy.ProxiedComponent?.IsToggleOnAnticipated ?? Rules.IsOnWhenNotConnected;

	public PartToggleProxy(PartToggleProxyRules rules)
		: base(rules)
	{
		Rules = rules;

		_proxy = new ProxyHandler<IPartComponentToggle>(rules.ProxyRules, OnConnected, OnDisconnected);
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_proxy.ProxiedComponent, "Proxy");
	}

	protected sealed override void OnAddedToPart(Part part)
	{
		_proxy.OnAddedToPart(Part);
	}

	protected sealed override void OnRemovedFromPart(Part part)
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

	void OnConnected(IPartComponentToggle component)
	{
		// The current state is copied before subscribing, so listeners see the connected
		// component's value at once.
		IsToggleOn = component.IsToggleOn;
		component.ToggleChanged += OnToggleChanged;
	}

	void OnDisconnected(IPartComponentToggle component)
	{
		// Unsubscribe first, so a late change from the old component can no longer overwrite the
		// fallback value.
		component.ToggleChanged -= OnToggleChanged;

		IsToggleOn = Rules.IsOnWhenNotConnected;
	}

	private void OnToggleChanged(object sender, EventArgs e)
	{
		IsToggleOn = _proxy.ProxiedComponent.IsToggleOn;
	}
}
