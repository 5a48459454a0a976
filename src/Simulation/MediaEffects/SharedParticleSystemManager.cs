/*
 * Caches particle systems so that media effects asking for the same definition, render bucket,
 * time mode and back-buffer capture share one system. The first Get for a combination creates and
 * sets up the system under this component's node. Later calls with an equal combination return
 * that same instance.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Halfling;
using Halfling.Particles;
using Halfling.Scene2D;

namespace Garvetix.Simulation.MediaEffects
{
	/// <summary>
	/// Used internally by the media effect system.
	/// </summary>
	internal class SharedParticleSystemManager : SimComponent
	{
		/// <summary>
		/// Keyed on all four request values together. Changing only the bucket or a flag yields a
		/// separate system.
		/// </summary>
		private readonly Dictionary<SystemKey, SimParticleSystem> _particleSystems = new();

		public SharedParticleSystemManager(SimRoot sim) : base(sim) => sim.Components.Add(this);
		
		public SimParticleSystem Get(ParticleSystemDef def, ID<MediaEffectBucketsRules> bucket, bool useRealTime,
			bool captureBackBuffer)
		{
			// Rejects a null definition before it becomes part of a key or reaches the system
			// constructor.
			if (def == null) throw new ArgumentNullException(nameof(def));
			
			var key = new SystemKey(def, bucket, useRealTime, captureBackBuffer);
			
			if (!_particleSystems.TryGetValue(key, out var system))
			{
				_particleSystems.Add(key, system = CreateParticleSystem(def, bucket, useRealTime, captureBackBuffer));
			}
			return system;
		}

		private SimParticleSystem CreateParticleSystem(ParticleSystemDef def, ID<MediaEffectBucketsRules> bucket,
			bool useRealTime, bool captureBackBuffer)
		{
			var system = new SimParticleSystem(App.Graphics, def, captureBackBuffer);

			// Emission starts off and rendering is in world space. The system updates in bucket 14
			// and draws in the bucket derived from the caller's ID.
			system.RenderBucket = bucket.ToRenderBucket();
			system.UpdateBucket = 14;
			system.EnableEmission = false;
			system.RenderInWorldSpace = true;
			system.UpdateInRealTime = useRealTime;
			// Attaches the system under the manager's own node, so it lives as long as that node.
			system.Node = Node;

			return system;
		}

		/// <summary>
		/// As a record struct, it compares each of the four values with its own equality and hashes
		/// them together for the dictionary.
		/// </summary>
		private readonly record struct SystemKey(ParticleSystemDef Def, ID<MediaEffectBucketsRules> Bucket,
			bool UseRealTime, bool CaptureBackBuffer);
	}
}
