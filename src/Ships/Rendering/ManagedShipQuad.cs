using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// One sprite placed on a ship render layer (a part's floor, a door, a wall piece), kept in
    /// step with what is set on it: setting the sprite, place, rotation, colour or animation
    /// rewrites its quad in the layer's AtlasQuadManager. A null sprite takes the quad off the
    /// layer; setting a sprite again puts it back.
    /// </summary>
    internal sealed class ManagedShipQuad
    {
        private readonly AtlasQuadManager _quads;
        private readonly int _uvRotation;
        private readonly bool _flipX;
        private readonly Vector2 _offset;
        private readonly float _scale;
        private readonly float _inflate;

        private ManagedAtlasQuad? _quad;
        private AtlasSprite? _sprite;
        private Vector2 _location;
        private Direction _rotation;
        private Color _color;

        // The animation time at time t is _animTimeAtStart + (t - _animStartTime) * _animSpeedFactor.
        private Time _animStartTime;
        private float _animTimeAtStart;
        private float _animSpeedFactor;

        /// <summary>
        /// Setting it keeps the animation's timing; SetSprite restarts it as the sprite asks.
        /// </summary>
        public AtlasSprite? Sprite
        {
            get => _sprite;
            set
            {
                _sprite = value;
                Refresh();
            }
        }

        /// <summary>
        /// The point of the ship the sprite is placed at.
        /// </summary>
        public Vector2 Location
        {
            get => _location;
            set
            {
                _location = value;
                Refresh();
            }
        }

        public Direction Rotation
        {
            get => _rotation;
            set
            {
                _rotation = value;
                Refresh();
            }
        }

        /// <summary>
        /// Multiplies the sprite's own vertex colour.
        /// </summary>
        public Color Color
        {
            get => _color;
            set
            {
                _color = value;
                Refresh();
            }
        }

        /// <summary>
        /// The time the animation would have started had it always run at its current speed.
        /// Setting it restarts the animation from its first frame at that time.
        /// </summary>
        public Time AnimationStartTime
        {
            get => _animSpeedFactor != 0 ? _animStartTime - _animTimeAtStart / _animSpeedFactor : _animStartTime;
            set
            {
                _animStartTime = value;
                _animTimeAtStart = 0;
                Refresh();
            }
        }

        /// <param name="quads">The layer the sprite is drawn on.</param>
        /// <param name="sprite">The sprite, or null to place the quad without showing it yet.</param>
        /// <param name="uvRotation">Quarter turns of the texture on top of the sprite's own.</param>
        /// <param name="flipX">Mirrors the sprite about the vertical axis through its location.</param>
        /// <param name="location">The point of the ship the sprite is placed at.</param>
        /// <param name="offset">Moves the sprite from its location, turned with it.</param>
        /// <param name="rotation">The sprite's rotation in the ship.</param>
        /// <param name="scale">Multiplies the sprite's size and offsets.</param>
        /// <param name="color">Multiplies the sprite's vertex colour.</param>
        /// <param name="inflate">Grows the quad on every side (the layer's Inflate).</param>
        /// <param name="animationSpeedFactor">How fast the animation runs; 0 holds its frame.</param>
        /// <param name="clock">The clock the animation starts by; without one it starts at zero.</param>
        public ManagedShipQuad(AtlasQuadManager quads, AtlasSprite? sprite, int uvRotation, bool flipX, Vector2 location, Vector2 offset, Direction rotation, float scale, Color color, float inflate, float animationSpeedFactor, Clock? clock)
        {
            _quads = quads;
            _uvRotation = uvRotation;
            _flipX = flipX;
            _location = location;
            _offset = offset;
            _rotation = rotation;
            _scale = scale;
            _color = color;
            _inflate = inflate;
            _animSpeedFactor = animationSpeedFactor;
            _sprite = sprite;
            _animStartTime = sprite?.GetAnimationStartTime(clock) ?? clock?.Time ?? (Time)0f;
            Refresh();
        }

        /// <summary>
        /// Shows the sprite and starts its animation as the sprite's AnimationStartTime asks
        /// (from now, from zero, at a random point, ...).
        /// </summary>
        public void SetSprite(AtlasSprite? sprite, Clock? clock)
        {
            _sprite = sprite;
            if (sprite is not null)
            {
                _animStartTime = sprite.GetAnimationStartTime(clock);
                _animTimeAtStart = 0;
            }
            Refresh();
        }

        /// <summary>
        /// Changes the animation's speed from now on; the frame it has reached is kept, so the
        /// animation neither jumps nor restarts.
        /// </summary>
        public void UpdateAnimationSpeedFactor(float speedFactor, Clock? clock)
        {
            if (clock is not null)
            {
                Time now = clock.Time;
                _animTimeAtStart += (float)(now - _animStartTime) * _animSpeedFactor;
                _animStartTime = now;
            }
            _animSpeedFactor = speedFactor;
            Refresh();
        }

        private void Refresh()
        {
            if (_sprite is null)
            {
                _quad?.Dispose();
                _quad = null;
                return;
            }

            // A quad whose layer was disposed is made again.
            if (_quad is { IsDisposed: true })
                _quad = null;

            var data = AtlasQuad.Create(_sprite, _location, _offset, _rotation, _scale, _flipX, _uvRotation, _color, _inflate, _animStartTime, _animTimeAtStart, _animSpeedFactor);
            // A sprite on another atlas page needs a slot in that page's list.
            if (_quad is not null && _quad.SubLayerIndex != _sprite.SubLayerIndex)
            {
                _quad.Dispose();
                _quad = null;
            }
            if (_quad is null)
                _quad = _quads.CreateQuad(data, _sprite.SubLayerIndex);
            else
                _quad.Data = data;
        }
    }
}
