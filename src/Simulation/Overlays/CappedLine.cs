using System.Runtime.InteropServices;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Simulation.Overlays
{
	[ReflectiveSerialization( Explicit = true )]
	class CappedLine
	{
		[Serialize( Optional = true )] public ISprite LineSprite;
		[Serialize( Optional = true )] public float LineThickness;
		[Serialize( Optional = true )] public float LineBeginOverhang;
		[Serialize( Optional = true )] public float LineEndOverhang;
		[Serialize( Optional = true )] public float LineUPerLength;

		[Serialize( Optional = true )] public ISprite BeginCapSprite;
		[Serialize( Optional = true )] public Vector2 BeginCapSize;
		[Serialize( Optional = true )] public float BeginCapOverlap;

		[Serialize( Optional = true )] public ISprite EndCapSprite;
		[Serialize( Optional = true )] public Vector2 EndCapSize;
		[Serialize( Optional = true )] public float EndCapOverlap;

		/// <summary>
		/// Bounds are the box around both endpoints, inflated by half the widest of the line
		/// thickness and either cap's larger side, times the scale. For example, thickness 4 with
		/// an 8x6 cap and scale 1 inflates by 4.
		/// </summary>
		public Rect GetRenderBounds( Vector2 begin, Vector2 end, float thicknessCapScale = 1.0f ) {
			float half = LineThickness;
			half = Mathx.Max( half, Mathx.Max( BeginCapSize.X, BeginCapSize.Y ) );
			half = Mathx.Max( half, Mathx.Max( EndCapSize.X, EndCapSize.Y ) );
			half *= thicknessCapScale / 2.0f;
			return Rect.BoundPoints( ref begin, ref end ).Inflate( half );
		}
	}
}
