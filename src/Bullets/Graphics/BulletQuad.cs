using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Bullets.Graphics;

/// <summary>
/// The quad a bullet sprite is drawn with (BulletSpriteRenderer): the corners and UVs of a plain
/// quad, and per corner the bullet's center and rotation, and the light falling on it, so its
/// shaders can light it as one sprite.
/// </summary>
[CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(Vertex), 0, 1, 2, 1, 3, 2)]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
struct BulletQuad
{
	public Vertex V1, V2, V3, V4;

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Vertex
	{
		/// <summary>
		/// The corner, in world space.
		/// </summary>
		[VertexField(Semantic.Position)] public Vector2 Location;

		[VertexField(Semantic.Color)] public Color Color;

		[VertexField(Semantic.TexCoord)] public Vector2 TextureUV;

		/// <summary>
		/// XY: the bullet's world center; Z: its height above the ships.
		/// </summary>
		[VertexField(Semantic.Position, 1)] public Vector3 Center;

		/// <summary>
		/// XY: the bullet's world rotation as a unit vector; Z and W: 1, or -1 where the U or V of
		/// the normals are mirrored.
		/// </summary>
		[VertexField(Semantic.Tangent)] public Vector4 Tangent;

		/// <summary>
		/// The direction of the light at the bullet, when it is lit.
		/// </summary>
		[VertexField(Semantic.Normal)] public Vector3 LightNormal;
	}

	public void SetColor(Color color)
	{
		V1.Color = color;
		V2.Color = color;
		V3.Color = color;
		V4.Color = color;
	}

	/// <summary>
	/// Maps the rect onto the corners: its top-left to V1, top-right to V2, bottom-left to V3 and
	/// bottom-right to V4.
	/// </summary>
	public void SetUVs(Rect uvRect)
	{
		V1.TextureUV = uvRect.TopLeft;
		V2.TextureUV = uvRect.TopRight;
		V3.TextureUV = uvRect.BottomLeft;
		V4.TextureUV = uvRect.BottomRight;
	}
}
