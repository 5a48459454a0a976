using System;
using System.Collections.Generic;
using Garvetix.Data;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Simulation.Doodads
{
	/// <summary>
	/// A component that manages the placement and removal of <see cref="Doodad"/> objects.
	/// </summary>
	/// <auxdoc Order="4">/simulation/doodads</auxdoc>
	internal class SimDoodadsManager : SimComponent, IReadOnlyCollection<Doodad>, PlanetDoodad.ISimDoodadsManagerMembers
	{
		private readonly List<Doodad> _doodads = new List<Doodad>();
		private readonly Dictionary<ObjectID, Doodad> _doodadsByID = new Dictionary<ObjectID, Doodad>();
		private readonly List<PlanetDoodad.IPlanetRenderer> _planetsToRenderLower = new List<PlanetDoodad.IPlanetRenderer>();
		private readonly List<PlanetDoodad.IPlanetRenderer> _planetsToRenderUpper = new List<PlanetDoodad.IPlanetRenderer>();
		private readonly List<IAvoidableDoodad> _avoidableDoodads = new List<IAvoidableDoodad>();
		private readonly List<IMinimapDoodad> _minimapDoodads = new List<IMinimapDoodad>();

		/// <summary>
		/// Creates a new <see cref="SimDoodadsManager"/> instance.
		/// </summary>
		public SimDoodadsManager(SimRoot sim) : base(sim)
		{
			sim.Components.Add(this);
			// Planets are drawn in two passes at fixed draw orders, -1060 for the lower layer and
			// 5040 for the upper, so other scene content can fall between them.
			sim.Components.Add(new CustomDrawProxy(
				-1060,
				(_, _, _, _) =>
				{
					DrawPlanets(_planetsToRenderLower);
				}
			));
			sim.Components.Add(new CustomDrawProxy(
				5040,
				(_, _, _, _) =>
				{
					DrawPlanets(_planetsToRenderUpper);
				}
			));
		}


	#region Internals
	#region GetIntegrityHash

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			// The count is hashed before the elements so that lists differing only in length give
			// different hashes. Iteration follows insertion order, so both sides must add doodads
			// in the same order.
			_doodads.Count.GetIntegrityHash(iHash);
			for (int i = 0; i < _doodads.Count; i++)
			{
				_doodads[i].GetIntegrityHash(iHash);
			}
		}

	#endregion
	#region Serialization

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			writer.Write(_doodads);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			// Null entries in the stored array are skipped. Loaded doodads are appended through
			// Add, so the events fire and the ID map is rebuilt; doodads already present are not
			// cleared first.
			var newDoodads = reader.Read<Doodad[]>();
			foreach (var doodad in newDoodads)
			{
				if (doodad != null)
				{
					Add(doodad);
				}
			}
		}

	#endregion
	#endregion
	#region Public API
	#region Adding/Removing Doodads

		/// <summary>
		/// Fired just before a doodad is about to be added.
		/// </summary>
		public event Action<Doodad>? Adding;

		/// <summary>
		/// Fired after a doodad has been added.
		/// </summary>
		public event Action<Doodad>? Added;

		/// <summary>
		/// Fired just before a doodad is about to be removed.
		/// </summary>
		public event Action<Doodad>? Removing;

		/// <summary>
		/// Fired after a doodad has been removed.
		/// </summary>
		public event Action<Doodad>? Removed;

		/// <summary>
		/// Adds a doodad to this scene.
		/// </summary>
		/// <param name="doodad">The doodad to add.</param>
		/// <exception cref="ArgumentNullException"><paramref name="doodad"/> is <b>null</b>.</exception>
		/// <exception cref="InvalidOperationException">The specified doodad is already part of another scene.</exception>
		public void Add(Doodad doodad)
		{
			if (doodad == null)
				throw new ArgumentNullException(nameof(doodad));
			// A non-null Root means the doodad already belongs to a scene. Re-adding one that is
			// already in this scene is rejected as well.
			if (doodad.Root != null)
				throw new InvalidOperationException("The specified doodad is already part of another scene.");

			// Adding fires before the doodad is parented or listed, so handlers still see it
			// outside the scene.
			Adding?.Invoke(doodad);

			doodad.Parent = Sim;
			_doodads.Add(doodad);
			// Throws on a duplicate UniqueID after the doodad is already parented and in _doodads,
			// so the list and the ID map would then disagree.
			_doodadsByID.Add(doodad.UniqueID, doodad);

			Added?.Invoke(doodad);
		}

		/// <summary>
		/// Removes a doodad from this scene.
		/// </summary>
		/// <param name="doodad">The doodad to remove.</param>
		/// <exception cref="ArgumentNullException"><paramref name="doodad"/> is <c>null</c>.</exception>
		/// <exception cref="InvalidOperationException">The specified doodad is not part of this scene.</exception>
		public void Remove(Doodad doodad, bool dispose)
		{
			if (doodad == null)
				throw new ArgumentNullException(nameof(doodad));
			// Only doodads whose Root is this sim can be removed. A doodad that was never added,
			// or was already removed, throws.
			if (doodad.Root != Sim)
				throw new InvalidOperationException("The specified doodad is not part of this scene.");

			Removing?.Invoke(doodad);
			_doodads.Remove(doodad);
			_doodadsByID.Remove(doodad.UniqueID);
			// Parent is cleared before disposal, and Removed fires after disposal, so Removed
			// handlers may receive a disposed doodad.
			doodad.Parent = null;
			if (dispose)
			{
				doodad.Dispose();
			}
			Removed?.Invoke(doodad);
		}

	#endregion
	#region Avoidable Doodad tracking

		/// <summary>
		/// These lists are kept apart from _doodads and allow duplicates. Remove drops only the
		/// first match, so each add needs a matching remove.
		/// </summary>
		public void AddAvoidableDoodad(IAvoidableDoodad doodad)
		{
			_avoidableDoodads.Add(doodad);
		}

		public void RemoveAvoidableDoodad(IAvoidableDoodad doodad)
		{
			_avoidableDoodads.Remove(doodad);
		}

	#endregion
	#region Minimap Doodad tracking

		public void AddMinimapDoodad(IMinimapDoodad doodad)
		{
			_minimapDoodads.Add(doodad);
		}

		public void RemoveMinimapDoodad(IMinimapDoodad doodad)
		{
			_minimapDoodads.Remove(doodad);
		}

	#endregion
	#region Doodad tracking

		/// <summary>
		/// Gets the number of doodads currently in this scene.
		/// </summary>
		public int Count
			=> _doodads.Count;

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			=> _doodads.GetEnumerator();

		/// <inheritdoc cref="List{Doodad}.GetEnumerator"/>
		public IEnumerator<Doodad> GetEnumerator()
			=> _doodads.GetEnumerator();

		/// <summary>
		/// Gets the doodad in this scene with the specified ID.
		/// </summary>
		/// <param name="id">The ID of the doodad to get.</param>
		/// <returns>The doodad with the specified ID, or <b>null</b> if no such doodad exists.</returns>
		public Doodad? this[ObjectID id]
		{
			get
			{
				_doodadsByID.TryGetValue(id, out var doodad);
				return doodad;
			}
		}

		public IReadOnlyList<IAvoidableDoodad> AvoidableDoodads => _avoidableDoodads;

		public IReadOnlyList<IMinimapDoodad> MinimapDoodads => _minimapDoodads;

		public bool ShouldAvoidLocation(Vector2 loc, HashSet<ID<IAvoidableDoodad>>? tags, float buffer = 0)
		{
			// A null tag set means nothing is avoided. An empty set still checks every avoidable
			// doodad against MatchesTags.
			if (tags == null)
				return false;
			for (int i = 0; i < _avoidableDoodads.Count; i++)
			{
				var doodad = _avoidableDoodads[i];
				if (doodad.MatchesTags(tags))
				{
					// Inflate(buffer) widens each circle, so with buffer 10 a point 10 units
					// outside the circle's edge still counts as inside.
					var circle = doodad.WorldCircle.Inflate(buffer);
					if (circle.Contains(loc))
						return true;
				}
			}

			return false;
		}

	#endregion
	#region Planet renderer management

		void PlanetDoodad.ISimDoodadsManagerMembers.QueuePlanetRender(PlanetDoodad.IPlanetRenderer planet, PlanetDoodadRules.PlanetRenderStage stage)
		{
			switch (stage)
			{
				case PlanetDoodadRules.PlanetRenderStage.Lower:
					_planetsToRenderLower.Add(planet);
					break;
				case PlanetDoodadRules.PlanetRenderStage.Upper:
					_planetsToRenderUpper.Add(planet);
					break;
				default:
					// Only the Lower and Upper stages are valid. Any other value throws.
					throw new ArgumentOutOfRangeException(nameof(stage), stage, null);
			}
		}

		private static void DrawPlanets(List<PlanetDoodad.IPlanetRenderer> planets)
		{
			// Sort uses the renderers' own comparison to fix draw order within a layer. The list
			// is cleared after drawing, so a planet must queue itself again every frame to stay
			// visible.
			planets.Sort();
			for (int i = 0; i < planets.Count; i++)
			{
				planets[i].Draw();
			}
			planets.Clear();
		}

	#endregion
	#endregion
	}
}
