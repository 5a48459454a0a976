using Garvetix.Data;
using Garvetix.Game;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using System;

namespace Garvetix.Ships.Parts.Defenses {
	partial class ArcShieldRules {
		/// <summary>
		/// The quads of the shield's arc, its radius and width, for the sprite.
		/// </summary>
		private GraphicsArray<Quad> CreateArcQuads(ISprite sprite, int segments) {
			return CreateArcQuads(sprite, segments, Radius, Arc);
		}

		/// <summary>
		/// Draws the shield's coverage arc at its place and facing in the space being drawn in (the
		/// ship's), tinted by colorScale.
		/// </summary>
		public void DrawCoverageArc(Vector2 shipLocation, Direction shipDirection, Color colorScale) {
			if (_coverageArcQuads is null) {
				return;
			}
			DrawArcQuads(CoverageArcSprite, _coverageArcQuads, shipLocation, shipDirection, colorScale);
		}

		/// <summary>
		/// Draws the shield's arc over the blueprint of the part, placed at topLeft with the
		/// part's turn and flip; red where the part may not be placed.
		/// </summary>
		public override void DrawBlueprint(PartRules partRules, Vector2 topLeft, float radians, int rot, bool flipX, bool valid, bool isAtCursor,
			Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int?> getToggleMode) {
			if (_blueprintArcQuads is null) {
				return;
			}
			var rulesLocation = (Vector2)partRules.GetSize(0) / 2f + Location;
			var location = topLeft + partRules.GetShipRelativePoint(rulesLocation, IntVector2.Zero, rot, flipX);
			var direction = PartRules.GetShipRelativeDirection(GetTotalRotation(partRules), rot, flipX);
			DrawArcQuads(BlueprintArcSprite, _blueprintArcQuads, location, direction, valid ? Color.White : Color.Red);
		}

		private static void DrawArcQuads(ISprite sprite, GraphicsArray<Quad> quads, Vector2 location, Direction direction, Color color) {
			var gfx = App.Graphics;
			using (gfx.PushTransformMultiply(Matrix.Transform2D(location, direction.Radians, 1f))) {
				gfx.SetToMaterial(sprite);
				gfx.Color = color;
				quads.Draw(gfx, 0, quads.Size);
			}
		}
	}
}
