/*
 * Draws one bullet sprite as a quad whose vertices also carry a 3D center with the Z height, a
 * light normal and a tangent from the node's rotation. Draw is skipped when the bullet or
 * ShouldRender says no; otherwise it can bind a back buffer capture, draws light sprites into the
 * light buffer, and afterwards copies lit sprites into the diffuse and normals targets. Updating
 * starts off, and BulletSpriteRules enables it only for spinning sprites.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Garvetix.Simulation;

namespace Garvetix.Bullets.Graphics;

class BulletSpriteRenderer : SceneSpriteRenderer<BulletQuad>
{
	readonly Bullet _bullet;

	/// <summary>
	/// Extra visibility test run on every draw; a null value is not checked.
	/// </summary>
	public Func<bool> ShouldRender { get; set; }

	public new bool UpdatingEnabled // hide UpdatingEnabled
	{
		get => base.UpdatingEnabled;
		set => base.UpdatingEnabled = value;
	}

	public override Color VertexColor
	{
		get => _quad.V1.Color;
		set => _quad.SetColor(value);
	}

	public override Rect UVRect
	{
		get
		{
			// V1 and V4 are read as opposite corners of the UV rectangle.
			var p1 = _quad.V1.TextureUV;
			var p2 = _quad.V4.TextureUV;
			return Rect.FromEdges(p1.X, p1.Y, p2.X, p2.Y);
		}
		set => _quad.SetUVs(value);
	}

	public float ZHeight
	{
		get => _quad.V1.Center.Z;
		set
		{
			// All four vertices are given the same height, and the getter reads it back from V1.
			_quad.V1.Center.Z = value;
			_quad.V2.Center.Z = value;
			_quad.V3.Center.Z = value;
			_quad.V4.Center.Z = value;
		}
	}

	public bool IsLit { get; set; }
	public bool IsLight { get; set; }
	public bool CaptureBackBuffer { get; set; }
	public Shader DiffuseShader { get; set; }
	public Shader NormalsShader { get; set; }

	public BulletSpriteRenderer(Bullet bullet, ISprite sprite)
		: this(bullet)
	{
		CopyFrom(sprite);
	}

	public BulletSpriteRenderer(Bullet bullet)
	{
		_bullet = bullet;
		UpdatingEnabled = false;
	}

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		if (!_bullet.ShouldRender ||
			(ShouldRender != null && !ShouldRender())) return;

		var sim = (SimRoot)root;

		if (CaptureBackBuffer)
		{
			// The capture is bound before the base draw so it is available while this sprite is
			// drawn.
			App.Graphics.SetTexture(ShaderConstantIDs.CapturedBackBuffer,
				BackBuffer.Capture(RenderBucket, sim.Rendering.IsRenderingMiniview));
		}

		if (IsLit)
		{
			// One light normal, sampled at the node's world location at height 0, is shared by all
			// four vertices.
			var lightNormal = sim.Rendering.GetLightNormal(new Vector3(Node.WorldLocation, 0f));
			_quad.V1.LightNormal = lightNormal;
			_quad.V2.LightNormal = lightNormal;
			_quad.V3.LightNormal = lightNormal;
			_quad.V4.LightNormal = lightNormal;
		}

		if (IsLight && sim.Rendering.LightBuffer != null)
		{
			// Light sprites draw into the light buffer; without one they draw as normal sprites.
			using (_ = App.Graphics.PushRenderTarget(sim.Rendering.LightBuffer))
			{
				base.Draw(viewport, camera, root, viewRect);
			}
		}
		else
		{
			base.Draw(viewport, camera, root, viewRect);
		}

		if (IsLit)
		{
			if (DiffuseShader != null && sim.Rendering.DiffuseTarget != null)
				CopyTextureViaShader(DiffuseShader, sim.Rendering.DiffuseTarget, ShaderConstantIDs.DiffuseTarget);
			if (NormalsShader != null && sim.Rendering.NormalsTarget != null)
				CopyTextureViaShader(NormalsShader, sim.Rendering.NormalsTarget, ShaderConstantIDs.NormalsTarget);
		}
	}

	protected sealed override void SetQuadVertices(in Vector2 p1, in Vector2 p2, in Vector2 p3, in Vector2 p4)
	{
		_quad.V1.Location = p1;
		_quad.V2.Location = p2;
		_quad.V3.Location = p3;
		_quad.V4.Location = p4;
		var centerPos = Node.WorldLocation;
		_quad.V1.Center.XY = centerPos;
		_quad.V2.Center.XY = centerPos;
		_quad.V3.Center.XY = centerPos;
		_quad.V4.Center.XY = centerPos;
		// The tangent holds the world rotation's direction in XY and 1 in Z and W.
		var tangent = new Vector4(Vector2.FromAngle((float)Node.WorldRotation), 1, 1);
		_quad.V1.Tangent = tangent;
		_quad.V2.Tangent = tangent;
		_quad.V3.Tangent = tangent;
		_quad.V4.Tangent = tangent;
	}

	protected override void Update(SceneRoot root)
	{
		// No-op
	}

	void CopyTextureViaShader(Shader shader, RenderTarget target, ShaderConstantID scid)
	{
		// Saves the render target, viewport and stencil mode, draws the quad with the shader into
		// the target, then restores them; the target's texture slot is cleared first so the target
		// is not bound as input while being drawn into, and it is rebound afterwards.
		var oldRenderTarget = App.Graphics.RenderTarget;
		var oldViewport = App.Graphics.Viewport;
		var oldStencilBufferMode = App.Graphics.StencilBufferMode;
		App.Graphics.SetTexture(scid, null);
		App.Graphics.RenderTarget = target;
		App.Graphics.Viewport = null;
		App.Graphics.StencilBufferMode = StencilBufferMode.Disabled;
		App.Graphics.Shader = shader;
		App.Graphics.Draw(ref _quad);
		App.Graphics.RenderTarget = oldRenderTarget;
		App.Graphics.Viewport = oldViewport;
		App.Graphics.StencilBufferMode = oldStencilBufferMode;
		App.Graphics.SetTexture(scid, target);
	}
}
