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

		/// <summary>
		/// Draws the line from begin to end, with a cap at each end whose sprite is set. Sizes,
		/// thickness, overhangs and overlaps are multiplied by thicknessCapScale. The line's
		/// texture repeats LineUPerLength times per unit of (scaled) length, shifted by uOffset,
		/// so a changing offset makes it scroll. With endFade above zero, the line fades out over
		/// that length before its end.
		/// </summary>
		public void Draw( Vector2 begin, Vector2 end, Color colorFactor, float zDepth = 0.0f, float thicknessCapScale = 1.0f, float uOffset = 0.0f,
			bool drawLine = true, bool drawBeginCap = true, bool drawEndCap = true, float endFade = 0.0f ) {
			float length = begin.DistanceTo( end );
			if( length <= 0.0f )
				return;
			Vector2 dir = ( end - begin ) / length;
			Direction rot = dir.Direction;
			float scale = thicknessCapScale;

			// The line stops inside each drawn cap by the cap's overlap, and runs past each end
			// by its overhang.
			Vector2 lineBegin = begin - dir * ( LineBeginOverhang * scale );
			Vector2 lineEnd = end + dir * ( LineEndOverhang * scale );
			if( drawBeginCap && BeginCapSprite is not null ) {
				lineBegin += dir * ( ( BeginCapSize.X - BeginCapOverlap ) * scale );
				DrawCap( BeginCapSprite, begin, begin + dir * ( BeginCapSize.X * scale ), BeginCapSize.Y * scale );
			}
			if( drawEndCap && EndCapSprite is not null ) {
				lineEnd -= dir * ( ( EndCapSize.X - EndCapOverlap ) * scale );
				DrawCap( EndCapSprite, end - dir * ( EndCapSize.X * scale ), end, EndCapSize.Y * scale );
			}

			if( drawLine && LineSprite is not null ) {
				float lineLength = Vector2.Dot( lineEnd - lineBegin, dir );
				if( lineLength <= 0.0f )
					return;
				App.Graphics.SetToMaterial( LineSprite );
				float fadeLength = Mathx.Min( endFade, lineLength );
				Vector2 fadeBegin = lineEnd - dir * fadeLength;
				if( fadeLength < lineLength )
					DrawLinePiece( lineBegin, fadeBegin, colorFactor, colorFactor );
				if( fadeLength > 0.0f ) {
					Color clear = colorFactor;
					clear.A = 0.0f;
					DrawLinePiece( fadeBegin, lineEnd, colorFactor, clear );
				}

				void DrawLinePiece( Vector2 from, Vector2 to, Color fromColor, Color toColor ) {
					Vector2 side = dir.Rotate90() * ( LineThickness * scale / 2.0f );
					float u1 = uOffset + Vector2.Dot( from - lineBegin, dir ) / scale * LineUPerLength;
					float u2 = uOffset + Vector2.Dot( to - lineBegin, dir ) / scale * LineUPerLength;
					var quad = new Quad( from - side, to - side, from + side, to + side, fromColor );
					quad.V2.Color = toColor;
					quad.V4.Color = toColor;
					quad.V1.TextureUV = new Vector2( u1, 0.0f );
					quad.V2.TextureUV = new Vector2( u2, 0.0f );
					quad.V3.TextureUV = new Vector2( u1, 1.0f );
					quad.V4.TextureUV = new Vector2( u2, 1.0f );
					App.Graphics.Draw( quad );
				}
			}

			// A cap's sprite lies along the line: its width runs from one point to the other and
			// its height across the line.
			void DrawCap( ISprite sprite, Vector2 from, Vector2 to, float height ) {
				Vector2 center = ( from + to ) / 2.0f;
				Vector2 halfSize = new Vector2( from.DistanceTo( to ), height ) / 2.0f;
				var vert = new Vector2P2C4( center - halfSize, center + halfSize, colorFactor );
				vert.Rotate( rot, center );
				sprite.Draw( App.Graphics, ( LayeredDepth ) zDepth, vert );
			}
		}
	}
}
