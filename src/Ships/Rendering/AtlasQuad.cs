using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// One sprite of a ship render layer, as the GPU takes it: four corners in ship space, drawn as
    /// two triangles (0, 1, 2 and 1, 3, 2), V1 top-left, V2 top-right, V3 bottom-left, V4
    /// bottom-right. Every corner carries the sprite's animation, so the shader picks the frame
    /// from the time alone and a quad is only rewritten when something about it changes.
    /// </summary>
    [CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(Vertex), 0, 1, 2, 1, 3, 2)]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct AtlasQuad
    {
        public Vertex V1, V2, V3, V4;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            /// <summary>
            /// The corner, in ship space.
            /// </summary>
            [VertexField(Semantic.Position)] public Vector2 Location;

            /// <summary>
            /// The point the sprite spins about, in ship space.
            /// </summary>
            [VertexField(Semantic.Position, 1)] public Vector2 Center;

            [VertexField(Semantic.Color)] public Color Color;

            /// <summary>
            /// The corner's atlas UV in the first animation frame.
            /// </summary>
            [VertexField(Semantic.TexCoord)] public Vector2 AnimTextureUV;

            /// <summary>
            /// How far the UVs move from one frame to the next.
            /// </summary>
            [VertexField(Semantic.TexCoord, 1)] public Vector2 UVOffsetPerFrame;

            /// <summary>
            /// XY: the sprite's rotation as a unit vector, which turns its normals into ship space.
            /// Z and W: 1, or -1 where the U or V of the normals are mirrored.
            /// </summary>
            [VertexField(Semantic.Tangent)] public Vector4 Tangent;

            /// <summary>
            /// X: the time the animation was last (re)started; Y: the animation time it had
            /// already run then; Z: its speed factor; W: the time each frame is shown. The
            /// animation time at time t is Y + (t - X) * Z.
            /// </summary>
            [VertexField(Semantic.TexCoord, 2)] public Vector4 AnimTime;

            /// <summary>
            /// X: the frame count; Y: the frames per atlas row; Z: 1 when the animation stops on
            /// its last frame, 0 when it loops; W: the spin speed in radians per second.
            /// </summary>
            [VertexField(Semantic.TexCoord, 3)] public Vector4 AnimFrames;
        }

        /// <summary>
        /// Builds the quad of a sprite placed at a point of the ship. The sprite's own offset and
        /// the given offset are turned by the rotation and, like the sprite's size, multiplied by
        /// the scale; inflate grows the quad on every side (layers use it to close seams between
        /// neighbouring sprites). flipX mirrors the sprite about the vertical axis through the
        /// location, and uvRotation turns its texture by quarter turns on top of the sprite's
        /// own UVRotation.
        /// </summary>
        public static AtlasQuad Create(AtlasSprite sprite, Vector2 location, Vector2 offset, Direction rotation, float scale, bool flipX, int uvRotation, Color color, float inflate, Time animStartTime, float animTimeAtStart, float animSpeedFactor)
        {
            Vector2 spriteOffset = (sprite.Offset + offset) * scale;
            if (flipX)
                spriteOffset.X = -spriteOffset.X;
            Vector2 center = location + spriteOffset.RotateAroundOrigin(rotation);
            Vector2 half = sprite.Size * (scale / 2f) + new Vector2(inflate, inflate);

            var quad = new AtlasQuad();
            quad.V1.Location = center + new Vector2(-half.X, -half.Y).RotateAroundOrigin(rotation);
            quad.V2.Location = center + new Vector2(half.X, -half.Y).RotateAroundOrigin(rotation);
            quad.V3.Location = center + new Vector2(-half.X, half.Y).RotateAroundOrigin(rotation);
            quad.V4.Location = center + new Vector2(half.X, half.Y).RotateAroundOrigin(rotation);

            // The inflated rim samples the same UVs as the sprite's edge, so the UV rect is grown
            // in step with the geometry.
            Rect uv = sprite.UVRect;
            if (inflate != 0 && sprite.Size.X * scale > 0 && sprite.Size.Y * scale > 0)
            {
                float inflateU = uv.Width * inflate / (sprite.Size.X * scale);
                float inflateV = uv.Height * inflate / (sprite.Size.Y * scale);
                uv = Rect.FromEdges(uv.Left - inflateU, uv.Top - inflateV, uv.Right + inflateU, uv.Bottom + inflateV);
            }
            quad.V1.AnimTextureUV = uv.TopLeft;
            quad.V2.AnimTextureUV = uv.TopRight;
            quad.V3.AnimTextureUV = uv.BottomLeft;
            quad.V4.AnimTextureUV = uv.BottomRight;

            Color vertexColor = sprite.VertexColor * color;
            var tangent = new Vector4(Vector2.FromAngle(rotation), 1, 1);
            var animTime = new Vector4((float)animStartTime, animTimeAtStart, animSpeedFactor, (float)sprite.AnimationInterval);
            var animFrames = new Vector4(sprite.FrameCount, sprite.FramesPerRow, sprite.ClampAnimation ? 1 : 0, (float)sprite.RotSpeed);
            SetShared(ref quad.V1, center, vertexColor, sprite.UVOffsetPerFrame, tangent, animTime, animFrames);
            SetShared(ref quad.V2, center, vertexColor, sprite.UVOffsetPerFrame, tangent, animTime, animFrames);
            SetShared(ref quad.V3, center, vertexColor, sprite.UVOffsetPerFrame, tangent, animTime, animFrames);
            SetShared(ref quad.V4, center, vertexColor, sprite.UVOffsetPerFrame, tangent, animTime, animFrames);

            // Mirroring the part mirrors the texture too; the sprite's own mirroring is kept on
            // top of it.
            int rot = ((sprite.UVRotation + uvRotation) % 4 + 4) % 4;
            AtlasSprite.RotateQuadUVsAndTangents(ref quad, sprite.MirrorU != flipX, sprite.MirrorV, rot);
            return quad;
        }

        private static void SetShared(ref Vertex v, Vector2 center, Color color, Vector2 uvOffsetPerFrame, Vector4 tangent, Vector4 animTime, Vector4 animFrames)
        {
            v.Center = center;
            v.Color = color;
            v.UVOffsetPerFrame = uvOffsetPerFrame;
            v.Tangent = tangent;
            v.AnimTime = animTime;
            v.AnimFrames = animFrames;
        }
    }
}
