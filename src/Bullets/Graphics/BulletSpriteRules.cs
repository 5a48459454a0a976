/*
 * Reads sprite settings from data and, for each bullet, builds a child scene node carrying a
 * BulletSpriteRenderer set up from them. A normals texture makes the sprite lit: on load, the lit
 * sprite shader is assigned if none is set and the texture is added as a shader constant. Spinning
 * is driven from the renderer's after-update event, and the StartTime to EndTime window is applied
 * through its ShouldRender callback.
 */
using Garvetix.Data;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Simulation;
using System.Collections.Generic;

namespace Garvetix.Bullets.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Sprite")]
[ReflectivePortableHashing(Explicit = true)]
class BulletSpriteRules : BulletComponentRules
{
	[Serialize] public Sprite Sprite;
	[Serialize(Optional = true)] public Texture NormalsTexture;
	[Serialize(Optional = true)] public Shader NormalsShader;
	[Serialize(Optional = true)] public Shader DiffuseShader;
	[Serialize(Optional = true)] public bool IsLight;
	[Serialize(Optional = true)] public Vector2 Offset;
	[Serialize(Optional = true)] public Direction RotOffset;
	[Serialize(Optional = true)] public Angle Spin;
	[Serialize(Optional = true)] public float Z;
	[Serialize(Optional = true)] public ID<MediaEffectBucketsRules> RenderBucket = new("default_bullet");
	[Serialize(Optional = true)] public float ReduceScaleExponent = 1;
	[Serialize(Optional = true)] public ID<BulletComponentRules>? ReduceScaleWith;
	[Serialize(Optional = true)] public Vector2? LerpScaleFrom;
	[Serialize(Optional = true)] public Time LerpTime;
	/// <summary>
	/// The defaults show the sprite for the bullet's whole life.
	/// </summary>
	[Serialize(Optional = true)] public Time StartTime = Time.Zero;
	[Serialize(Optional = true)] public Time EndTime = Time.PositiveInfinity;
	[Serialize(Optional = true)] public bool CaptureBackBuffer;

	[GenericConstructor]
	protected BulletSpriteRules(GenericSerialReader reader)
	{
		// Fields are read first so the normals texture check below sees the loaded values.
		reader.ReflectiveRead(this);

		if (NormalsTexture != null)
		{
			// A shader or constants collection given in data is kept.
			Sprite.Shader ??= GameApp.Rules.LitSpriteShader;
			Sprite.ShaderConstants ??= new ShaderConstantCollection();
			Sprite.ShaderConstants.Add(ShaderConstantIDs.NormalsTexture, ShaderConstantType.Texture, NormalsTexture);
		}
	}

	/// <summary>
	/// The sprite is drawn by a renderer on a node of its own under the bullet, placed at Offset
	/// and turned by RotOffset, so Spin turns the sprite only. It is lit when it has a normals
	/// texture, and drawn in the rules' render bucket between StartTime and EndTime of the
	/// bullet's life.
	/// </summary>
	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		var node = new SceneNode
		{
			Location = Offset,
			Rotation = RotOffset,
			Parent = b,
		};
		var bsr = new BulletSpriteRenderer(b, Sprite)
		{
			ZHeight = Z,
			IsLit = NormalsTexture != null,
			IsLight = IsLight,
			CaptureBackBuffer = CaptureBackBuffer,
			DiffuseShader = DiffuseShader,
			NormalsShader = NormalsShader,
			RenderBucket = RenderBucket.ToRenderBucket(),
		};
		node.Components.Add(bsr);
		// Only spinning sprites get updating enabled and the rotation hook.
		if (Spin != Angle.Zero)
			InitRenderer(bsr, node, this);
		InitScaler(b, bsr, this);
	}

	internal static void InitRenderer(BulletSpriteRenderer bsr, SceneNode node, BulletSpriteRules rules)
	{
		bsr.UpdatingEnabled = true;
		// Each update adds Spin times the frame's delta time to the node's rotation: spin 2 over a
		// delta of 0.5 turns it by 1.
		bsr.AfterUpdate += (sender, e) => node.Rotation += (float)rules.Spin * (float)e.Root.Clock.DeltaTime;
	}

	internal static void InitScaler(Bullet b, BulletSpriteRenderer bsr, BulletSpriteRules rules)
	{
		bsr.ShouldRender += () =>
		{
			var lifetime = b.Sim.LogicalTime - b.SpawnedAt;
			// Visible for lifetimes from StartTime up to but not including EndTime.
			return lifetime >= rules.StartTime && lifetime < rules.EndTime;
		};
	}
}
