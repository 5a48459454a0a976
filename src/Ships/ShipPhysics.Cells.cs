using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;
using MathRect = Halfling.Geometry.Rect;

namespace Garvetix.Ships;

internal partial class ShipPhysics
{
	/// <summary>
	/// A cell still pending just leaves the queue. A cell already in a fixture takes that whole
	/// fixture down (it is destroyed on the next flush) and sends the fixture's other cells back to
	/// the queue, so they are rebuilt without it.
	/// </summary>
	private void RemoveCell(IntVector2 cell)
	{
		if (_newCells.Remove(cell))
			return;
		if (!_fixturesByCell.TryGetValue(cell, out CellsFixtureInfo fixtureInfo))
			return;

		foreach (IntVector2 c in fixtureInfo.Rect)
		{
			_fixturesByCell.Remove(c);
			if (c != cell)
				_newCells.Add(c, (fixtureInfo.Density, fixtureInfo.Fixture.CollisionCategories));
		}
		_fixturesToDestroy.Add(fixtureInfo);
		_updatedFixtures = true;
		SetFixedUpdatingEnabled(enabled: true);
	}

	/// <summary>
	/// Puts the pending custom fixtures on the body, then builds the pending cells into rectangle
	/// fixtures: from each cell a rect grows right, then down, over pending cells of the same
	/// density and categories (up to the size caps). A rect that lines up with an existing fixture
	/// has that fixture's cells taken back into the queue (CombineWithExistingFixture), so they
	/// are built again together. The body's mass is reset once anything changed.
	/// </summary>
	private void ProcessUpdatedParts()
	{
		foreach (Fixture fixture in _newCustomFixtures)
		{
			Body.Add(fixture);
			FixtureAdded?.Invoke(this, fixture);
			_updatedFixtures = true;
		}
		_newCustomFixtures.Clear();

		while (_newCells.Count > 0)
		{
			// The smallest cell first, so the same cells always build the same fixtures.
			IntVector2 start = default;
			bool first = true;
			foreach (IntVector2 c in _newCells.Keys)
			{
				if (first || c.Y < start.Y || (c.Y == start.Y && c.X < start.X))
					start = c;
				first = false;
			}
			var (density, categories) = _newCells[start];
			bool _Matches(IntVector2 c) => _newCells.TryGetValue(c, out var v) && v.Density.Equals(density) && v.CollisionCategories == categories;

			int width = 1;
			while (width < MAX_FIXTURE_WIDTH && _Matches(new IntVector2(start.X + width, start.Y)))
				width++;
			int height = 1;
			while (height < MAX_FIXTURE_HEIGHT)
			{
				bool rowMatches = true;
				for (int x = 0; x < width && rowMatches; x++)
					rowMatches = _Matches(new IntVector2(start.X + x, start.Y + height));
				if (!rowMatches)
					break;
				height++;
			}
			var rect = new IntRect(start.X, start.Y, width, height);

			if (CombineWithExistingFixture(rect, density, categories))
				continue;

			foreach (IntVector2 c in rect)
				_newCells.Remove(c);

			var vertices = new Vertices
			{
				new System.Numerics.Vector2(rect.Left, rect.Top),
				new System.Numerics.Vector2(rect.Right, rect.Top),
				new System.Numerics.Vector2(rect.Right, rect.Bottom),
				new System.Numerics.Vector2(rect.Left, rect.Bottom),
			};
			var newFixture = new Fixture(new PolygonShape(vertices, density));
			newFixture.CollisionCategories = categories;
			newFixture.Restitution = Rules.Restitution;
			var fixtureInfo = new CellsFixtureInfo(rect, density, newFixture);
			newFixture.UserData = fixtureInfo;
			fixtureInfo.TreeKey = _fixtureTree.AddGetKey(fixtureInfo, (MathRect)rect);
			foreach (IntVector2 c in rect)
				_fixturesByCell.Add(c, fixtureInfo);
			Body.Add(newFixture);
			FixtureAdded?.Invoke(this, newFixture);
			_updatedFixtures = true;
		}

		if (_updatedFixtures)
		{
			Body.ResetMassData();
			_updatedFixtures = false;
		}
	}

	private partial class CellsFixtureInfo
	{
		/// <summary>
		/// The part on the cell of this fixture nearest to the point (in ship space).
		/// </summary>
		public override Part GetContactPart(Halfling.Geometry.Vector2 shipPoint, Ship ship)
		{
			int x = Halfling.Mathx.Clamp((int)Halfling.Mathx.Floor(shipPoint.X), Rect.Left, Rect.Right - 1);
			int y = Halfling.Mathx.Clamp((int)Halfling.Mathx.Floor(shipPoint.Y), Rect.Top, Rect.Bottom - 1);
			return ship.Parts[new IntVector2(x, y), PartRectType.Normal];
		}
	}
}
