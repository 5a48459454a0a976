/*
 * Draws circle renderers at a chosen radius and thickness scale. Dashed renderers are copied and
 * cached per renderer, radius and scale, while plain renderers are changed just for the draw and
 * then restored. At the start of each draw, cache entries not used for two frames move to a reuse
 * queue, and renderers still queued at the next draw start are disposed.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Overlays
{
	static class CircleRendererCache
	{
		private static readonly Dictionary<(CircleRenderer, float, float), (CircleRenderer, long)> s_cache;
		private static readonly Queue<CircleRenderer> s_unused;

		static CircleRendererCache() {
			s_cache = new Dictionary<(CircleRenderer, float, float), (CircleRenderer, long)>();
			s_unused = new Queue<CircleRenderer>();
			App.Director.DrawStarting += OnExpireCache;
		}

		public static void Draw( this CircleRenderer cr, Vector2 loc, float radius, float thicknessScale = 1.0f, Color? colorFactor = default ) {
			if( cr is null )
				throw new ArgumentNullException( nameof( cr ) );
			if( cr.DashCount > 0 ) {
				var key = (cr, radius, thicknessScale);
				if( !s_cache.TryGetValue( key, out (CircleRenderer, long) value ) ) {
					// A queued renderer is reused by copying the source settings into it. A new
					// copy is made only when the queue is empty.
					if( s_unused.TryDequeue( out value.Item1 ) )
						value.Item1.CopyFrom( cr );
					else
						value.Item1 = new CircleRenderer( cr );
					value.Item1.Thickness = cr.Thickness * thicknessScale;
					value.Item1.InnerRadius = radius - value.Item1.Thickness / 2.0f;
				}
				value.Item1.Draw( App.Graphics, loc, colorFactor ?? Color.White );
				s_cache[key] = (value.Item1, App.Director.FrameCount);
			}
			else {
				// The caller's renderer is changed only for this draw, and its original values are
				// put back afterwards.
				float oldRadius = cr.InnerRadius;
				float oldThickness = cr.Thickness;
				cr.Thickness *= thicknessScale;
				cr.InnerRadius = radius - cr.Thickness / 2.0f;
				cr.Draw( App.Graphics, loc, colorFactor ?? Color.White );
				cr.Thickness = oldThickness;
				cr.InnerRadius = oldRadius;
			}
		}

		public static void Draw( this CircleRenderer cr, Circle circle, float thicknessScale = 1.0f, Color? colorFactor = default ) {
			cr.Draw( circle.Center, circle.Radius, thicknessScale, colorFactor );
		}

		private static void OnExpireCache( object sender, EventArgs e ) {
			while( s_unused.Count > 0 ) {
				var cr = s_unused.Dequeue();
				cr.Dispose();
			}
			var frameCount = App.Director.FrameCount;
			using( var toRemove = TempList<(CircleRenderer, float, float)>.Alloc() ) {
				foreach( ((CircleRenderer, float, float) key, (CircleRenderer cr, long frameNumber)) in s_cache ) {
					// An entry last drawn on frame 10 expires at frame 12.
					if( frameCount >= frameNumber + 2 ) {
						s_unused.Enqueue( cr );
						toRemove.Add( key );
					}
				}
				foreach( (CircleRenderer, float, float) key in toRemove )
					s_cache.Remove( key );
			}
		}
	}
}
