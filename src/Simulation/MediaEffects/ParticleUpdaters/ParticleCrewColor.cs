/*
 * Fills a color channel with the displayed color of the role held by the ShipCrew on the data
 * stack. It uses red when there is no crew entry or the role is null, and it runs on one thread.
 */
using Garvetix.Ships.Crew;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType("CrewColor")]
internal class ParticleCrewColor : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Color (Out, Color)")]
	public ParticleDataID ColorOut { get; set; } = ParticleDataID.Allocate("color");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count,
		Rand rand)
	{
		// The success flag is ignored; a missing entry leaves shipCrew null, which the next line
		// turns into red.
		DataStack.TryGetValue<ShipCrew>(out var shipCrew);
		var color = shipCrew?.Soul.Role?.Color.Displayed ?? Halfling.Graphics.Color.Red;

		var colorOut = (Halfling.Graphics.Color*) state.GetParticleData(ColorOut, ParticleDataType.Color) + startIndex;
		for (int i = 0; i < count; i++)
		{
			colorOut[i] = color;
		}
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
