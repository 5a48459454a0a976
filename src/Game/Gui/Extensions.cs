/*
 * Extension helpers for GUI widgets. The paired *WhileActive and *WhileFocused methods keep a
 * handler attached to a per-frame input or draw event only while the widget is active, or while
 * the text field holds focus. They do this by subscribing on Activated/Focused, unsubscribing on
 * Deactivated/Defocused, and subscribing at once if that state already holds. FadeIn and FadeOut
 * drive the alpha of the widget's color scale once per frame by awaiting BeforeFrameDraw. Unparent
 * detaches a widget from the parent kinds it recognises, and ConfigureEnterDefocus builds on
 * AfterInputWhileFocused to drop focus when Confirm is pressed.
 */
using Garvetix.Input;
using Halfling;
using Halfling.Async;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Timing;
using System;
using System.Threading.Tasks;

namespace Garvetix.Game.Gui
{
	static class Extensions
	{
		/// <summary>
		/// Each call adds its own Activated/Deactivated listeners, and none of them are ever
		/// removed, so the same handler registered twice runs twice per frame while active.
		/// </summary>
		public static void BeforeInputWhileActive(this Widget widget, EventHandler<EventArgs> handler)
		{
			widget.Activated += (a, b) =>
			{
				widget.BeforeFrameInput += handler;
			};

			widget.Deactivated += (a, b) =>
			{
				widget.BeforeFrameInput -= handler;
			};

			// Covers a widget that is already active at registration; otherwise the handler would
			// wait for the next Activated event.
			if (widget.IsActive)
			{
				widget.BeforeFrameInput += handler;
			}
		}

		public static void AfterInputWhileActive(this Widget widget, EventHandler<EventArgs> handler)
		{
			widget.Activated += (a, b) =>
			{
				widget.AfterFrameInput += handler;
			};

			widget.Deactivated += (a, b) =>
			{
				widget.AfterFrameInput -= handler;
			};

			if (widget.IsActive)
			{
				widget.AfterFrameInput += handler;
			}
		}

		/// <summary>
		/// Same pattern keyed on the field's FocusController rather than on widget activity.
		/// </summary>
		public static void BeforeInputWhileFocused(this TextEditField widget, EventHandler<EventArgs> handler)
		{
			widget.FocusController.Focused += (a, b) =>
			{
				widget.BeforeFrameInput += handler;
			};

			widget.FocusController.Defocused += (a, b) =>
			{
				widget.BeforeFrameInput -= handler;
			};

			if (widget.FocusController.IsFocused)
			{
				widget.BeforeFrameInput += handler;
			}
		}

		public static void AfterInputWhileFocused(this TextEditField widget, EventHandler<EventArgs> handler)
		{
			widget.FocusController.Focused += (a, b) =>
			{
				widget.AfterFrameInput += handler;
			};

			widget.FocusController.Defocused += (a, b) =>
			{
				widget.AfterFrameInput -= handler;
			};

			if (widget.FocusController.IsFocused)
			{
				widget.AfterFrameInput += handler;
			}
		}

		public static void BeforeDrawWhileActive(this Widget widget, EventHandler<EventArgs> handler)
		{
			widget.Activated += (a, b) =>
			{
				widget.BeforeFrameDraw += handler;
			};

			widget.Deactivated += (a, b) =>
			{
				widget.BeforeFrameDraw -= handler;
			};

			if (widget.IsActive)
			{
				widget.BeforeFrameDraw += handler;
			}
		}

		public static void AfterDrawWhileActive(this Widget widget, EventHandler<EventArgs> handler)
		{
			widget.Activated += (a, b) =>
			{
				widget.AfterFrameDraw += handler;
			};

			widget.Deactivated += (a, b) =>
			{
				widget.AfterFrameDraw -= handler;
			};

			if (widget.IsActive)
			{
				widget.AfterFrameDraw += handler;
			}
		}

		/// <summary>
		/// Alpha follows the clock's position between start and end. With a duration of 0.5
		/// starting at 10.0, alpha is 0.5 at 10.25. Only the A channel changes.
		/// </summary>
		public static async Task FadeIn(this Widget w, Time duration)
		{
			var startTime = App.Clock.Time;
			var endTime = startTime + duration;

			while (App.Clock.Time < endTime)
			{
				var color = w.RenderSettings.ColorScale;
				color.A = Mathx.InverseLerp(startTime, endTime, App.Clock.Time);
				w.RenderSettings.ColorScale = color;

				await Until.Event<EventArgs>(eh => w.BeforeFrameDraw += eh,
					eh => w.BeforeFrameDraw -= eh);
			}

			// The last in-loop value is below 1 because the loop exits once time reaches endTime,
			// so alpha is forced to exactly 1 here. A zero duration skips the loop and jumps
			// straight to 1.
			var whiteColor = w.RenderSettings.ColorScale;
			whiteColor.A = 1;
			w.RenderSettings.ColorScale = whiteColor;
		}

		public static async Task FadeOut(this Widget w, Time duration)
		{
			var startTime = App.Clock.Time;
			var endTime = startTime + duration;

			while (App.Clock.Time < endTime)
			{
				var color = w.RenderSettings.ColorScale;
				// Swapped bounds make alpha fall from 1 toward 0. With start 10.0 and end 10.5,
				// time 10.1 gives 0.8.
				color.A = Mathx.InverseLerp(endTime, startTime, App.Clock.Time);
				w.RenderSettings.ColorScale = color;

				await Until.Event<EventArgs>(eh => w.BeforeFrameDraw += eh,
					eh => w.BeforeFrameDraw -= eh);
			}

			var transparentColor = w.RenderSettings.ColorScale;
			transparentColor.A = 0;
			w.RenderSettings.ColorScale = transparentColor;
		}

		/// <summary>
		/// A null parent matches none of the type patterns and lands in default, so it throws like
		/// any unrecognised parent kind.
		/// </summary>
		public static void Unparent(this Widget w) {
			var parent = w.Parent;
			switch (parent) {
				case WidgetChildren<Widget> c:
					c.Remove(w);
					break;

				case WidgetChildren<WindowBox> c:
					c.Remove((WindowBox)w);
					break;

				case WidgetSingleChild<Widget> c:
					c.Child = null;
					break;

				default:
					throw new InvalidOperationException("Unable to remove widget from parent.");
			}
		}

		/// <summary>
		/// While focused, the Confirm check runs with the input filter cleared so the filter cannot
		/// hide the press. The filter is restored before focus is relinquished.
		/// </summary>
		public static void ConfigureEnterDefocus(this TextEditField field)
		{
			field.AfterInputWhileFocused((a, b) => {
				var prevInputFilter = App.Input.InputFilter;
				App.Input.InputFilter = null;
				var pressed = Inputs.General.Confirm.WasPressed;
				App.Input.InputFilter = prevInputFilter;

				if (pressed)
					field.FocusController.RelinquishFocus();
			});
		}
	}
}
