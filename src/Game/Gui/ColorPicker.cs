/*
 * Lets the user pick a color with a hue ring, a saturation/value square inside it, and an options
 * menu offering copy, paste and RGB, HSV and hex text fields. The color is stored as separate hue,
 * saturation and value, each checked by its setter and clamped or wrapped into configurable
 * ranges, and Color converts to and from them. Each edit path in the constructor and the mouse
 * handlers reports through the same three events: ColorChangeStarted when an edit begins,
 * ColorChanged as it moves, and ColorChangeCommitted when it ends, each carrying the color from
 * before the edit. Mouse drags run every frame through AfterFrameInput until the click is
 * released, while text fields begin on focus and commit on defocus.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Game.Gui
{
    partial class ColorPicker : StaticWidget, IDisposable
    {
        /// <summary>
        /// Shared by every picker, so a color copied in one can be pasted into another; null means
        /// nothing has been copied yet.
        /// </summary>
        private static Color? s_copiedColor = null;

        public event EventHandler<ColorEventArgs> ColorChangeStarted;
        public event EventHandler<ColorEventArgs> ColorChanged;
        public event EventHandler<ColorEventArgs> ColorChangeCommitted;

        public GameRoot Game { get; }
        public SimRoot? Sim => Game?.Sim;
        /// <summary>
        /// The upper bound sits just below 360 because the Hue setter rejects 360 itself.
        /// </summary>
        private Range<float> p_hueRange = new Range<float>(0, Mathx.BitDecrement(360));
        public Range<float> SaturationRange { get; set; } = new Range<float>(0, 1);
        public Range<float> ValueRange { get; set; } = new Range<float>(0, 1);

        /// <summary>
        /// Built by RefreshHueTex and cleared whenever HueRange changes; null means it has to be
        /// rebuilt.
        /// </summary>
        private Texture _hueTex = null;
        private readonly CircleRenderer _hueCircle;
        private readonly CircleRenderer _selectionCircle;
        /// <summary>
        /// Starting color of the current mouse drag; event handlers may replace it through
        /// ColorEventArgs.InitColor, and the drag keeps their value for later events.
        /// </summary>
        private Color _initColor;

        private float p_hue, p_saturation, p_value;

        public float Hue
        {
            get => p_hue;
            set
            {
                if (value < 0 || value >= 360)
                    throw new ArgumentOutOfRangeException(nameof(value));
                else
                    p_hue = value;
            }
        }

        public float Saturation
        {
            get => p_saturation;
            set
            {
                if (value < 0 || value > 1)
                    throw new ArgumentOutOfRangeException(nameof(value));
                else
                    p_saturation = value;
            }
        }

        public float Value
        {
            get => p_value;
            set
            {
                if (value < 0 || value > 1)
                    throw new ArgumentOutOfRangeException(nameof(value));
                else
                    p_value = value;
            }
        }

        /// <summary>
        /// Reads as the HSV triple converted to a color. Assigning an equal color changes nothing;
        /// otherwise each component is clamped into its range, so a saturation of 0.9 becomes 0.5
        /// when SaturationRange is 0 to 0.5.
        /// </summary>
        public Color Color
        {
            get => Color.FromHSV(Hue, Saturation, Value);
            set
            {
                if (!value.Equals(Color))
                {
                    value.ToHSV(out float h, out float s, out float v);
                    Hue = h.Clamp(HueRange);
                    Saturation = s.Clamp(SaturationRange);
                    Value = v.Clamp(ValueRange);
                }
            }
        }

        /// <summary>
        /// Disposes the hue texture and detaches it from the ring, so the next RefreshHueTex
        /// samples the new range.
        /// </summary>
        public Range<float> HueRange
        {
            get => p_hueRange;
            set
            {
                p_hueRange = value;
                _hueTex?.Dispose();
                _hueTex = null;
                _hueCircle.Texture = null;
            }
        }

        public MenuCategory OptionsMenu { get; }
        public ColorPicker(GameRoot game, Color c)
        {
            Game = game;

            _hueCircle = new CircleRenderer(null, 18, 0, 128)
            {
                Arc = new Arc(Direction.Up, Angle.ThreeSixty),
            };

            _selectionCircle = new CircleRenderer(null, 3, 6, 16)
            {
                VertexColor = Halfling.Graphics.Color.White
            };

            // Hue, saturation and value start at 0, so if c equals the color they already produce,
            // the setter skips it and they stay at 0.
            Color = c;

            // Render hues.
            Components.Add(new Halfling.Gui.Components.Graphics.WidgetDelegatedRenderer(OnRender, NineSlice));
            OptionsMenu = new MenuCategory(Garvetix.Gui.WidgetRules.Instance.HamburgerFlatButtonDown)
            {
                AnchorRect = AnchorPresets.TopRight,
                Location = new Vector2(-24, 0),
                Size = new Vector2(24, 24)
            };
            Components.Add(new Halfling.Gui.Components.Children.WidgetSingleChild<MenuCategory>(NineSlice, OptionsMenu));
            // Copy stores the current color in the shared static slot.
            OptionsMenu.AddItem(Strings.KeyString("ColorPicker/Copy"), null, (a, b) => {
                s_copiedColor = Color;
            });

            // The args are built before assigning, so InitColor is the pre-paste color; a paste is
            // reported as a complete edit by firing started, changed and committed back to back.
            // Nothing happens while the slot is empty.
            var pasteColor = OptionsMenu.AddItem(Strings.KeyString("ColorPicker/Paste"), null, (a, b) => {
                if (s_copiedColor is { } copiedColor)
                {
                    var eventArgs = new ColorEventArgs(Color, copiedColor);
                    Color = copiedColor;
                    ColorChangeStarted?.Invoke(this, eventArgs);
                    ColorChanged?.Invoke(this, eventArgs);
                    ColorChangeCommitted?.Invoke(this, eventArgs);
                }
            });

            // Each time the menu is shown, Paste is enabled only if some picker has copied a
            // color.
            OptionsMenu.DropTargetController.TargetShown += (a, b) => {
                pasteColor.SelfInputActive = s_copiedColor != null;
            };

            OptionsMenu.AddSeparator();

            {
                var rgbMenu = OptionsMenu.AddSubCategory(Strings.KeyString("ColorPicker/Rgb"), null);
                rgbMenu.MenuBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;

                // All three RGB fields share this syncer, so a change in any of them re-parses all
                // three.
                var syncer = new EditFieldSyncer();

                // Scratch color that each RGB field's parser writes its own channel into.
                IntColor rgbColor = default;

                // A failed byte.TryParse, such as on an empty field, writes 0 to that channel.
                rgbMenu.MenuBox.AddChild(CreateEditField(
                    () => { IntColor c = (IntColor)Color; return c.R.ToString(); },
                    (str) => byte.TryParse(str, out rgbColor.R), 50, new CharFilter(CharFilters.UnsignedInteger), 3, syncer));

                rgbMenu.MenuBox.AddChild(CreateEditField(
                    () => { IntColor c = (IntColor)Color; return c.G.ToString(); },
                    (str) => byte.TryParse(str, out rgbColor.G), 50, new CharFilter(CharFilters.UnsignedInteger), 3, syncer));

                rgbMenu.MenuBox.AddChild(CreateEditField(
                    () => { IntColor c = (IntColor)Color; return c.B.ToString(); },
                    (str) => byte.TryParse(str, out rgbColor.B), 50, new CharFilter(CharFilters.UnsignedInteger), 3, syncer));

                // Subscribed after the three fields registered their parsers, so SyncColor parses
                // R, G and B first and only then assigns the combined color; fields 255, 128 and
                // empty give (255, 128, 0).
                syncer.SyncColor += () => Color = (Color)rgbColor;
            }

            {

                var hsvMenu = OptionsMenu.AddSubCategory(Strings.KeyString("ColorPicker/Hsv"), null);
                hsvMenu.MenuBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;

                hsvMenu.MenuBox.AddChild(CreateEditField(
                    () =>
                    {
                        return Hue.ToString("0");
                    },
                    (str) =>
                    {
                        // A failed parse yields 0. Hue is wrapped into HueRange rather than
                        // clamped.
                        float.TryParse(str, out float h);
                        Hue = h.Wrap(HueRange);
                    }, 50, new CharFilter(CharFilters.UnsignedInteger), 3));

                hsvMenu.MenuBox.AddChild(CreateEditField(
                    () =>
                    {
                        // Saturation and value are shown and typed as whole percentages, so 0.5
                        // displays as 50.
                        return (Saturation * 100).ToString("0");
                    },
                    (str) =>
                    {
                        float.TryParse(str, out float s);
                        // Typing 150 gives 1.5, which is then clamped to SaturationRange, 1 with
                        // the default range.
                        Saturation = (s / 100).Clamp(SaturationRange);
                    }, 50, new CharFilter(CharFilters.UnsignedInteger), 3));

                hsvMenu.MenuBox.AddChild(CreateEditField(
                    () =>
                    {
                        return (Value * 100).ToString("0");
                    },
                    (str) =>
                    {
                        float.TryParse(str, out float v);
                        Value = (v / 100).Clamp(ValueRange);
                    }, 50, new CharFilter(CharFilters.UnsignedInteger), 3));
            }

            {
                var hexMenu = OptionsMenu.AddSubCategory(Strings.KeyString("ColorPicker/Hex"), null);
                hexMenu.MenuBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;

                hexMenu.MenuBox.AddChild(CreateEditField(
                    () =>
                    {
                        IntColor c = (IntColor)Color;
                        // Only the first six hex digits are shown; the setter below always
                        // supplies the final pair as FF.
                        return c.ToHex().Substring(0, 6);
                    },
                    (str) =>
                    {
                        str += new string('0', 6 - str.Length); // If it's too short, fill it up with zeroes.
                        // Typing "ab" is padded to "ab0000" and parsed as "ab0000FF".
                        Color = Color.FromHex(str + "FF");
                    }, 150, new CharFilter(CharFilters.Hexadecimal), 6));
            }
            
            // A UI click on the widget starts a hue or saturation/value drag.
            RegisterMouseButtonPressed(Garvetix.Input.Inputs.General.UIClick, OnMousePressed);
        }

        /// <summary>
        /// Builds a text field that is filled from toString when activated and written back through
        /// fromString on each edit made while focused. With a syncer, edits invoke the syncer
        /// instead, which runs this field's fromString along with its siblings'. Focus starts an
        /// edit, each change reports ColorChanged against the color seen at focus, and losing focus
        /// commits.
        /// </summary>
        private TextEditField CreateEditField(Func<string> toString, Action<string> fromString, float width, CharFilter charFilter, int maxLength, EditFieldSyncer syncer = null)
        {
            var field = new TextEditField()
            {
                Width = width,
                TextEditController = 
                {
                    CharFilter = charFilter,
                },
                MaxTextLength = maxLength,
                BlockOtherInputWhileFocused = true,
            };
            // Per-field starting color for the change events, captured on focus; unlike in the
            // drag, handlers cannot rewrite it.
            Color initColor = default;
            field.Activated += (a, b) => {
                field.Text = toString();
                initColor = Color;
            };
            field.FocusController.Focused += (a, b) =>
            {
                initColor = Color;
                ColorChangeStarted?.Invoke(this, new ColorEventArgs(initColor, initColor));
            };
            field.TextChanged += (a, b) =>
            {
                // Only edits made while focused apply, so filling Text on activation does not feed
                // back into the color.
                if (field.FocusController.IsFocused)
                {
                    if (syncer != null)
                        syncer.SyncColor?.Invoke();
                    else
                        fromString(field.Text);

                    ColorChanged?.Invoke(this, new ColorEventArgs(initColor, Color));
                }
            };
            if (syncer != null)
            {
                syncer.SyncColor += () =>
                {
                    fromString(field.Text);
                };
            }
            field.FocusController.Defocused += (a, b) =>
            {
                ColorChangeCommitted?.Invoke(this, new ColorEventArgs(initColor, Color));
            };
            // The focused field blocks other input, so the input filter is lifted just long enough
            // to read Confirm and then restored; Confirm drops focus, which commits through
            // Defocused.
            field.BeforeInputWhileFocused((a, b) =>
            {
                var oldFilter = Halfling.App.Input.InputFilter;
                Halfling.App.Input.InputFilter = null;
                bool conf = Inputs.General.Confirm.WasPressed;
                Halfling.App.Input.InputFilter = oldFilter;
                if (conf)
                    field.FocusController.RelinquishFocus();
            });
            return field;
        }
        /// <summary>
        /// Releases the hue texture, if one was built, and both circle renderers.
        /// </summary>
        public void Dispose()
        {
            _hueTex?.Dispose();
            _hueCircle.Dispose();
            _selectionCircle.Dispose();
        }

        /// <summary>
        /// Clicks inside the options menu are ignored so it stays open. ColorChangeStarted handlers
        /// may rewrite InitColor, and the rewritten value becomes _initColor. Clicks at or beyond
        /// the ring's inner radius pick hue and others pick saturation and value; the chosen
        /// handler then runs after every frame's input until it unsubscribes itself. Mouse panning
        /// of the camera is turned off for the drag.
        /// </summary>
        private void OnMousePressed(object? sender, Halfling.Gui.Components.Input.InputButtonEventArgs e)
        {
            var menuRect = OptionsMenu.ScreenRect;
            var mouseLoc = Root.UIMouseLocation;
            if (menuRect.Contains(mouseLoc))
                return; // Keep the menu open.

            _initColor = Color;
            if (ColorChangeStarted is { } changeStarted)
            {
                var args = new ColorEventArgs(_initColor, _initColor);
                changeStarted(this, args);
                _initColor = args.InitColor;
            }

            if (HueCircleContainsPoint(Root.UIMouseLocation))
            {
                AfterFrameInput += OnSelectingHue;
                Deactivated += OnSelectingHue;
            }
            else
            {
                AfterFrameInput += OnSelectingSatValue;
                Deactivated += OnSelectingSatValue;
            }
            if (Sim is not null)
            {
                var viewPort = Sim.Camera.ViewController;
                viewPort.DisablePanByMouse = true;
            }
        }
        /// <summary>
        /// Ends the drag once the click is released or the widget deactivates, restoring camera
        /// panning, committing and unsubscribing from both events. Otherwise the mouse's angle
        /// around the ring center, measured from up as a fraction of a full turn, is mapped into
        /// HueRange: a quarter turn gives 0.25, about hue 90 with the default range. ColorChanged
        /// fires only when the color changed this frame.
        /// </summary>
        private void OnSelectingHue(object? sender, EventArgs e)
        {
            if (!Inputs.General.UIClick || !IsActive)
            {
                if (Sim is not null)
                {
                    var viewPort = Sim.Camera.ViewController;
                    viewPort.DisablePanByMouse = false;
                }
                ColorChangeCommitted?.Invoke(this, new ColorEventArgs(_initColor, Color));

                AfterFrameInput -= OnSelectingHue;
                Deactivated -= OnSelectingHue;
                return;
            }

            var c = Color;

            GetHueCircle(out var center, out _, out _);
            float normDir = (float)Direction.Up.PositiveAngleTo(center.DirectionTo(Root.UIMouseLocation))
                / Halfling.Mathx.TwoPi;

            Hue = Mathx.Lerp(HueRange, normDir);

            if (!Color.Equals(c) && ColorChanged is { } changed)
            {
                var args = new ColorEventArgs(_initColor, Color);
                changed(this, args);
                _initColor = args.InitColor;
            }
        }

        /// <summary>
        /// Same lifecycle as OnSelectingHue. While the click is held, the mouse's fraction across
        /// the square sets saturation from left to right and value from Bottom to Top within their
        /// ranges; three quarters across gives saturation 0.75 by default.
        /// </summary>
        private void OnSelectingSatValue(object? sender, EventArgs e)
        {
            if (!Inputs.General.UIClick || !IsActive)
            {
                if (Sim is not null)
                {
                    var viewPort = Sim.Camera.ViewController;
                    viewPort.DisablePanByMouse = false;
                }
                ColorChangeCommitted?.Invoke(this, new ColorEventArgs(_initColor, Color));
                AfterFrameInput -= OnSelectingSatValue;
                Deactivated -= OnSelectingSatValue;

                return;
            }

            var c = Color;
            var rect = GetSatValueRect();
            Saturation = Mathx.Lerp(SaturationRange.Min, SaturationRange.Max,
                Mathx.InverseLerp(rect.Left, rect.Right, Root.UIMouseLocation.X));
            Value = Mathx.Lerp(ValueRange.Min, ValueRange.Max,
                Mathx.InverseLerp(rect.Bottom, rect.Top, Root.UIMouseLocation.Y));

            if (!Color.Equals(c) && ColorChanged is { } changed)
            {
                var args = new ColorEventArgs(_initColor, Color);
                changed(this, args);
                _initColor = args.InitColor;
            }
        }
        /// <summary>
        /// The ring fills the largest circle that fits in the nine-slice inner area: for 200 by 160
        /// the outer radius is 80 and the inner radius is 80 minus the ring thickness.
        /// </summary>
        private void GetHueCircle(out Vector2 center, out float innerRadius, out float outerRadius)
        {
            var outerRect = NineSlice.InnerScreenRect;
            center = outerRect.Center;
            outerRadius = Mathx.Min(outerRect.Width, outerRect.Height) / 2;
            innerRadius = outerRadius - _hueCircle.Thickness;
        }

        private bool HueCircleContainsPoint(Vector2 point)
        {
            GetHueCircle(out var center, out var innerRadius, out var _);
            var distance = center.DistanceSquaredTo(point);
            // Squared distances are compared, so no square root is taken; any point at or past the
            // inner radius counts as the ring.
            return distance >= innerRadius.Squared();
        }

        private Rect GetSatValueRect()
        {
            GetHueCircle(out var center, out var innerRadius, out var _);
            // The side is innerRadius * 4/3, so an inner radius of 60 gives an 80 by 80 square
            // centered on the ring.
            var lenSide = innerRadius / 1.5f * 2;
            var size = new Vector2(lenSide, lenSide);
            return Rect.CenteredOn(center, size);
        }

        /// <summary>
        /// Samples HueRange at 256 even steps into a 256 by 1 strip of full-saturation, full-value
        /// colors; step i uses i/256 of the range, so the last step stops 1/256 short of the
        /// maximum. Does nothing while a texture exists, and copies the new strip into the ring
        /// renderer.
        /// </summary>
        [MemberNotNull(nameof(_hueTex))]
        private void RefreshHueTex()
        {
            if (_hueTex is not null)
                return;

            // The using block disposes the pixel data once the texture has been created from it.
            using (var hueData = new TextureData(256, 1, 1, TextureFormat.ARGB32))
            {
                for (int hue = 0; hue < 256; hue++)
                {
                    var lerp = (float)hue / 256;
                    var h = Mathx.Lerp(HueRange, lerp);
                    hueData[hue, 0, 0] = Color.FromHSV(h, 1, 1).ToIntColor();
                }

                _hueTex = App.Graphics.Textures.Create(hueData, TextureSampleMode.Nearest, TextureUVMode.Clamp, TextureUVMode.Wrap);
            }
            _hueCircle.CopyFrom(_hueTex);
        }

        /// <summary>
        /// Holds the delegate that chains the RGB fields' parsers before the final color
        /// assignment.
        /// </summary>
        private class EditFieldSyncer
        {
            public Action SyncColor;
        }
    }
}
