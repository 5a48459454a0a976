/*
 * Runs a resource transfer job whose sink is a fire: crew bring the fire's extinguishing resource
 * from a source to the fire. While a crew member delivers, a media effect is started through the
 * simulation's non-deterministic queue. It is ended the same way when that crew member is
 * unassigned, with _effectNodes linking the two steps. The amount per delivery depends on whether
 * the crew member is in space or aboard a ship.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Fires;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Ships.Crew.Jobs
{
	[SerialDerivedType]
	internal class FireExtinguishJob : ResourceTransferJob
	{
		public static readonly ID<PartComponentRules> FakeComponentID = new ID<PartComponentRules>("FireExtinguishJob");

		/// <summary>
		/// Holds one running effect per crew member; it gains and loses entries only inside queued
		/// non-deterministic callbacks.
		/// </summary>
		private readonly Dictionary<CrewSoul, MultiMediaEffectNode> _effectNodes = new Dictionary<CrewSoul, MultiMediaEffectNode>();

		public Fire Fire => (Fire)base.Sink;

		public FireRules Rules => Fire.Rules;

		public FireExtinguishJob(IResourceSource source, Fire fire, MPValue<int> resourcesRequested, float dist)
			: base(source, fire, fire.Rules.FireExtinguishResource, resourcesRequested, dist)
		{
		}
		[GenericConstructor]
		protected FireExtinguishJob(GenericSerialReader reader)
			: this(reader.ReadFromPath<IResourceSource>("Source"), reader.ReadFromPath<Fire>("Fire"), new MPValue<int>(reader.ReadFromPath<int>("ResourcesRequested")), reader.ReadFromPath<float>("Distance"))
		{
			ReadAssignedCrew(reader);
		}

		public override string GetJobName(CrewSoul c)
		{
			// The name tells whether the crew member is already using the resource or still has to
			// fetch it.
			if (c.CarriedResource.QuantityOfType(Rules.FireExtinguishResource) > 0)
			{
				return Localization.Strings.GetText("Jobs/FireExtinguishUse");
			}
			return Localization.Strings.FormatText("Jobs/FireExtinguishGetFmt", new object[1] { Rules.FireExtinguishResource.GetResourceRules().NameKey.Text.EscapeForXml() });
		}

		public override void WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			writer.WriteToPath("Source", base.Source, typeof(IResourceSource));
			writer.WriteToPath("Fire", Fire);
			writer.WriteToPath("ResourcesRequested", ResourcesRequested.Confirmed);
			writer.WriteToPath("Distance", Distance);
			WriteAssignedCrew(writer);
		}

		protected sealed override void OnCrewUnassigned2(CrewSoul crew)
		{
			// Falls back to the crew member's simulation, then to the effect node's; if none is
			// found, no callback is queued and the effect is not ended.
			SimRoot sim = Sim ?? crew.Sim;
			if (sim == null && _effectNodes.TryGetValue(crew, out MultiMediaEffectNode node))
			{
				sim = node.Sim;
			}
			sim?.EnqueueNonDeterministic(delegate
			{
				if (_effectNodes.TryGetValue(crew, out MultiMediaEffectNode value))
				{
					value.EndContinuous();
					_effectNodes.Remove(crew);
				}
			}, false);
		}

		protected override void DeliverResources(CrewSoul crew, out Destination newDest, int maxDelivery = int.MaxValue)
		{
			if (!_effectNodes.ContainsKey(crew))
			{
				Ship.Sim.EnqueueNonDeterministic(delegate
				{
					// The key is checked again inside the callback because several deliveries may
					// queue callbacks before any of them runs.
					if (!_effectNodes.ContainsKey(crew) && Fire.GetMediaEffects(crew, this, out MediaEffectRules soulEffect, out MediaEffectRules mediaEffectRules))
					{
						if (soulEffect != null)
						{
							MediaEffectManager mediaEffects = Ship.MediaEffects;
							IMediaSoulEffectApplier soul = crew;
							MediaEffectRules effectRules = soulEffect;
							bool alwaysDraw = crew.Rules.AlwaysDrawMediaEffect;
							MultiMediaEffectNode multiMediaEffectNode = mediaEffects.AddEffect(soul, this, effectRules, null, alwaysDraw);
							_effectNodes.Add(crew, multiMediaEffectNode);
						}
						if (mediaEffectRules != null)
						{
							crew.MediaEffects.AddEffect(Fire, this, mediaEffectRules);
						}
					}
				}, false);
			}
			int maxDelivery2;
			switch (crew.Form)
			{
			case SpaceCrew _:
				maxDelivery2 = 1;
				break;
			case ShipCrew _:
				// Lets ship crew deliver one unit per physics update between their own updates: 60
				// physics updates per second with 20 crew updates per second gives 3 per call.
				// Space crew deliver 1. Any other form throws, and the caller's maxDelivery is
				// replaced.
				maxDelivery2 = (int)Mathx.Ceiling((float)GameApp.Rules.Simulation.PhysicsUpdatesPerSecond / crew.Rules.CrewUpdatesPerSecond);
				break;
			default:
				throw new ArgumentOutOfRangeException();
			}
			maxDelivery = maxDelivery2;
			base.DeliverResources(crew, out newDest, maxDelivery);
			// Crew still on this job keep their current part and location when aboard a ship, or
			// else return to the job's destination. Crew moved to another job head to that job's
			// destination.
			if (crew.Job == this)
			{
				if (crew.ShipCrew is ShipCrew shipCrew)
				{
					newDest = new Destination(shipCrew.CurrentPart, shipCrew.Location);
				}
				else
				{
					newDest = GetDestination(crew);
				}
			}
			else if (crew.Job != null)
			{
				newDest = crew.Job.GetDestination(crew);
			}
			else
			{
				newDest = default(Destination);
			}
		}

		protected override bool OverrideExclusiveAssignment()
		{
			return true;
		}

		protected override int GetTypeIntegrityHash()
		{
			return 943783;
		}
	}
}
