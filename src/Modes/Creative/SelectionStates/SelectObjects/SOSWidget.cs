using Garvetix.Input;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects
{
	/// <summary>
	/// A handle that the select objects tool shows beside a selected object (move, rotate, scale,
	/// configure). It keeps its size on screen: its sprite is drawn at pixel size, shrunk to the
	/// rules' largest world size and largest size relative to the object. It tracks whether the
	/// mouse is over it and whether it is held down; derived widgets act on that.
	/// </summary>
	internal abstract class SOSWidget<TObj> : SelectObjectsState.IWidget
		where TObj : ISelectableSimObject
	{
		protected readonly SelectObjectsState _state;
		protected readonly SOSWidgetRules _rules;

		/// <summary>
		/// True while the mouse is over the widget (and nothing in front of it took the input).
		/// </summary>
		protected bool _isMouseOver;

		/// <summary>
		/// Set by a press over the widget, and kept until the click is released, wherever the
		/// mouse is then.
		/// </summary>
		protected bool _isMouseDown;

		public TObj Object { get; }

		ISelectableSimObject SelectObjectsState.IWidget.Object => Object;

		protected SOSWidget(SelectObjectsState state, SOSWidgetRules rules, TObj obj)
		{
			_state = state;
			_rules = rules;
			Object = obj;
		}

		/// <summary>
		/// The world point the widget is centred on, before the rules' pixel offset.
		/// </summary>
		protected abstract Vector2 GetWorldAnchor(float pixelToWorldScale);

		/// <summary>
		/// The widget's world rectangle: the sprite's pixel size in world units, limited by
		/// MaxWorldSize and by MaxObjectRelativeSize times the object's size (a zero limit is no
		/// limit), centred on the anchor moved by PixelOffset screen pixels.
		/// </summary>
		public Rect GetWorldRect(float pixelToWorldScale)
		{
			Vector2 size = (_rules.StateNoneSprite?.Size ?? Vector2.Zero) * pixelToWorldScale;
			if (_rules.MaxWorldSize.X > 0)
				size.X = Mathx.Min(size.X, _rules.MaxWorldSize.X);
			if (_rules.MaxWorldSize.Y > 0)
				size.Y = Mathx.Min(size.Y, _rules.MaxWorldSize.Y);
			Vector2 objSize = Object.SelectionRect.Size;
			if (_rules.MaxObjectRelativeSize.X > 0)
				size.X = Mathx.Min(size.X, objSize.X * _rules.MaxObjectRelativeSize.X);
			if (_rules.MaxObjectRelativeSize.Y > 0)
				size.Y = Mathx.Min(size.Y, objSize.Y * _rules.MaxObjectRelativeSize.Y);

			Vector2 center = GetWorldAnchor(pixelToWorldScale) + _rules.PixelOffset * pixelToWorldScale;
			return Rect.CenteredOn(ref center, ref size);
		}

		/// <summary>
		/// Updates the hover and held states. Returns true when the widget takes the mouse (it is
		/// under it, or held), so that what lies behind it gets no click.
		/// </summary>
		public virtual bool Input(float pixelToWorldScale, Vector2 worldMouseLoc, bool alreadyReacted)
		{
			_isMouseOver = !alreadyReacted && GetWorldRect(pixelToWorldScale).Contains(worldMouseLoc);

			if (_isMouseOver && Inputs.General.UIClick.WasPressed)
				_isMouseDown = true;
			else if (!(bool)Inputs.General.UIClick)
				_isMouseDown = false;

			return _isMouseOver || _isMouseDown;
		}

		public virtual void DrawUnderlays(float pixelToWorldScale, Vector2 worldMouseLoc)
		{
		}

		/// <summary>
		/// Draws the sprite of the widget's state: held, hovered, or neither.
		/// </summary>
		public virtual void DrawOverlays(float pixelToWorldScale, Vector2 worldMouseLoc)
		{
			ISprite? sprite = _isMouseDown ? _rules.StateDownSprite
				: _isMouseOver ? _rules.StateOverSprite
				: _rules.StateNoneSprite;
			sprite ??= _rules.StateNoneSprite;
			if (sprite == null)
				return;

			Rect rect = GetWorldRect(pixelToWorldScale);
			var vert = new Vector2P2C4(rect.BottomLeft, rect.TopRight, Color.White);
			sprite.Draw(App.Graphics, (LayeredDepth)0f, vert);
		}
	}
}
