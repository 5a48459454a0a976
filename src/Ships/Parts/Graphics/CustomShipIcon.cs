/*
 * Keeps one shared manager per ship that totals the weights of every operational custom icon part
 * on it and shows the heaviest icon as the ship's special indicator. Each component adds its
 * rules' weight to its ship's manager when it becomes operational and takes that weight off when
 * it stops. The manager takes the ship's indicator slot only if the slot is empty, and gives it
 * back when its weight table runs empty. The chosen icon is recomputed lazily, when indicator
 * properties are read after a weight change.
 */
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Graphics;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;

using Color = Halfling.Graphics.Color;
using Point = Halfling.Geometry.IntVector2;

namespace Garvetix.Ships.Parts.Graphics
{
  internal class CustomShipIcon : OperationalPartComponent
  {
    /// <summary>
    /// ConditionalWeakTable holds one manager per ship without keeping the ship alive, so all icon
    /// components on one ship share a single weight table.
    /// </summary>
    private static readonly ConditionalWeakTable<Ship, CustomShipIconManager> s_managers = new ConditionalWeakTable<Ship, CustomShipIconManager>();

    public CustomShipIcon(CustomShipIconRules rules) : base(rules) => Rules = rules;

    public CustomShipIconRules Rules { get; }

    #region Implementation

    protected sealed override void OnOperational()
    {
      this.GetManager().IncreaseIconWeight(Rules, Rules.Weight);
    }

    protected sealed override void OnNonOperational()
    {
      this.GetManager().DecreaseIconWeight(Rules, Rules.Weight);
    }

    /// <summary>
    /// Creates the ship's manager on first use, so the first component on a ship to become
    /// operational makes it.
    /// </summary>
    private CustomShipIconManager GetManager()
    {
      if (!s_managers.TryGetValue(this.Ship, out CustomShipIconManager manager))
      {
        manager = new CustomShipIconManager(this.Ship);
        s_managers.Add(this.Ship, manager);
      }

      return manager;
    }

    private class CustomShipIconManager : ISpecialShipIndicator
    {
      private readonly Ship _ship;
      private readonly Dictionary<CustomShipIconRules, int> _iconWeights = new Dictionary<CustomShipIconRules, int>();
      private CustomShipIconRules _icon;
      private bool _needsRefresh = true;

      public CustomShipIconManager(Ship ship) => _ship = ship;

      public void IncreaseIconWeight(CustomShipIconRules icon, int weight)
      {
        // The first weight on an empty table takes the indicator slot, but ??= leaves in place an
        // indicator already set by something else.
        if (_iconWeights.Count == 0)
        {
          _ship.SpecialShipIndicator ??= this;
        }

        _iconWeights.AddCount(icon, weight);
        _needsRefresh = true;
      }

      public void DecreaseIconWeight(CustomShipIconRules icon, int weight)
      {
        int count = _iconWeights.AddCount(icon, -weight);
        _needsRefresh = true;

        // Releases the slot only when this manager holds it, so an indicator set by another source
        // is left alone.
        if (_iconWeights.Count == 0 && _ship.SpecialShipIndicator == this)
        {
          _ship.SpecialShipIndicator = null;
        }
      }

      [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_icon))]
      private void RefreshIcon()
      {
        // Reuses the cached icon until a weight changes; a null icon forces a pass even without a
        // change.
        if (!_needsRefresh && _icon is not null)
          return;

        // Start out with the current one as the best; we'll keep the previous icon if it has not gotten worse
        CustomShipIconRules maxWeightIcon = _icon;
        // Seeding with the current icon's weight and comparing with a strict greater-than means a
        // tie keeps the icon already shown, e.g. with weights A=2 (current) and B=2 the icon stays
        // A.
        int maxWeight = _icon is not null ? _iconWeights.GetCount(_icon) : int.MinValue;

        foreach ((var icon, int weight) in _iconWeights)
        {
          if (weight > maxWeight)
          {
            maxWeightIcon = icon;
            maxWeight = weight;
          }
        }

        _icon = maxWeightIcon;
        _needsRefresh = false;
      }

      #region ISpecialShipIndicator Implementation

      bool? ISpecialShipIndicator.IsVisible => _ship.IsWithinSightOfLocalPlayer ? true : null;

      bool? ISpecialShipIndicator.AllowOffScreen => _ship.IsSignificant ? null : false;

      bool? ISpecialShipIndicator.ShowDefaultIcon => false;

      bool? ISpecialShipIndicator.ShowGhost => false;

      bool ISpecialShipIndicator.HasSpecialIndicator => true;

      float? ISpecialShipIndicator.ShipRadius
      {
        get
        {
          this.RefreshIcon();

          // While the ship is not selected and the icon sets ShowAtZoom, the radius scales the
          // upper ship size threshold, e.g. ShowAtZoom 0.5 and a maximum of 40 give 20.
          if (!_ship.IsSelected && _icon.ShowAtZoom is float zoom)
            return zoom * GameApp.Rules.Game.GameGui.ObjectIndicators.ShipSizeThresholdRange.Max;

          return null;
        }
      }

      #endregion
    }

    #endregion
  }
}
