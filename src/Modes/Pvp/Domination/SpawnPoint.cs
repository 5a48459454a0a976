using Garvetix.Game;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Modes.Pvp.Domination
{
	/// <summary>
	/// A team's spawn area on a domination map: ships of the team appear in its circle facing
	/// SpawnOrientation, the team always sees its sight circle, and enemies inside the circle take
	/// damage.
	/// </summary>
	internal class SpawnPoint : SceneComponent
	{
		public SpawnPointRules Rules { get; }

		public Vector2 Location { get; }

		/// <summary>
		/// The direction that ships spawned here face, toward the map center.
		/// </summary>
		public Direction SpawnOrientation { get; }

		public int Team { get; }

		public Circle Circle => new Circle(Location, Rules.Radius);

		public Circle SightCircle => new Circle(Location, Rules.SightRadius);

		public SimRoot Sim => RootNode as SimRoot;

		public GameRoot Game => Sim?.Game;

		public DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;

		public SpawnPoint(SpawnPointRules rules, Vector2 location, Direction spawnOrientation, int team)
		{
			Rules = rules ?? throw new System.ArgumentNullException(nameof(rules));
			Location = location;
			SpawnOrientation = spawnOrientation;
			Team = team;

			// Drawn below the capture points, on the same layer.
			RenderBucket = -1040;
			RenderLayer = 4;
		}

		public void DrawForMinimap(float pixelScale)
		{
			DrawCircle(Rules.MinimapThicknessScale * pixelScale);
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			DrawCircle(camera.Node.WorldUniformScale);
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			return Circle.BoundingRect;
		}

		/// <summary>
		/// The ring lies inside the spawn circle in the team's colour; its thickness is scaled so
		/// it keeps the same width on screen.
		/// </summary>
		void DrawCircle(float thicknessScale)
		{
			CircleRenderer circle = Rules.Circle;
			float thickness = circle.Thickness;
			float innerRadius = circle.InnerRadius;

			circle.Thickness = thickness * thicknessScale;
			circle.InnerRadius = Rules.Radius - circle.Thickness;
			circle.Draw(App.Graphics, Location, GameMode.GetTeamUIColor(Team));

			circle.Thickness = thickness;
			circle.InnerRadius = innerRadius;
		}
	}
}
