using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts
{
	internal abstract partial class CommonBasePartsManager<TPart>
	{
		/// <summary>
		/// Each part that covers any cell of the rect, once, in the order its first cell is met
		/// (row by row).
		/// </summary>
		public IEnumerable<TPart> GetIntersectingFor( IntRect rect, PartRectType rectToCheck = PartRectType.Normal )
		{
			using var seen = TempHashSet<TPart>.Alloc();
			for( int y = rect.Top; y < rect.Bottom; y++ )
			{
				for( int x = rect.Left; x < rect.Right; x++ )
				{
					var part = this[x, y, rectToCheck];
					if( part != null && seen.Add( part ) )
						yield return part;
				}
			}
		}
	}
}
