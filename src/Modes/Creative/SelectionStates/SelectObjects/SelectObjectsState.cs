using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Dialogs;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects
{
	/// <summary>
	/// Creative mode's select objects tool. A click picks the ship or object (planet, point of
	/// interest) under the cursor, a drag picks everything in the dragged box; with the append
	/// selection input held, objects are added or taken out instead. Each selected object shows
	/// handles: drag the mover to move every selected object, the rotator to turn the object, the
	/// scaler to resize it, and click the config handle to open its settings. The delete input
	/// removes the selected objects. Changes go through the network input queue.
	/// </summary>
	internal class SelectObjectsState : BaseSelectionState
	{
		/// <summary>
		/// A handle shown beside a selected object (see SOSWidget).
		/// </summary>
		internal interface IWidget
		{
			ISelectableSimObject Object { get; }

			bool Input(float pixelToWorldScale, Vector2 worldMouseLoc, bool alreadyReacted);

			void DrawUnderlays(float pixelToWorldScale, Vector2 worldMouseLoc);

			void DrawOverlays(float pixelToWorldScale, Vector2 worldMouseLoc);
		}

		/// <summary>
		/// A press that moves less than this many screen pixels before its release is a click
		/// rather than a box.
		/// </summary>
		const float BoxMinPixels = 4f;

		readonly List<ISelectableSimObject> _selected = new List<ISelectableSimObject>();
		readonly List<IWidget> _widgets = new List<IWidget>();
		readonly List<ISelectableSimObject> _tentative = new List<ISelectableSimObject>();
		Vector2? _pressWorldLoc;
		bool _isBoxSelecting;

		public CreativeModeRules Rules => GameApp.Rules.CreativeMode;

		public IReadOnlyList<ISelectableSimObject> SelectedObjects => _selected;

		public SelectObjectsState(GameRoot game)
			: base(game)
		{
		}

		public bool IsObjectSelected(ISelectableSimObject obj) => _selected.Contains(obj);

		/// <summary>
		/// Selects an object; without append, the object becomes the only one selected.
		/// </summary>
		public void SelectObject(ISelectableSimObject obj, bool append = false)
		{
			if (!append)
				_selected.Clear();
			if (!_selected.Contains(obj))
				_selected.Add(obj);
			RebuildWidgets();
		}

		public void DeselectObject(ISelectableSimObject obj)
		{
			if (_selected.Remove(obj))
				RebuildWidgets();
		}

		public void ClearSelection()
		{
			if (_selected.Count == 0)
				return;
			_selected.Clear();
			RebuildWidgets();
		}

		public override void OnDeselected()
		{
			_pressWorldLoc = null;
			_isBoxSelecting = false;
			_tentative.Clear();
			ClearSelection();
		}

		/// <summary>
		/// Right click first drops the selection, then the tool.
		/// </summary>
		public override bool TryReset()
		{
			if (_selected.Count == 0)
				return false;
			ClearSelection();
			return true;
		}

		public override bool ClearOnRightClick => true;

		public override void Input()
		{
			Game.Cursor = Rules.Gui.SelectObjectsCursor;

			// Objects removed from the simulation (destroyed, deleted by another player, left by a
			// jump) drop out of the selection.
			if (_selected.RemoveAll(o => !IsInSim(o)) > 0)
				RebuildWidgets();

			float pixelToWorld = Sim.PixelToWorldScale;
			Vector2 mouse = Sim.WorldMouseLoc;

			// Widgets are in front of the objects, the last added on top.
			bool reacted = false;
			for (int i = _widgets.Count - 1; i >= 0; i--)
			{
				if (_widgets[i].Input(pixelToWorld, mouse, reacted))
					reacted = true;
			}

			if (!reacted)
				InputSelection(pixelToWorld, mouse);
			else
				_pressWorldLoc = null;

			if (Inputs.CreativeMode.Delete.WasPressed && _selected.Count > 0)
				DeleteSelected();
		}

		public override void NoInput()
		{
			_pressWorldLoc = null;
			_isBoxSelecting = false;
			_tentative.Clear();
		}

		void InputSelection(float pixelToWorld, Vector2 mouse)
		{
			if (Inputs.General.UIClick.WasPressed)
			{
				_pressWorldLoc = mouse;
				_isBoxSelecting = false;
			}

			if (_pressWorldLoc is not { } start)
				return;

			if (!_isBoxSelecting && start.DistanceTo(mouse) > BoxMinPixels * pixelToWorld)
				_isBoxSelecting = true;

			if (_isBoxSelecting)
			{
				_tentative.Clear();
				FindObjectsIn(GetBox(start, mouse), _tentative);
			}

			if (!Inputs.General.UIClick.WasReleased && (bool)Inputs.General.UIClick)
				return;

			bool append = (bool)Inputs.Game.AppendSelection;
			if (_isBoxSelecting)
			{
				if (!append)
					_selected.Clear();
				foreach (var obj in _tentative)
				{
					if (!_selected.Contains(obj))
						_selected.Add(obj);
				}
			}
			else
			{
				var obj = FindObjectAt(mouse, pixelToWorld);
				if (append)
				{
					if (obj != null && !_selected.Remove(obj))
						_selected.Add(obj);
				}
				else
				{
					_selected.Clear();
					if (obj != null)
						_selected.Add(obj);
				}
			}

			_tentative.Clear();
			_pressWorldLoc = null;
			_isBoxSelecting = false;
			RebuildWidgets();
		}

		static RotRect GetBox(Vector2 a, Vector2 b) => new RotRect(Rect.BoundPoints(a, b), Direction.Zero);

		/// <summary>
		/// The object under a point: a ship first, then the other selectable objects, the last drawn
		/// first.
		/// </summary>
		ISelectableSimObject? FindObjectAt(Vector2 worldLoc, float pixelToWorld)
		{
			var ship = Sim.Ships.FindUnderPoint(worldLoc);
			if (ship != null)
				return ship;

			var pick = RotRect.CenteredOn(worldLoc, new Vector2(pixelToWorld, pixelToWorld), Direction.Zero);
			return Sim.Doodads.OfType<ISelectableSimObject>().LastOrDefault(d => d.IntersectsWith(pick));
		}

		void FindObjectsIn(RotRect box, List<ISelectableSimObject> found)
		{
			foreach (var ship in Sim.Ships)
			{
				if (((ISelectableSimObject)ship).IntersectsWith(box))
					found.Add(ship);
			}
			foreach (var doodad in Sim.Doodads.OfType<ISelectableSimObject>())
			{
				if (doodad.IntersectsWith(box))
					found.Add(doodad);
			}
		}

		bool IsInSim(ISelectableSimObject obj) => obj is SimObject so && so.Root == Sim;

		/// <summary>
		/// One set of handles per selected object: the mover, rotator and scaler for objects that
		/// can move, turn and scale, and the config handle for objects that have settings.
		/// </summary>
		void RebuildWidgets()
		{
			_widgets.Clear();
			foreach (var obj in _selected)
			{
				if (obj is ITransformableSimObject t)
				{
					if (t.CanMove)
						_widgets.Add(new MoverWidget(this, Rules.Gui.ObjectMoverWidget, t));
					if (t.CanRotate)
						_widgets.Add(new RotatorWidget(this, Rules.Gui.ObjectRotatorWidget, t));
					if (t.CanScale)
						_widgets.Add(new ScalerWidget(this, Rules.Gui.ObjectScalerWidget, t));
				}
				if (obj is IConfigurableSimObject)
					_widgets.Add(new ConfigWidget(this, Rules.Gui.ObjectConfigWidget, obj));
			}
		}

		async void DeleteSelected()
		{
			var toDelete = _selected.OfType<IDeletableSimObject>().ToList();
			if (toDelete.Count == 0)
				return;

			if (!(bool)Inputs.General.SuppressConfirmation)
			{
				var resp = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ConfirmRemoveObject"), Strings.GetText("CreativeMode/RemoveObjectOkay"));
				if (resp != TwoButtonDialog.DialogResponse.Option1)
					return;
			}
			Game.NetManager.EnqueueInput(new MPDeleteObjectsInput(toDelete));
		}

		/// <summary>
		/// Sends new world transforms for objects, turned into each object's local space here so
		/// that every peer applies the same values.
		/// </summary>
		internal void SendTransforms(IEnumerable<(ITransformableSimObject Object, Vector2 Center, Direction Rotation, float Scale)> transforms)
		{
			var input = new MPTransformObjectsInput();
			foreach (var (obj, center, rot, scale) in transforms)
			{
				if (obj is not SimObject simObj)
					continue;
				obj.GetLocalTransform(center, rot, scale, out var localCenter, out var localRot, out var localScale);
				input.Objects.Add((simObj, localCenter, localRot, localScale));
			}
			if (!input.IsEmpty)
				Game.NetManager.EnqueueInput(input);
		}

		public override void DrawUnderlay()
		{
			float pixelToWorld = Sim.PixelToWorldScale;
			foreach (var w in _widgets)
				w.DrawUnderlays(pixelToWorld, Sim.WorldMouseLoc);
		}

		public override void DrawOverlay()
		{
			foreach (var obj in _tentative)
			{
				if (!_selected.Contains(obj))
					Rules.Gui.TentativeSelectedObjectNineSlice.Draw(obj.SelectionRect, Color.White);
			}
			foreach (var obj in _selected)
				Rules.Gui.SelectedObjectNineSlice.Draw(obj.SelectionRect, Color.White);

			if (_isBoxSelecting && _pressWorldLoc is { } start)
			{
				var box = Rect.BoundPoints(start, Sim.WorldMouseLoc);
				DrawRect(box, Color.White, new Color(1f, 1f, 1f, 0.1f));
			}

			float pixelToWorld = Sim.PixelToWorldScale;
			foreach (var w in _widgets)
				w.DrawOverlays(pixelToWorld, Sim.WorldMouseLoc);
		}

		/// <summary>
		/// Drag to move every selected object that can move by the same offset.
		/// </summary>
		sealed class MoverWidget : DraggableSOSWidget<ITransformableSimObject>
		{
			public MoverWidget(SelectObjectsState state, SOSWidgetRules rules, ITransformableSimObject obj)
				: base(state, rules, obj)
			{
			}

			protected override Vector2 GetWorldAnchor(float pixelToWorldScale) => Object.WorldCenter;

			IEnumerable<ITransformableSimObject> Moved =>
				_state._selected.OfType<ITransformableSimObject>().Where(o => o.CanMove);

			protected override void DrawDragUnderlay(float pixelToWorldScale, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
			{
				Vector2 offset = curWorldMouseLoc - startWorldMouseLoc;
				foreach (var obj in Moved)
					obj.DrawGhost(obj.WorldCenter + offset, obj.WorldRotation, obj.WorldScale, _state.Rules.Gui.ObjectGhostColor);
			}

			protected override void OnEndDragging(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
			{
				Vector2 offset = curWorldMouseLoc - startWorldMouseLoc;
				if (offset == Vector2.Zero)
					return;
				_state.SendTransforms(Moved.Select(o => (o, o.WorldCenter + offset, o.WorldRotation, o.WorldScale)).ToList());
			}
		}

		/// <summary>
		/// Sits above the object; drag it around the object's centre to turn the object.
		/// </summary>
		sealed class RotatorWidget : DraggableSOSWidget<ITransformableSimObject>
		{
			public RotatorWidget(SelectObjectsState state, SOSWidgetRules rules, ITransformableSimObject obj)
				: base(state, rules, obj)
			{
			}

			protected override Vector2 GetWorldAnchor(float pixelToWorldScale)
			{
				RotRect rr = Object.SelectionRect;
				return Object.WorldCenter + new Vector2(0f, -rr.Size.Y / 2f).RotateAroundOrigin(rr.Rotation.Radians);
			}

			Direction GetRotation(Vector2 start, Vector2 cur)
			{
				Vector2 center = Object.WorldCenter;
				return Object.WorldRotation + (center.DirectionTo(ref cur) - center.DirectionTo(ref start));
			}

			protected override void DrawDragUnderlay(float pixelToWorldScale, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
			{
				Object.DrawGhost(Object.WorldCenter, GetRotation(startWorldMouseLoc, curWorldMouseLoc), Object.WorldScale, _state.Rules.Gui.ObjectGhostColor);
			}

			protected override void OnEndDragging(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
			{
				if (startWorldMouseLoc == curWorldMouseLoc)
					return;
				_state.SendTransforms(new[] { (Object, Object.WorldCenter, GetRotation(startWorldMouseLoc, curWorldMouseLoc), Object.WorldScale) });
			}
		}

		/// <summary>
		/// Sits at a corner of the object; drag it away from or towards the centre to grow or
		/// shrink the object, within its scale limits.
		/// </summary>
		sealed class ScalerWidget : DraggableSOSWidget<ITransformableSimObject>
		{
			public ScalerWidget(SelectObjectsState state, SOSWidgetRules rules, ITransformableSimObject obj)
				: base(state, rules, obj)
			{
			}

			protected override Vector2 GetWorldAnchor(float pixelToWorldScale)
			{
				RotRect rr = Object.SelectionRect;
				return Object.WorldCenter + (rr.Size / 2f).RotateAroundOrigin(rr.Rotation.Radians);
			}

			float GetScale(Vector2 start, Vector2 cur)
			{
				Vector2 center = Object.WorldCenter;
				float startDist = center.DistanceTo(start);
				if (startDist <= 0f)
					return Object.WorldScale;
				float scale = Object.WorldScale * center.DistanceTo(cur) / startDist;
				return Halfling.Mathx.Clamp(scale, Object.MinWorldScale, Object.MaxWorldScale);
			}

			protected override void DrawDragUnderlay(float pixelToWorldScale, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
			{
				Object.DrawGhost(Object.WorldCenter, Object.WorldRotation, GetScale(startWorldMouseLoc, curWorldMouseLoc), _state.Rules.Gui.ObjectGhostColor);
			}

			protected override void OnEndDragging(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
			{
				if (startWorldMouseLoc == curWorldMouseLoc)
					return;
				_state.SendTransforms(new[] { (Object, Object.WorldCenter, Object.WorldRotation, GetScale(startWorldMouseLoc, curWorldMouseLoc)) });
			}
		}

		/// <summary>
		/// Sits at the opposite corner; a click opens the object's settings window.
		/// </summary>
		sealed class ConfigWidget : ClickableSOSWidget<ISelectableSimObject>
		{
			public ConfigWidget(SelectObjectsState state, SOSWidgetRules rules, ISelectableSimObject obj)
				: base(state, rules, obj)
			{
			}

			protected override Vector2 GetWorldAnchor(float pixelToWorldScale)
			{
				RotRect rr = Object.SelectionRect;
				return rr.Center + new Vector2(-rr.Size.X / 2f, rr.Size.Y / 2f).RotateAroundOrigin(rr.Rotation.Radians);
			}

			protected override void OnClicked()
			{
				((IConfigurableSimObject)Object).ShowConfigWindow();
			}
		}
	}
}
