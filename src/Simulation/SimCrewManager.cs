using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Scene2D;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation;

/// <summary>
/// The crew of a simulation as a whole: keeps the crew floating in space, finds them by place,
/// and finds any crew member's soul by its ID, whether in space or assigned to a ship. Crew aboard
/// ships are kept by their ship's crew manager.
/// </summary>
internal class SimCrewManager : SimComponent
{
	private readonly SceneNode _spaceCrewParent = new("Space Crew");
	private readonly List<SpaceCrew> _inSpace = new();

	/// <summary>
	/// The crew floating in space, in the order they went there.
	/// </summary>
	public IReadOnlyList<SpaceCrew> InSpace => _inSpace;

	/// <summary>
	/// The soul with the given ID, in space or assigned to a ship of this simulation; null when
	/// there is none.
	/// </summary>
	public CrewSoul? this[ObjectID id]
	{
		get
		{
			for (int i = 0; i < _inSpace.Count; i++)
			{
				if (_inSpace[i].Soul.UniqueID == id)
					return _inSpace[i].Soul;
			}
			for (int i = 0; i < Sim.Ships.Count; i++)
			{
				foreach (CrewSoul soul in Sim.Ships[i].Crew.Assigned)
				{
					if (soul.UniqueID == id)
						return soul;
				}
			}
			return null;
		}
	}

	public SimCrewManager(SimRoot sim)
		: base(sim)
	{
		sim.Components.Add(this);
		sim.Children.Add(_spaceCrewParent);
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_inSpace.Count.GetIntegrityHash(iHash);
		for (int i = 0; i < _inSpace.Count; i++)
			_inSpace[i].GetIntegrityHash(iHash);
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer is null)
			throw new ArgumentNullException(nameof(writer));
		writer.WriteToPath("InSpace", _inSpace);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader is null)
			throw new ArgumentNullException(nameof(reader));
		if (reader.HasValueAt("InSpace"))
		{
			foreach (var crew in reader.ReadFromPath<List<SpaceCrew>>("InSpace"))
				AddSpaceCrew(crew, false);
		}
	}

	/// <summary>
	/// Puts a crew member into space. A crew member stays in <see cref="InSpace"/> until it leaves
	/// the scene (boards a ship, dies, is deleted).
	/// </summary>
	/// <param name="keepWorldTransform">Keeps where the crew member is in the world (one leaving a
	/// ship); otherwise its location and rotation are taken as world values.</param>
	public void AddSpaceCrew(SpaceCrew crew, bool keepWorldTransform)
	{
		if (crew is null)
			throw new ArgumentNullException(nameof(crew));
		if (crew.Root == Sim)
			throw new InvalidOperationException("The specified crew member is already in this simulation.");

		Vector2 worldLoc = crew.WorldLocation;
		Direction worldRot = crew.WorldRotation;
		crew.Parent = _spaceCrewParent;
		if (keepWorldTransform)
		{
			crew.WorldLocation = worldLoc;
			crew.WorldRotation = worldRot;
		}
		_inSpace.Add(crew);
		crew.Unrooting += OnSpaceCrewUnrooting;
	}

	private void OnSpaceCrewUnrooting(object? sender, RootEventArgs e)
	{
		var crew = (SpaceCrew)sender!;
		crew.Unrooting -= OnSpaceCrewUnrooting;
		_inSpace.Remove(crew);
	}

	/// <summary>
	/// The crew in space whose circle, where they are drawn, contains the world point.
	/// </summary>
	public void FindSpaceCrewIntersectingWith(Vector2 worldPoint, ICollection<SpaceCrew> found, Predicate<SpaceCrew>? condition = null)
	{
		if (found is null)
			throw new ArgumentNullException(nameof(found));

		for (int i = 0; i < _inSpace.Count; i++)
		{
			var crew = _inSpace[i];
			if (crew.WorldCircle.Contains(worldPoint) && (condition == null || condition(crew)))
				found.Add(crew);
		}
	}

	/// <summary>
	/// The crew in space whose circle, where they are drawn, touches the world shape.
	/// </summary>
	public void FindSpaceCrewIntersectingWith(IBounded2DShape worldShape, ICollection<SpaceCrew> found, Predicate<SpaceCrew>? condition = null)
	{
		if (worldShape is null)
			throw new ArgumentNullException(nameof(worldShape));
		if (found is null)
			throw new ArgumentNullException(nameof(found));

		for (int i = 0; i < _inSpace.Count; i++)
		{
			var crew = _inSpace[i];
			var circle = crew.WorldCircle;
			if (((IShapeMethods<Circle>)worldShape).IntersectsWith(circle) && (condition == null || condition(crew)))
				found.Add(crew);
		}
	}

	/// <summary>
	/// The crew in space whose circle touches the world shape, taken where the simulation has them
	/// rather than where they are drawn, so every player finds the same crew in the same order.
	/// </summary>
	public void DetFindSpaceCrewIntersectingWith(IBounded2DShape worldShape, ICollection<SpaceCrew> found, Predicate<SpaceCrew>? condition = null)
	{
		if (worldShape is null)
			throw new ArgumentNullException(nameof(worldShape));
		if (found is null)
			throw new ArgumentNullException(nameof(found));

		for (int i = 0; i < _inSpace.Count; i++)
		{
			var crew = _inSpace[i];
			if (DetIntersects(worldShape, crew) && (condition == null || condition(crew)))
				found.Add(crew);
		}
	}

	/// <summary>
	/// Whether any crew in space touches the world shape, as <see cref="DetFindSpaceCrewIntersectingWith"/>
	/// finds them.
	/// </summary>
	public bool DetHasSpaceCrewIntersectingWith(IBounded2DShape worldShape, Predicate<SpaceCrew>? condition = null)
	{
		if (worldShape is null)
			throw new ArgumentNullException(nameof(worldShape));

		for (int i = 0; i < _inSpace.Count; i++)
		{
			var crew = _inSpace[i];
			if (DetIntersects(worldShape, crew) && (condition == null || condition(crew)))
				return true;
		}
		return false;
	}

	private static bool DetIntersects(IBounded2DShape worldShape, SpaceCrew crew)
	{
		var circle = new Circle(crew.DetWorldLocation, crew.WorldCircle.Radius);
		return ((IShapeMethods<Circle>)worldShape).IntersectsWith(circle);
	}
}
