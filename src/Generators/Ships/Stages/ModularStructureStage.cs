/*
 * Grows a structure from the origin by chaining randomly chosen modules, drawn by their
 * RandomWeight. A set of open build points starts with one centre point. Each step removes a
 * random point and picks a module that accepts that point's direction. The module emits its
 * structure and reports new build points, which join the set. The loop stops after the drawn
 * module count or when no open points remain.
 */
using Garvetix.Generators.Ships.Stages.Structural;
using Garvetix.Ships;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling.Collections;
using Halfling.Geometry;

namespace Garvetix.Generators.Ships.Stages
{
	internal class ModularStructureStage : GeneratorStage
	{
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(1, 20, HasSlider = true, SliderInterval = 1)]
		public int MinModules = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(1, 20, HasSlider = true, SliderInterval = 1)]
		public int MaxModules = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable(ElementsPolymorphic = true)]
		public StructureModule[] Modules = Array.Empty<StructureModule>();

		public ModularStructureStage() { }

		[GenericConstructor]
		protected ModularStructureStage(GenericSerialReader reader)
			: base(reader)
		{ }
		
		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			int numModules = rand.SafeRange(MinModules, MaxModules);

			// Null entries in Modules are skipped. If the array is empty or every entry is null,
			// the stage yields nothing.
			var modules = new FloatRouletteWheel<StructureModule>();
			foreach (var module in Modules.Where(m => m != null))
				modules.Add(module, module.RandomWeight);
			if (!Modules.Any(m => m != null))
				yield break;

			var buildPoints = new OrderedSet<BuildPoint>
			{
				new BuildPoint(IntVector2.Zero, BuildPointDirection.Center),
			};
			
			for (int i = 0; i < numModules && buildPoints.Count > 0; i++)
			{
				// The chosen point is removed before use, so each open point is consumed at most
				// once.
				var buildPoint = buildPoints[rand.Int32(0, buildPoints.Count - 1)];
				buildPoints.Remove(buildPoint);

				StructureModule module = GetRandomModule(modules, buildPoint.Direction, rand);

				var newBuildPoints = new List<BuildPoint>();
				// GenerateStructure is handed the list for new points. Those points join the open
				// set only when the caller resumes the iteration after this yield.
				yield return module.GenerateStructure(currentShip, buildPoint, newBuildPoints, rand).ToMultiple();

				buildPoints.AddMany(newBuildPoints);
			}
		}

		/// <summary>
		/// Draws from the weighted wheel until a module allows the given direction. There is no
		/// retry limit, so the loop does not return if no module in the wheel allows it.
		/// </summary>
		private static StructureModule GetRandomModule(FloatRouletteWheel<StructureModule> modules, BuildPointDirection fromDirection, Rand rand)
		{
			StructureModule module;
			do
			{
				module = modules.PickRandom(rand).Object;
			}
			while (!module.AllowsFromDirection(fromDirection));
			return module;
		}
	}
}
