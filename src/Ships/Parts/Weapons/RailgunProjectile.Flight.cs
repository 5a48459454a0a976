using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Weapons;

partial class RailgunProjectile
{
	/// <summary>
	/// Starts a flight: the projectile is put at its start offset and flies to its end offset. Both
	/// offsets are taken from where the component would otherwise sit, along its own facing, and
	/// read with the part's current buffs.
	/// </summary>
	protected sealed override void OnOperational()
	{
		Vector2 origin = base.GetRulesLocation();
		Direction facing = GetRulesRotation();
		_curLoc = origin + new Vector2(this.Rules.XStartOffset.GetValue(this.Part), this.Rules.YStartOffset.GetValue(this.Part)).RotateAroundOrigin(facing);
		_destLoc = origin + new Vector2(this.Rules.XEndOffset.GetValue(this.Part), this.Rules.YEndOffset.GetValue(this.Part)).RotateAroundOrigin(facing);
		_prevLoc = _curLoc;
		_totalDist = _curLoc.DistanceTo(_destLoc);
		_cachedTime = null;
		this.Value = 0f;

		// These priorities must match the ones OnNonOperational unregisters.
		this.Ship.Parts.RegisterFixedUpdateCallback(-21, OnUpdateProjectile);
		if (this.Rules.Interpolate)
		{
			this.Ship.Parts.RegisterUpdateCallback(5, OnInterpolate);
		}

		InvalidateLocation();
	}
}
