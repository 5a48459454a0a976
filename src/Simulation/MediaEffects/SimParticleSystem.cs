/*
 * A particle system for the simulation scene. When it sits under a SimRoot, it pushes that sim
 * onto the data stack around updates and draws. It can also hand a captured back buffer to shaders
 * before drawing, and it sends scene-thread actions through the sim's non-deterministic queue.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Scene2D;
using Halfling.Scene2D.Particles;
using static Halfling.DataStack;

namespace Garvetix.Simulation.MediaEffects
{
	internal class SimParticleSystem : SceneParticleSystem
	{
		public SimRoot? Sim => RootNode as SimRoot;

		public bool CaptureFrontBuffer { get; set; } 
		
		public SimParticleSystem(GraphicsManager gfx, ParticleSystemDef def, bool captureBackBuffer) : base(gfx, def)
		{
			// The constructor's captureBackBuffer flag is stored as CaptureFrontBuffer, which Draw
			// checks.
			CaptureFrontBuffer = captureBackBuffer;
			RenderLayer = 8;
		}

		protected override void Update(SceneRoot root)
		{
			if (Sim != null)
			{
				using StackFramePopper _ = PushStackFrame(Sim);
				// The pushed frame is popped when the using scope ends, including when base.Update
				// throws.
				base.Update(root);
			}
			else
			{
				base.Update(root);
			}
		}

		protected override void Draw(SceneViewport viewport, SceneCamera? camera, SceneRoot root, RotRect viewRect)
		{
			if (CaptureFrontBuffer)
			{
				// A capture is taken on every draw while the flag is set. The miniview flag is
				// false when there is no sim.
				var capturedBackBuffer = BackBuffer.Capture(RenderBucket, Sim?.Rendering.IsRenderingMiniview ?? false);
				App.Graphics.SetTexture(ShaderConstantIDs.CapturedBackBuffer, capturedBackBuffer);
			}
			if (Sim != null)
			{
				using StackFramePopper _ = PushStackFrame(Sim);
				base.Draw(viewport, camera, root, viewRect);
			}
			else
			{
				base.Draw(viewport, camera, root, viewRect);
			}
		}

		protected override void ExecuteOnSceneThread(Action action)
		{
			if (Sim != null)
			{
				// Under a sim, the action is queued rather than run now. Without one, it runs
				// immediately on the calling thread.
				Sim.EnqueueNonDeterministic(action);
			}
			else
			{
				action();
			}
		}
	}
}
