using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Triggers.TweenTriggers;

namespace Garvetix.Game;

/// <summary>
/// Shows a widget only while the galaxy map is hidden, or only while it is displayed, following
/// the game's map transition: the widget fades out and slides by the offset as it goes, and once
/// fully gone it is deactivated. The fader runs every frame whether or not the widget is active,
/// so it can bring back a widget it deactivated.
/// </summary>
internal class WidgetFader : WidgetComponent
{
	private readonly GameRoot _game;

	private readonly bool _showWhenMapDisplayed;

	private readonly bool _fade;

	private readonly bool _deactivateWhenHidden;

	private readonly Vector2 _offset;

	private readonly Func<bool>? _condition;

	private WidgetFader(GameRoot game, bool showWhenMapDisplayed, bool fade, bool deactivateWhenHidden, Vector2 offset, Func<bool>? condition)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		_game = game;
		_showWhenMapDisplayed = showWhenMapDisplayed;
		_fade = fade;
		_deactivateWhenHidden = deactivateWhenHidden;
		_offset = offset;
		_condition = condition;
	}

	/// <summary>
	/// 1 while the widget is fully shown, 0 while it is fully hidden.
	/// </summary>
	public float Visibility
	{
		get
		{
			if (_condition != null && !_condition())
			{
				return 0f;
			}
			float mapDisplayFactor = _game.MapDisplayFactor;
			return _showWhenMapDisplayed ? mapDisplayFactor : 1f - mapDisplayFactor;
		}
	}

	public static WidgetFader ShowWhenMapHidden(GameRoot game, bool fade = true, bool deactivateWhenHidden = true, Vector2 offset = default)
	{
		return new WidgetFader(game, showWhenMapDisplayed: false, fade, deactivateWhenHidden, offset, null);
	}

	/// <param name="condition">When given, the widget is also hidden while it returns false.</param>
	public static WidgetFader ShowWhenMapDisplayed(GameRoot game, bool fade = true, bool deactivateWhenHidden = true, Vector2 offset = default, Func<bool>? condition = null)
	{
		return new WidgetFader(game, showWhenMapDisplayed: true, fade, deactivateWhenHidden, offset, condition);
	}

	protected override void OnAttached(Widget widget)
	{
		// The influencers end (their weight turns null) once this fader leaves the widget.
		if (_fade)
		{
			widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => (Widget == widget) ? (1f - Visibility) : null, forceFullInfluence: true));
		}
		if (_offset != Vector2.Zero)
		{
			widget.Animator.AddActiveInfluencer(new OffsetInfluencer(_offset, () => (Widget == widget) ? (1f - Visibility) : null, forceFullInfluence: true));
		}
		App.Director.InputStarting += OnInputStarting;
		_game.Popping += OnGamePopping;
		Refresh();
	}

	protected override void OnDetached(Widget widget)
	{
		App.Director.InputStarting -= OnInputStarting;
		_game.Popping -= OnGamePopping;
	}

	private void OnInputStarting(object? sender, EventArgs e)
	{
		Refresh();
	}

	private void OnGamePopping(object? sender, EventArgs e)
	{
		App.Director.InputStarting -= OnInputStarting;
		_game.Popping -= OnGamePopping;
	}

	private void Refresh()
	{
		if (_deactivateWhenHidden && Widget != null)
		{
			Widget.SelfActive = Visibility > 0f;
		}
	}
}
