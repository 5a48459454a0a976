/*
 * Turns the base widget's mouse-down state and the UI click into a drag sequence for a scene
 * object. Input saves the world mouse position on the press, reports later frames as drags from
 * it, and ends the drag once released. DrawUnderlays draws the drag underlay only while a start
 * point is stored. Subclasses override the empty hooks.
 */
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects
{
	/// <summary>
	/// For draggable things that are in the scene, like blocks and jets.
	/// </summary>
	internal abstract class DraggableSOSWidget<TObj> : SOSWidget<TObj>
		where TObj : ISelectableSimObject
	{
		/// <summary>
		/// Null whenever no drag is in progress; set on press, cleared on end.
		/// </summary>
		private Vector2? _startWorldMouseLoc;



		protected DraggableSOSWidget(
			SelectObjectsState state, SOSWidgetRules rules, TObj obj)
		: base(state, rules, obj)
		{

		}

		public override bool Input(
			float pixelToWorldScale, Vector2 worldMouseLoc, bool alreadyReacted)
		{
			bool stuffHappened = base.Input(
				pixelToWorldScale, worldMouseLoc, alreadyReacted);

			if (_isMouseDown)
			{
				if (Inputs.General.UIClick.WasPressed)
				{
					_startWorldMouseLoc = worldMouseLoc;
					OnStartDragging(worldMouseLoc);
				}
				else
				{
					// With no press seen here there is no start point, so no drag is reported.
					if (_startWorldMouseLoc.HasValue)
						OnDragging(_startWorldMouseLoc.Value, worldMouseLoc);
				}
			}
			else
			{
				// Ending needs both the widget not mouse-down and the click released.
				if (_startWorldMouseLoc.HasValue && !(bool)Inputs.General.UIClick)
				{
					OnEndDragging(_startWorldMouseLoc.Value, worldMouseLoc);
					_startWorldMouseLoc = null;
				}
			}

			return stuffHappened;
		}

		public override void DrawUnderlays(
			float pixelToWorldScale, Vector2 worldMouseLoc)
		{
			base.DrawUnderlays(pixelToWorldScale, worldMouseLoc);

			if (_startWorldMouseLoc.HasValue)
			{
				DrawDragUnderlay(
					pixelToWorldScale, _startWorldMouseLoc.Value, worldMouseLoc);
			}
		}



		protected virtual void OnStartDragging(Vector2 worldMouseLoc) { }
		protected virtual void OnDragging(
			Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc) { }
		protected virtual void OnEndDragging(
			Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc) { }
		protected virtual void DrawDragUnderlay(
			float pixelToWorldScale,
			Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc) { }
	}
}
