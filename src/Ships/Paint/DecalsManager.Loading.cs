using System;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Paint
{
	internal partial class DecalsManager
	{
		/// <summary>
		/// Adds every saved decal, moved by offset. A decal whose ID the roof rules don't know is
		/// skipped.
		/// </summary>
		public void LoadSaveData(Decal[] decals, IntVector2 offset = default)
		{
			if (decals == null) throw new ArgumentNullException(nameof(decals));

			foreach (var decal in decals)
			{
				if (!Rules.RoofDecals.ContainsKey(decal.ID))
					continue;

				var moved = decal;
				moved.Location += offset;
				AddDecal(moved);
			}
		}

		/// <summary>
		/// Makes the decal's quad over the cells it covers, with its UVs turned and flipped as the
		/// decal is, in the quad manager of the atlas page that holds its image.
		/// </summary>
		private void CreatePrimitive(DecalState state)
		{
			var roofDecalInfo = Rules.RoofDecals[state.Decal.ID];
			var rect = new IntRect(state.Decal.Location, roofDecalInfo.GetSize(state.Decal.Rotation));

			var quad = new Quad((Rect)rect, roofDecalInfo.UVRect);
			state.Decal.FlipAndRotateUVs(ref quad);
			state.Primitive = _decalQuads[roofDecalInfo.SubLayerIndex].Alloc(quad);
		}
	}
}
