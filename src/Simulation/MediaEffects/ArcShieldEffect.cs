/*
 * Plays a timed shield effect and draws it through a renderer shared by every effect with the same
 * parent node and rules. PlayOneShot and PlayContinuous set the start and fade-out times and join
 * the shared renderer. While that renderer has effects, its per-frame Update checks each effect's
 * expiry and calls OnFinished, which takes the effect back out. The renderer caches the bounds of
 * its effects and drops that cache when an effect is added or removed, or when an effect node's
 * transform changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	class ArcShieldEffect : MediaEffect
	{
		public ArcShieldEffectRules Rules { get; }

		private Time _playingSince;
		private Time _fadingOutSince;

		private BatchedArcShieldRenderer _batch;
		private Range<int> _batchQuadIndexRange;

		private Vector2 _prevLoc;
		private Direction _prevRot;
		private float _prevArcFactor;
		private float _prevFadeInT;
		private float _prevFadeOutT;
		private float _prevPowerLevel;

		public ArcShieldEffect( ArcShieldEffectRules rules, MediaEffectParams parameters ) : base( parameters ) {
			if( rules is null )
				throw new ArgumentNullException( nameof( rules ) );
			Rules = rules;
		}

		public override bool PlayOneShot(bool suppressDelay = false) {
			// When ConfigureOneShotDelay returns true, the method returns before setting any
			// timing or joining a batch.
			if( ConfigureOneShotDelay( Rules.Delay.GetValue( Parameters ), suppressDelay ) )
				return true;
			Time now = RootNode.Clock.Time;
			_playingSince = now;
			// With FadeInTime 0.2 and HoldTime 1, fading out begins 1.2 after now, and Update
			// reports the effect finished FadeOutTime after that.
			_fadingOutSince = now + Rules.FadeInTime + Rules.HoldTime;
			AddToBatch();
			return true;
		}

		public override void PlayContinuous(bool immediate) {
			// An immediate start uses the earliest possible time, so the effect counts as having
			// played for as long as possible.
			_playingSince = immediate ? Time.MinValue : RootNode.Clock.Time;
			// Update's expiry time stays far in the future, so the effect does not finish until
			// EndContinuous sets a real time.
			_fadingOutSince = Time.MaxValue;
			AddToBatch();
		}

		public override void EndContinuous(bool immediate) {
			// An immediate end puts the expiry time in the past, so the next batch update finishes
			// the effect.
			_fadingOutSince = immediate ? Time.MinValue : RootNode.Clock.Time;
		}

		/// <summary>
		/// The table holds its node keys weakly, so a node's map of renderers does not keep that
		/// node alive. Each node holds one renderer per rules object.
		/// </summary>
		private static readonly ConditionalWeakTable<SceneNode, Dictionary<ArcShieldEffectRules, BatchedArcShieldRenderer>> s_batches = new ConditionalWeakTable<SceneNode, Dictionary<ArcShieldEffectRules, BatchedArcShieldRenderer>>();

		private void AddToBatch() {
			var map = s_batches.GetValue( ParentNode, _ => new Dictionary<ArcShieldEffectRules, BatchedArcShieldRenderer>() );
			if( !map.TryGetValue( Rules, out BatchedArcShieldRenderer batch ) ) {
				batch = new BatchedArcShieldRenderer( Rules );
				// The component is added through the simulation queue, but the map entry is stored
				// at once, so later effects with the same rules reuse this renderer.
				Sim.EnqueueNonDeterministic( () => ParentNode.Components.Add( batch ), true );
				map.Add( Rules, batch );
			}
			batch.AddEffect( this );
			_batch = batch;
		}

		/// <summary>
		/// Requires an earlier AddToBatch, because _batch is used without a null check.
		/// </summary>
		private void RemoveFromBatch() {
			_batch.RemoveEffect( this );
			_batch = null;
		}

		private void Update( out bool finished ) {
			Time expireTime = _fadingOutSince + Rules.FadeOutTime;
			// Finished once the clock reaches fade-out start plus FadeOutTime.
			finished = RootNode.Clock.Time >= expireTime;
		}

		protected override void OnFinished() {
			RemoveFromBatch();
			base.OnFinished();
		}

		private class BatchedArcShieldRenderer : SceneComponent, IDisposable
		{
			private readonly ArcShieldEffectRules _rules;
			private readonly List<ArcShieldEffect> _effects = new List<ArcShieldEffect>();
			private GraphicsArray<LocationQuad> _locQuads;
			private GraphicsArray<UVQuad> _uvQuads;
			private GraphicsArray<ColorQuad> _colorQuads;
			private GraphicsArray<PowerLevelQuad> _powerLevelQuads;
			private GraphicsArray<RandomOffsetsQuad> _randomOffsetsQuads;
			private Rect? _cachedLocalBounds;
			/// <summary>
			/// Kept in a field so the same delegate instance can be removed from a node's event in
			/// RemoveEffect.
			/// </summary>
			private readonly EventHandler<EventArgs> _invalidateLocalBounds;

			public BatchedArcShieldRenderer( ArcShieldEffectRules rules ) {
				_rules = rules;
				RenderBucket = rules.Bucket.ToRenderBucket();
				RenderLayer = 8;
				UpdateBucket = 8;
				// Stays idle until AddEffect brings in the first effect.
				UpdatingEnabled = false;
				RenderingEnabled = false;
				_invalidateLocalBounds = ( _, _ ) => {
					_cachedLocalBounds = null;
				};
			}

			public void Dispose() {
				_locQuads?.Dispose();
				_uvQuads?.Dispose();
				_colorQuads?.Dispose();
				_powerLevelQuads?.Dispose();
				_randomOffsetsQuads?.Dispose();
			}

			public void AddEffect( ArcShieldEffect effect ) {
				_effects.Add( effect );
				UpdatingEnabled = true;
				RenderingEnabled = true;
				_cachedLocalBounds = null;
				effect.Node.LocalTransformChanged += _invalidateLocalBounds;
			}

			public void RemoveEffect( ArcShieldEffect effect ) {
				int index = _effects.IndexOf( effect );
				// Swap-remove: the last effect fills the gap, so order is not kept. Removing A
				// from [A, B, C] leaves [C, B].
				_effects[index] = _effects[_effects.Count - 1];
				_effects.RemoveAt( _effects.Count - 1 );
				effect._batchQuadIndexRange = default;
				_cachedLocalBounds = null;
				effect.Node.LocalTransformChanged -= _invalidateLocalBounds;
				if( _effects.Count == 0 ) {
					UpdatingEnabled = false;
					RenderingEnabled = false;
					// Shrink clamps the target size to ArcSpriteSegments and resizes only when
					// that is at most half the current size.
					Shrink( 0 );
				}
			}

			protected override void Update( SceneRoot root ) {
				// Finished effects are collected first and handled after the loop, because
				// OnFinished swap-removes from _effects, and doing that inside the loop would skip
				// elements.
				TempList<ArcShieldEffect> toRemove = null;
				for( int i = 0; i < _effects.Count; i++ ) {
					ArcShieldEffect effect = _effects[i];
					effect.Update( out bool finished );
					if( finished ) {
						toRemove ??= TempList<ArcShieldEffect>.Alloc();
						toRemove.Add( effect );
					}
				}
				if( toRemove is not null )
					for( int i = 0; i < toRemove.Count; i++ )
						toRemove[i].OnFinished();
				// Bounds are re-requested every frame while any effect remains.
				if( _effects.Count > 0 )
					SetNeedsReBound();
			}

			private void Shrink( int size ) {
				if( _locQuads is null )
					return;
				// With 16 segments, Shrink(0) targets 16 and resizes only arrays holding 32 or
				// more quads.
				size = Mathx.Max( size, _rules.ArcSpriteSegments );
				if( size <= _locQuads.Size / 2 ) {
					_locQuads.Resize( size, emptyExtra: true );
					_uvQuads.Resize( size, emptyExtra: true );
					_colorQuads.Resize( size, emptyExtra: true );
					_powerLevelQuads.Resize( size, emptyExtra: true );
					_randomOffsetsQuads.Resize( size, emptyExtra: true );
				}
			}

			/// <summary>
			/// A null array is created at the exact size. A larger request grows it to at least
			/// double: size 8 asked for 10 becomes 16.
			/// </summary>
			private static void EnsureCapacity<T>( [NotNull] ref GraphicsArray<T> array, int size ) where T : unmanaged {
				if( array is null )
					array = App.Graphics.CreateGraphicsArray<T>( size, PerformanceMode.MoveVertexAttributesOut );
				else if( size > array.Size )
					array.Resize( Mathx.Max( array.Size * 2, size ), emptyExtra: true );
			}

			private void ZeroQuadsBeyond( Range<int> beyondRange ) {
				ZeroOut( _locQuads );
				ZeroOut( _uvQuads );
				ZeroOut( _colorQuads );
				ZeroOut( _powerLevelQuads );
				ZeroOut( _randomOffsetsQuads );

				unsafe void ZeroOut<T>( GraphicsArray<T> array ) where T : unmanaged {
					T* quads = array.GetUnsafeTempPointer( dataIsOutdated: false );
					long bytesToZero = ( _rules.ArcSpriteSegments + beyondRange.Min - beyondRange.Max ) * sizeof( T );
					Unsafe.InitBlock( ( byte* )( quads + beyondRange.Max ), 0, ( uint )bytesToZero );
				}
			}

			protected override Rect? GetRenderBounds( SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect ) {
				// Computed lazily. AddEffect, RemoveEffect and transform changes reset the cache.
				if( _cachedLocalBounds is null )
					_cachedLocalBounds = CalcLocalBounds();
				return Node.TransformShapeToWorld( _cachedLocalBounds.Value );
			}

			/// <summary>
			/// Takes the box around all effect node locations and inflates it by Radius. At least
			/// one effect must be present, or bounds has no value.
			/// </summary>
			private Rect CalcLocalBounds() {
				Rect? bounds = null;
				for( int i = 0; i < _effects.Count; i++ )
					bounds = bounds is Rect r ? ( Rect.BoundRectAndPoint( r, _effects[i].Node.Location ) ) : new Rect( _effects[i].Node.Location );
				return bounds.Value.Inflate( _rules.Radius );
			}
		}

		/// <summary>
		/// The indices 0, 1, 2, 1, 3, 2 draw two triangles from four vertices. Each vertex
		/// attribute lives in its own quad type and array.
		/// </summary>
		[CustomPrimitive( UnderlyingPrimitiveType.Triangles, 2, typeof( LocationQuad.LocationVert ), 0, 1, 2, 1, 3, 2 )]
		private struct LocationQuad
		{
			public LocationVert V1, V2, V3, V4;
			[StructLayout( LayoutKind.Sequential, Pack = 4 )]
			public struct LocationVert
			{
				[VertexField( Semantic.Position )] public Vector2 Location;
			}
		}

		[CustomPrimitive( UnderlyingPrimitiveType.Triangles, 2, typeof( UVQuad.UVVert ), 0, 1, 2, 1, 3, 2 )]
		private struct UVQuad
		{
			public UVVert V1, V2, V3, V4;
			[StructLayout( LayoutKind.Sequential, Pack = 4 )]
			public struct UVVert
			{
				[VertexField( Semantic.TextureUV )] public Vector2 TextureUV;
			}
		}

		[CustomPrimitive( UnderlyingPrimitiveType.Triangles, 2, typeof( ColorQuad.ColorVert ), 0, 1, 2, 1, 3, 2 )]
		private struct ColorQuad
		{
			public ColorVert V1, V2, V3, V4;
			[StructLayout( LayoutKind.Sequential, Pack = 4 )]
			public struct ColorVert
			{
				[VertexField( Semantic.ColorFactor )] public Color Color;
			}
		}

		[CustomPrimitive( UnderlyingPrimitiveType.Triangles, 2, typeof( PowerLevelQuad.PowerLevelVert ), 0, 1, 2, 1, 3, 2 )]
		private struct PowerLevelQuad
		{
			public PowerLevelVert V1, V2, V3, V4;
			[StructLayout( LayoutKind.Sequential, Pack = 4 )]
			public struct PowerLevelVert
			{
				[VertexField( Semantic.ColorFactor, 1 )] public float PowerLevel;
			}
		}

		[CustomPrimitive( UnderlyingPrimitiveType.Triangles, 2, typeof( RandomOffsetsQuad.RandomOffsetsVert ), 0, 1, 2, 1, 3, 2 )]
		private struct RandomOffsetsQuad
		{
			public RandomOffsetsVert V1, V2, V3, V4;
			[StructLayout( LayoutKind.Sequential, Pack = 4 )]
			public struct RandomOffsetsVert
			{
				[VertexField( Semantic.Position, 1 )] public float RandomWaveTimeOffset;
				[VertexField( Semantic.Position, 2 )] public float RandomWaveUOffset;
			}
		}
	}
}
