using System;

namespace Garvetix.Ships.Parts
{
	internal abstract partial class ChainablePartComponent
	{
		/// <summary>
		/// Unchained, Rules.Location is an offset from the part's center. Chained, it is an offset
		/// from the parent's location, turned with the parent, so a child rides along as its parent
		/// turns.
		/// </summary>
		protected virtual Halfling.Geometry.Vector2 GetRulesLocation()
		{
			if (ChainedComponent != null)
			{
				return ChainedComponent.GetParentRulesLocationForChild(this)
					+ Rules.Location.RotateAroundOrigin(ChainedComponent.GetParentRulesRotationForChild(this));
			}
			return base.RulesLocation + Rules.Location;
		}

		/// <summary>
		/// A turn of the parent turns this component and, since its offset turns with the parent,
		/// moves it too.
		/// </summary>
		protected virtual void OnAttachedRotationChanged(object sender, EventArgs e)
		{
			InvalidateRotation();
			InvalidateLocation();
		}
	}
}
