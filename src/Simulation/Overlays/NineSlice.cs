/*
 * Draws a nine-slice frame, either from a rectangle and a rotation or from a RotRect. The bleed
 * widens the rectangle outward, and the borders shrink it back inward to form the centre. Each
 * piece that has a sprite is drawn in its cell, and all pieces are rotated around the rectangle's
 * centre.
 */
using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Serialization;

namespace Garvetix.Simulation.Overlays
{
	[ReflectiveSerialization( Explicit = true )]
	class NineSlice
	{
		[Serialize( Optional = true )] public ISprite TopLeftSprite;
		[Serialize( Optional = true )] public ISprite TopSprite;
		[Serialize( Optional = true )] public ISprite TopRightSprite;
		[Serialize( Optional = true )] public ISprite LeftSprite;
		[Serialize( Optional = true )] public ISprite CenterSprite;
		[Serialize( Optional = true )] public ISprite RightSprite;
		[Serialize( Optional = true )] public ISprite BottomLeftSprite;
		[Serialize( Optional = true )] public ISprite BottomSprite;
		[Serialize( Optional = true )] public ISprite BottomRightSprite;
		[Serialize( Optional = true )] public Borders Borders;
		[Serialize( Optional = true )] public Borders Bleed;
		[Serialize( Optional = true )] public float EdgeCenterUPerWidth;
		[Serialize( Optional = true )] public float EdgeCenterVPerHeight;

		public void Draw( Rect rect, Direction rot, Color colorFactor, float zDepth = 0.0f, float borderScale = 1.0f ) {
			// Bleed and borders are both scaled by borderScale. Corners lie between the bleed edge
			// and the border edge.
			Rect bleedRect = ( Bleed * borderScale ).ExtendRect( rect );
			Rect bordersRect = ( Borders * borderScale ).ShrinkRect( bleedRect );
			Vector2 center = rect.Center;
			if( TopLeftSprite is not null ) {
				var tlRect = Rect.FromEdges( bleedRect.Left, bleedRect.Top, bordersRect.Left, bordersRect.Top );
				DrawOne( TopLeftSprite, tlRect, false, false );
			}
			if( TopSprite is not null ) {
				var tRect = Rect.FromEdges( bordersRect.Left, bleedRect.Top, bordersRect.Right, bordersRect.Top );
				DrawOne( TopSprite, tRect, true, false );
			}
			if( TopRightSprite is not null ) {
				var trRect = Rect.FromEdges( bordersRect.Right, bleedRect.Top, bleedRect.Right, bordersRect.Top );
				DrawOne( TopRightSprite, trRect, false, false );
			}
			if( LeftSprite is not null ) {
				var lRect = Rect.FromEdges( bleedRect.Left, bordersRect.Top, bordersRect.Left, bordersRect.Bottom );
				DrawOne( LeftSprite, lRect, false, true );
			}
			if( CenterSprite is not null )
				DrawOne( CenterSprite, bordersRect, true, true );
			if( RightSprite is not null ) {
				var rRect = Rect.FromEdges( bordersRect.Right, bordersRect.Top, bleedRect.Right, bordersRect.Bottom );
				DrawOne( RightSprite, rRect, false, true );
			}
			if( BottomLeftSprite is not null ) {
				var blRect = Rect.FromEdges( bleedRect.Left, bordersRect.Bottom, bordersRect.Left, bleedRect.Bottom );
				DrawOne( BottomLeftSprite, blRect, false, false );
			}
			if( BottomSprite is not null ) {
				var bRect = Rect.FromEdges( bordersRect.Left, bordersRect.Bottom, bordersRect.Right, bleedRect.Bottom );
				DrawOne( BottomSprite, bRect, true, false );
			}
			if( BottomRightSprite is not null ) {
				var brRect = Rect.FromEdges( bordersRect.Right, bordersRect.Bottom, bleedRect.Right, bleedRect.Bottom );
				DrawOne( BottomRightSprite, brRect, false, false );
			}

			// On a trimmed axis, a piece grows past its cell by (1 − factor) / 2 of its size on
			// each side. The growth is clamped to the rectangle plus the unscaled Bleed. With
			// width 100 and EdgeCenterUPerWidth 0.5, each side grows by 25.
			void DrawOne( ISprite sprite, Rect r, bool trimX, bool trimY ) {
				if( trimX ) {
					float overflow = r.Width * ( 1.0f - EdgeCenterUPerWidth ) / 2.0f;
					r.Left = Mathx.Max( r.Left - overflow, rect.Left - Bleed.Left );
					r.Right = Mathx.Min( r.Right + overflow, rect.Right + Bleed.Right );
				}
				if( trimY ) {
					float overflow = r.Height * ( 1.0f - EdgeCenterVPerHeight ) / 2.0f;
					r.Top = Mathx.Max( r.Top - overflow, rect.Top - Bleed.Top );
					r.Bottom = Mathx.Min( r.Bottom + overflow, rect.Bottom + Bleed.Bottom );
				}
				var vert = new Vector2P2C4( ( Vector2 ) r.BottomLeft, ( Vector2 ) r.TopRight, colorFactor );
				// Rotating around the rectangle centre keeps the pieces together as one frame.
				vert.Rotate( rot, center );
				sprite.Draw( App.Graphics, ( LayeredDepth ) zDepth, vert, noBlend: true );
			}
		}

		public void Draw( RotRect rr, Color colorFactor, float zDepth = 0.0f, float borderScale = 1.0f ) {
			// The RotRect becomes an axis-aligned rectangle, and its rotation is applied
			// separately.
			Rect rect = Rect.CenteredOn( rr.Center, rr.Size );
			Draw( rect, rr.Rotation, colorFactor, zDepth, borderScale );
		}
	}
}
