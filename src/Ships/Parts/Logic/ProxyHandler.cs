/*
 * Finds a component of the requested type, either on a part at a cell that the rules place
 * relative to the owning part or on the owning part itself, and reports it through connect and
 * disconnect callbacks as it appears and goes. Calls follow the part's lifecycle: OnAddedToPart
 * looks up the optional toggle, OnPartAttached records the owner and starts watching, and
 * OnPartDetaching stops watching before OnRemovedFromPart releases the toggle. While active it
 * follows parts entering and leaving the target cell and components being added to and removed
 * from the matched part. The toggle can switch all of this on and off.
 */
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Ships.Parts.Logic
{
  /// <summary>Proxies an adjacent part's components to an overlaying part, for parts like buttons that don't need to exist on their own to serve a function</summary>
  /// <typeparam name="TComponent">The type of the component being proxied</typeparam>
  internal class ProxyHandler<TComponent> where TComponent : class
  {
    private readonly Action<TComponent> _onConnected;
    private readonly Action<TComponent> _onDisconnected;
    private Part _parentPart;
    private Part _proxiedPart;
    /// <summary>
    /// Index of the ProxyableComponents entry that matched the current part, or -1 when none did;
    /// it is used to recognize a component added later.
    /// </summary>
    private int _proxyableIndex = -1;
    private IPartComponentToggle _proxyToggle;
    private TComponent p_proxiedComponent = default;

    public ProxyHandler(ProxyRules rules, Action<TComponent> onConnected = null, Action<TComponent> onDisconnected = null)
    {
      if (rules == null)
        throw new ArgumentNullException(nameof(rules));

      Rules = rules;
      _onConnected = onConnected;
      _onDisconnected = onDisconnected;
    }

    public ProxyRules Rules { get; }

    public TComponent ProxiedComponent
    {
      get => p_proxiedComponent;
      // The ComponentRemoved subscription is made and dropped on _proxiedPart, so that field has
      // to point at the right part whenever this setter runs; callers set it before assigning a
      // component and clear it only after assigning null.
      private set
      {
        if (value != p_proxiedComponent)
        {

          TComponent oldComponent = p_proxiedComponent;
          p_proxiedComponent = value;

          // Changed previous or current components
          if (oldComponent is not null)
          {
            _proxiedPart.ComponentRemoved -= OnProxiedPartComponentRemoved;
            _onDisconnected?.Invoke(oldComponent);
          }

          if (p_proxiedComponent is not null)
          {
            _proxiedPart.ComponentRemoved += OnProxiedPartComponentRemoved;
            _onConnected?.Invoke(p_proxiedComponent);
          }
        }
      }

    }

    /// <summary>
    /// Has to run before OnPartAttached, because the toggle check there reads the toggle found
    /// here.
    /// </summary>
    public void OnAddedToPart(Part part)
    {
      if (Rules.ProxyToggle.HasValue)
      {
        _proxyToggle = part.GetComponent<IPartComponentToggle>(Rules.ProxyToggle.Value);
        _proxyToggle.ToggleChanged += OnProxyToggleChanged;
      }
    }

    public void OnRemovedFromPart(Part part)
    {
      if (_proxyToggle != null)
      {
        _proxyToggle.ToggleChanged -= OnProxyToggleChanged;
        _proxyToggle = null;
      }
    }

    public void OnPartAttached(Part part)
    {
      if (part == null)
        throw new ArgumentNullException(nameof(part));

      _parentPart = part;

      if (IsProxyToggleAllowingProxy())
        ActivateProxy();
    }

    public void OnPartDetaching(Part part)
    {
      if (part == null)
        throw new ArgumentNullException(nameof(part));

      // Deactivates only when the toggle allows proxying at this moment, matching the condition
      // under which it was activated.
      if (IsProxyToggleAllowingProxy())
        DeactivateProxy();

      _parentPart = null;
    }

    private bool IsProxyToggleAllowingProxy()
    {
      if (_proxyToggle == null)
        return true;

      bool toggleIsOn = _proxyToggle.IsToggleOn;
      bool invert = Rules.InvertProxyToggle;

      // Proxying is on when the toggle state differs from the invert flag: on and not inverted, or
      // off and inverted.
      return toggleIsOn != invert;
    }

    private void OnProxyToggleChanged(object sender, EventArgs e)
    {
      // Toggle changes before attachment are ignored; OnPartAttached reads the toggle state
      // itself.
      if (_parentPart != null)
      {
        if (IsProxyToggleAllowingProxy())
          ActivateProxy();
        else
          DeactivateProxy();
      }
    }

    private void ActivateProxy()
    {
      // Converts the rules' cell from the owner's own frame into ship cells using the owner's
      // location, rotation and flip. A part already in that cell is handled first, then the
      // handlers catch later additions and removals.
      if (Rules.PartLocation != null)
      {
        IntVector2 shipLocation = _parentPart.Rules.GetShipRelativeCell(Rules.PartLocation.Value, _parentPart.Location, _parentPart.Rotation, _parentPart.FlipX);

        // Listen for any last-second additions for any missing part
        Part currentPart = _parentPart.Ship.Parts[shipLocation, PartRectType.Normal];
        if (currentPart != null)
          OnProxiedPartAdded(currentPart);

        _parentPart.Ship.Parts.RegisterCellAddHandler(shipLocation, OnProxiedPartAdded);
        _parentPart.Ship.Parts.RegisterCellRemoveHandler(shipLocation, OnProxiedPartRemoved);
      }
      else
      {
        // The parent Part is proxying its own components
        OnProxiedPartAdded(_parentPart);
      }
    }

    private void DeactivateProxy()
    {
      if (Rules.PartLocation != null)
      {
        IntVector2 shipLocation = _parentPart.Rules.GetShipRelativeCell(Rules.PartLocation.Value, _parentPart.Location, _parentPart.Rotation, _parentPart.FlipX);

        // Stops listening before releasing the current part, the reverse of the order in
        // ActivateProxy.
        _parentPart.Ship.Parts.UnregisterCellAddHandler(shipLocation, OnProxiedPartAdded);
        _parentPart.Ship.Parts.UnregisterCellRemoveHandler(shipLocation, OnProxiedPartRemoved);

        Part currentPart = _parentPart.Ship.Parts[shipLocation, PartRectType.Normal];
        if (currentPart != null)
          OnProxiedPartRemoved(currentPart);
      }
      else
      {
        OnProxiedPartRemoved(_parentPart);
      }
    }

    private void OnProxiedPartAdded(Part part)
    {
      // Takes the first entry whose criteria are absent or match the owner and this part; later
      // entries are not tried. If the component is not there yet, it waits on ComponentAdded for
      // it.
      for (int i = 0; i < Rules.ProxyableComponents.Length; i++)
      {
        ProxyRules.ProxyableComponent proxyableComponent = Rules.ProxyableComponents[i];

        if (proxyableComponent.PartCriteria == null || proxyableComponent.PartCriteria.IsMatch(_parentPart, part))
        {
          _proxiedPart = part;

          if (part.TryGetComponent(proxyableComponent.ComponentID, out TComponent component))
            ProxiedComponent = component;
          else
            part.ComponentAdded += OnProxiedPartComponentAdded;

          _proxyableIndex = i;

          break;
        }
      }
    }

    private void OnProxiedPartRemoved(Part part)
    {
      // Clears whatever part is tracked, whichever part is passed in. Setting the component to
      // null drops its removal handler and fires the disconnect callback; without a component, the
      // pending ComponentAdded wait is dropped instead.
      if (_proxiedPart != null)
      {
        if (ProxiedComponent != null)
          ProxiedComponent = null;
        else
          _proxiedPart.ComponentAdded -= OnProxiedPartComponentAdded;

        _proxiedPart = null;
        _proxyableIndex = -1;
      }
    }

    private void OnProxiedPartComponentAdded(Part part, PartComponent component)
    {
      // Accepts only a component that has the matched entry's ID and is also of the requested
      // type, then stops waiting.
      if (component.Rules.ID == Rules.ProxyableComponents[_proxyableIndex].ComponentID)
      {
        if (component is TComponent tComp)
        {
          _proxiedPart.ComponentAdded -= OnProxiedPartComponentAdded;
          ProxiedComponent = tComp;
        }
      }
    }

    private void OnProxiedPartComponentRemoved(Part part, PartComponent component)
    {
      // After the component leaves, the handler waits for a component with the same ID to be added
      // to the same part again.
      if (component == ProxiedComponent)
      {
        ProxiedComponent = null;
        _proxiedPart.ComponentAdded += OnProxiedPartComponentAdded;
      }
    }

  }
}
