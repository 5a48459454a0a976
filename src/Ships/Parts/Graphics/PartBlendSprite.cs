/*
 * Draws one blend sprite quad for a part cell, choosing the sprite from a situation code worked
 * out from the part's surroundings and a damage stage from either part health or construction
 * progress. Adding or removing a neighbor part only queues a geometry refresh on the ship
 * renderer; that refresh recomputes the code and then updates the sprite. The quad exists only
 * while the part is operational, and its color can follow another component on the same part.
 */
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using System;

using Color = Halfling.Graphics.Color;
using Direction = Halfling.Geometry.Direction;
using Math = System.Math;
using Point = Halfling.Geometry.IntVector2;

namespace Garvetix.Ships.Parts.Graphics
{
  internal class PartBlendSprite : OperationalChainablePartComponent, IGeometryRefreshable
  {
    private ManagedShipQuad _quad;
    private byte _sitCode; // The code for the cell situation of the part, ie what configuration it is in
    /// <summary>
    /// Color source found by the rules' GetColorFrom ID; null when the rules name none.
    /// </summary>
    private IPartComponentColor _getColorFrom;

    public PartBlendSprite(PartBlendSpriteRules rules) : base(rules) => Rules = rules;

    public PartBlendSpriteRules Rules { get; }

    #region IGeometryRefreshable Implementation
    /// <summary>
    /// The sprite lookup in UpdateSprite reads _sitCode, so the code has to be recomputed before
    /// the sprite is updated.
    /// </summary>
    void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
    {
      _sitCode = Rules.CalculateSitCode(this.Part, Rules.CellOffset);
      UpdateSprite();
    }

    #endregion

    #region Gui

    public override void DoExpandedDebugGui(QuickGui gui)
    {
      base.DoExpandedDebugGui(gui);

      // Shows the code as eight binary digits, e.g. 5 prints as 00000101.
      gui.Label($"<white>Situation Code:</white> {Convert.ToString(_sitCode, 2).PadLeft(8, '0')}");
    }

    #endregion

    /// <summary>
    /// Neighbor events are subscribed for the whole time the component is on the part, not only
    /// while it is operational.
    /// </summary>
    protected sealed override void OnAddedToPart3(Part part)
    {
      part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
      part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;

      if (Rules.GetColorFrom != null)
      {
        _getColorFrom = part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.Value);
        _getColorFrom.ColorChanged += OnColorChanged;
      }
    }

    protected sealed override void OnRemovedFromPart3(Part part)
    {
      part.AdjacentPartAdded -= OnAdjacentPartAddedOrRemoved;
      part.AdjacentPartRemoved -= OnAdjacentPartAddedOrRemoved;

      if (_getColorFrom != null)
      {
        _getColorFrom.ColorChanged -= OnColorChanged;
        _getColorFrom = null;
      }
    }

    /// <summary>
    /// Listens to construction progress or to health depending on the rules, then makes the quad
    /// and queues a refresh, which sets its first sprite because the quad starts with none.
    /// </summary>
    protected override void OnOperational()
    {
      if (Rules.UseConstructionProgressAsDamage)
        PartConstructionTracker.GetConstructionTracker(this.Part).ColorChanged += OnConstructionColorChanged;
      else
        this.Part.HealthChanged += OnPartHealthChanged;

      this.CreateQuad();

      this.Ship.Renderer.RegisterGeometryRefresh(this);
    }

    protected override void OnNonOperational()
    {
      // Undoes the steps of OnOperational in reverse order: refresh registration first, then the
      // quad, then the health or construction listener.
      this.Ship.Renderer.UnregisterGeometryRefresh(this);

      ClearQuad();

      if (Rules.UseConstructionProgressAsDamage)
        PartConstructionTracker.GetConstructionTracker(this.Part).ColorChanged -= OnConstructionColorChanged;
      else
        this.Part.HealthChanged -= OnPartHealthChanged;
    }

    private void OnPartHealthChanged(Part part, int oldHealth, int newHealth) => UpdateSprite();

    private void OnConstructionColorChanged(object sender, EventArgs e) => UpdateSprite();

    protected override void OnLocationChanged()
    {
      if (_quad is not null)
        _quad.Location = this.ShipLocation;
    }

    protected override void OnRotationChanged()
    {
      if (_quad is not null)
        _quad.Rotation = (Direction)this.ShipAngle;
    }

    private void OnColorChanged(object sender, EventArgs e)
    {
      // Falls back to white when no color source is set.
      if (_quad != null)
        _quad.Color = _getColorFrom?.Color ?? Color.White;
    }

    private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart)
    {
      this.Ship.Renderer.RegisterGeometryRefresh(this);
    }

    #region Graphics

    private void CreateQuad()
    {
      // The sprite starts null and is filled in by the refresh that OnOperational queues right
      // after this call.
      _quad = new ManagedShipQuad(this.Ship.Renderer.GetLayerQuads(Rules.Layer), sprite: null, uvRotation: 0, flipX: false, this.ShipLocation, Vector2.Zero, (Direction)this.ShipAngle, this.Ship.WorldUniformScale, _getColorFrom?.Color ?? Color.White, this.Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1, this.Part.Sim?.Clock);
    }

    private void ClearQuad()
    {
      if (_quad is not null)
      {
        _quad.Sprite = null;
        _quad = null;
      }
    }

    /// <summary>
    /// The cell hash modulo the number of random damage variants picks a variant that stays the
    /// same for this cell, and Abs keeps a negative hash in range, e.g. -7 % 3 is -1, giving 1.
    /// With no variant array the modulus is 1, so the index is 0. In construction mode the red
    /// channel of the tracker's color stands in for the damage value.
    /// </summary>
    private void UpdateSprite()
    {
      // The situation code for this cell of the part; ie the configuration of blend sprite it has
      UnambiguousBlendSprite sprite = Rules.GetUnambiguousSprite(_sitCode);

      // The hash of the cell location (which doesn't change); use this to decide the damage level sprite
      int hashCode = Mathx.Abs(GetShipCellHash(this.Part.Location) % (sprite.RandomDamageLevelSprites?.Length ?? 1));

      // The construction progress (if Rules.UseConstructionProgressAsDamage is set) or the damage fraction (if not)
      float healthF = Rules.UseConstructionProgressAsDamage ? PartConstructionTracker.GetConstructionTracker(this.Part).Color.R : this.Part.DamageFraction;
      // Does nothing while no quad exists, such as before the part becomes operational.
      _quad?.SetSprite(sprite.GetAtlasSpriteForDamage(hashCode, healthF), this.Part.Sim?.Clock);
    }

    #endregion
  }
}
