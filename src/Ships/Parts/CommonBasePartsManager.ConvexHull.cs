using Halfling.Geometry;

namespace Garvetix.Ships.Parts
{
	internal abstract partial class CommonBasePartsManager<TPart>
	{
		/// <summary>
		/// Whether the circle, in ship space, touches the convex hull of the parts: its center lies
		/// inside the hull, or it reaches one of the hull's edges.
		/// </summary>
		private bool LocalConvexHullIntersectsWith( Circle localCircle )
		{
			RefreshConvexHull();
			int count = _convexHull.Count;
			if( count == 0 )
				return false;

			// The hull winds the way CrossProduct counts as positive, so the center is inside when
			// it lies on that side of every edge.
			bool inside = count >= 3;
			var last = (Vector2) _convexHull[count - 1];
			for( int i = 0; i < count; i++ )
			{
				var current = (Vector2) _convexHull[i];
				if( new Segment( last, current ).DistanceTo( localCircle.Center ) <= localCircle.Radius )
					return true;
				if( !IsCCW( last, current, localCircle.Center ) )
					inside = false;
				last = current;
			}
			return inside;
		}

		/// <summary>
		/// Whether c lies on the positive side of the line from a to b, the side the hull's own
		/// turns are on (see <see cref="CrossProduct"/>).
		/// </summary>
		private static bool IsCCW( Vector2 a, Vector2 b, Vector2 c )
			=> ( b.X - a.X ) * ( c.Y - a.Y ) - ( b.Y - a.Y ) * ( c.X - a.X ) > 0;

		/// <summary>
		/// The z of the cross product of (a - o) and (b - o): positive when o, a, b turn one way,
		/// negative the other way, zero when they lie on one line.
		/// </summary>
		private static long CrossProduct( IntVector2 o, IntVector2 a, IntVector2 b )
			=> (long) ( a.X - o.X ) * ( b.Y - o.Y ) - (long) ( a.Y - o.Y ) * ( b.X - o.X );
	}
}
