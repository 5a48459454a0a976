/*
 * Shows the camera options as a settings page and holds the user's pending edits until they are
 * committed. Each option is copied from the static Settings into a private field when the tab is
 * constructed. The widgets built by CreateSettingsGui start from those fields, and their change
 * events write back into them. HasChanges compares the fields with Settings, and only
 * ApplySettings copies them onto Settings. Some controls show or hide dependent rows, and the
 * three drop lists draw their choices from the static lists at the end of the class.
 */
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using System.Collections.Generic;
using System;
using Halfling.Geometry;
using Halfling.Events;

namespace Garvetix.Gui.SettingsConfig
{
	internal class CameraSettingsTab : SettingsTab
	{
		/// <summary>
		/// These fields are a working copy of Settings, read once by the field initializers when
		/// the tab is constructed. Changes made to Settings elsewhere after that are not seen by
		/// this instance.
		/// </summary>
		private EdgePanMode _edgePanMode = Settings.EdgePanMode;
		private float _edgePanSpeed      = Settings.EdgePanSpeed;
		private float _keyPanSpeed       = Settings.KeyboardPanSpeed;
		private float _keyZoomSpeed      = Settings.KeyboardZoomSpeed;
		/// <summary>
		/// Settings stores keyboard rotation speed as an Angle, but the slider edits a float, so
		/// the value is cast to float here and cast back to Angle in HasChanges and ApplySettings.
		/// </summary>
		private float _keyRotSpeed       = (float)Settings.KeyboardRotSpeed;

		private bool _enableMouseWheelZoom  = Settings.EnableMouseWheelZoom;
		private float _wheelZoomSpeed       = Settings.MouseWheelZoomSpeed;
		private bool _invertWheelZoom       = Settings.InvertMouseWheelZoom;
		private bool _wheelZoomAtCursor     = Settings.MouseWheelZoomAtCursor;
		private bool _restoreZoom           = Settings.RestoreZoomOnToolboxExit;
		private bool _zoomOutOnFtl          = Settings.ZoomOutOnFtl;
		private bool _directControlViewFollowsCursor = Settings.DirectControlViewFollowsCursor;
		private bool _directControlAutoZoom = Settings.DirectControlAutoZoomView;
		private bool _directControlAutoRotate = Settings.DirectControlAutoRotateView;
		private bool _directControlLockCameraToShip = Settings.DirectControlLockCameraToShip;
		private bool _autoTrack             = Settings.AutoTrackOnScreenShips;
		private bool _stickyFocus           = Settings.StickyFocus;
		private bool _showMidpointFocusWidget = Settings.ShowMidpointFocusWidget;
		private bool _rotateMinimap         = Settings.RotateMinimap;
		private MiniviewCombatMode _miniviewCombatMode       = Settings.MiniviewInCombatMode;
		private MiniviewNonCombatMode _miniviewNonCombatMode = Settings.MiniviewNotInCombatMode;

		private bool _miniviewLockRotation = Settings.MiniviewLockRotation;

		#region Overrides of SettingsTab
		/// <summary>
		/// Returns true as soon as any pending field differs from Settings. The float speeds are
		/// compared with Equals, which needs an exact match, so a slider dragged away and back to a
		/// slightly different float still counts as a change. Rotation speed is compared after
		/// casting the field back to Angle, so Angle's own inequality decides that case.
		/// </summary>
		public override bool HasChanges()
		{
			return Settings.EdgePanMode                      != _edgePanMode
			    || !Settings.EdgePanSpeed.Equals(_edgePanSpeed)
			    || !Settings.KeyboardPanSpeed.Equals(_keyPanSpeed)
			    || !Settings.KeyboardZoomSpeed.Equals(_keyZoomSpeed)
			    || Settings.KeyboardRotSpeed              != (Angle)_keyRotSpeed
			    || Settings.EnableMouseWheelZoom          != _enableMouseWheelZoom
			    || !Settings.MouseWheelZoomSpeed.Equals(_wheelZoomSpeed)
			    || Settings.InvertMouseWheelZoom          != _invertWheelZoom
			    || Settings.MouseWheelZoomAtCursor        != _wheelZoomAtCursor
			    || Settings.RestoreZoomOnToolboxExit      != _restoreZoom
			    || Settings.ZoomOutOnFtl                  != _zoomOutOnFtl
			    || Settings.DirectControlViewFollowsCursor != _directControlViewFollowsCursor
			    || Settings.DirectControlAutoZoomView     != _directControlAutoZoom
			    || Settings.DirectControlAutoRotateView   != _directControlAutoRotate
			    || Settings.DirectControlLockCameraToShip != _directControlLockCameraToShip
			    || Settings.AutoTrackOnScreenShips        != _autoTrack
			    || Settings.StickyFocus                   != _stickyFocus
			    || Settings.ShowMidpointFocusWidget       != _showMidpointFocusWidget
			    || Settings.RotateMinimap                 != _rotateMinimap
			    || Settings.MiniviewInCombatMode          != _miniviewCombatMode
			    || Settings.MiniviewNotInCombatMode       != _miniviewNonCombatMode
			    || Settings.MiniviewLockRotation          != _miniviewLockRotation;
		}

		/// <summary>
		/// Writes every field back without checking it, including options whose widgets are
		/// currently hidden. For example, with mouse wheel zoom disabled, the wheel zoom speed,
		/// invert and at-cursor values are still stored as last set. The float values are limited
		/// only by the ranges the sliders allow.
		/// </summary>
		public override void ApplySettings()
		{
			Settings.EdgePanMode                      = _edgePanMode;
			Settings.EdgePanSpeed                     = _edgePanSpeed;
			Settings.KeyboardPanSpeed                 = _keyPanSpeed;
			Settings.KeyboardZoomSpeed                = _keyZoomSpeed;
			Settings.KeyboardRotSpeed                 = (Angle)_keyRotSpeed;
			Settings.EnableMouseWheelZoom             = _enableMouseWheelZoom;
			Settings.MouseWheelZoomSpeed              = _wheelZoomSpeed;
			Settings.InvertMouseWheelZoom             = _invertWheelZoom;
			Settings.MouseWheelZoomAtCursor           = _wheelZoomAtCursor;
			Settings.RestoreZoomOnToolboxExit         = _restoreZoom;
			Settings.ZoomOutOnFtl                     = _zoomOutOnFtl;
			Settings.DirectControlViewFollowsCursor   = _directControlViewFollowsCursor;
			Settings.DirectControlAutoZoomView        = _directControlAutoZoom;
			Settings.DirectControlAutoRotateView      = _directControlAutoRotate;
			Settings.DirectControlLockCameraToShip    = _directControlLockCameraToShip;
			Settings.AutoTrackOnScreenShips           = _autoTrack;
			Settings.StickyFocus                      = _stickyFocus;
			Settings.ShowMidpointFocusWidget          = _showMidpointFocusWidget;
			Settings.RotateMinimap                    = _rotateMinimap;
			Settings.MiniviewInCombatMode             = _miniviewCombatMode;
			Settings.MiniviewNotInCombatMode          = _miniviewNonCombatMode;
			Settings.MiniviewLockRotation             = _miniviewLockRotation;
		}

		/// <summary>
		/// Each widget is initialised from its working field rather than from Settings, so a page
		/// built again on the same instance shows the pending edits. The lambdas capture the local
		/// widgets and this instance, so edits flow only into the fields until ApplySettings runs.
		/// </summary>
		public override void CreateSettingsGui(ScrollBox page)
		{
			// panBox is declared outside the inner blocks because later blocks add rows to it and
			// the tween setup at the end needs it. The inner braces only limit the scope of each
			// row's locals.
			var panBox = CreateCategoryBox(page, Strings.KeyString("Settings/Camera/PanLbl"));
			{
				var edgePanMode = new DropList
				{
					ToolTips =
					{
						TextProvider = Strings.KeyString("Settings/Camera/EdgePanTip")
					}
				};

				// Builds one ListItem per entry in SELECTABLE_EDGE_PAN_MODES, picking the label
				// and tooltip keys by mode. The null default arm is reached only by a mode missing
				// from the switch, and the three-entry list holds none. The returned binding maps
				// widgets to modes and back, and the lines below use it in both directions.
				var edgePanModeBinding = edgePanMode.ListBox.Children.BindToData(
					SELECTABLE_EDGE_PAN_MODES,
					mode => new ListItem
					{
						TextProvider  = mode switch
						{
							EdgePanMode.None     => Strings.KeyString("Settings/Camera/EdgePanNone"),
							EdgePanMode.Analog   => Strings.KeyString("Settings/Camera/EdgePanAnalog"),
							EdgePanMode.EightWay => Strings.KeyString("Settings/Camera/EdgePanEightWay"),
							_ => (ITextProvider)null!
						},
						ToolTips      =
						{
							TextProvider = mode switch
							{
								EdgePanMode.None     => Strings.KeyString("Settings/Camera/EdgePanNoneTip"),
								EdgePanMode.Analog   => Strings.KeyString("Settings/Camera/EdgePanAnalogTip"),
								EdgePanMode.EightWay => Strings.KeyString("Settings/Camera/EdgePanEightWayTip"),
								_ => null!
							}
						},
					}
				);
				// Preselects the item for the current mode, falling back to Analog when that mode
				// is not in the selectable list. The selection is set before the WidgetSelected
				// handlers below are attached, so this initial choice does not write to
				// _edgePanMode.
				edgePanMode.SelectedWidget = edgePanModeBinding.HasWidgetForData(_edgePanMode)
					? edgePanModeBinding.GetWidgetForData(Settings.EdgePanMode)
					: edgePanModeBinding.GetWidgetForData(EdgePanMode.Analog);

				panBox.AddChild(edgePanMode.WrapInLabeledBox(Strings.KeyString("Settings/Camera/EdgePan")));

				// When the user picks an item, the mode bound to the selected widget becomes the
				// pending value.
				edgePanMode.ListBox.SelectionManager.WidgetSelected += (_, _) => _edgePanMode = edgePanModeBinding.GetDataForWidget(edgePanMode.SelectedWidget);

				var edgePanSpeed = new ScrollBar(WidgetRules.Instance.HorizontalSlider)
				{
					ToolTips =
					{
						TextProvider = Strings.KeyString("Settings/Camera/EdgePanSpeedTip")
					},
					MinValue = 10,
					MaxValue = 100,
					Value    = _edgePanSpeed,
				};

				// The wrapped row is kept in a variable because its visibility depends on the
				// chosen mode.
				var edgePanSpeedBox = edgePanSpeed.WrapInLabeledBox(Strings.KeyString("Settings/Camera/EdgePanSpeed"), height: 32);
				panBox.AddChild(edgePanSpeedBox);

				// The speed row starts hidden when the selected mode is None. If
				// Settings.EdgePanMode is None, the row is hidden until the user picks Analog or
				// EightWay, and _edgePanSpeed keeps its value the whole time.
				edgePanSpeedBox.SelfActive = edgePanModeBinding.GetDataForWidget(edgePanMode.SelectedWidget) != EdgePanMode.None;

				// A second handler on the same event toggles visibility. Both handlers read the
				// same selected widget, so the order they run in does not matter.
				edgePanMode.ListBox.SelectionManager.WidgetSelected += (_, _) => edgePanSpeedBox.SelfActive = edgePanModeBinding.GetDataForWidget(edgePanMode.SelectedWidget) != EdgePanMode.None;
				// Stores the raw slider value with no rounding, which is why HasChanges needs
				// exact float comparison.
				edgePanSpeed.ValueChanged += (_, _) => _edgePanSpeed = edgePanSpeed.Value;
			}

			{
				var keyPanSpeed = new ScrollBar(WidgetRules.Instance.HorizontalSlider)
				{
					ToolTips =
					{
						TextProvider = Strings.KeyString("Settings/Camera/KeyPanSpeedTip")
					},
					MinValue = 10,
					MaxValue = 100,
					Value    = _keyPanSpeed,
				};

				panBox.AddChild(keyPanSpeed.WrapInLabeledBox(Strings.KeyString("Settings/Camera/KeyPanSpeed")));

				keyPanSpeed.ValueChanged += (_, _) => _keyPanSpeed = keyPanSpeed.Value;
			}

			{
				// The bounds are the float forms of 10 and 360 degree Angles, so the slider works
				// in the same unit as _keyRotSpeed, which was itself cast from an Angle.
				var keyRotSpeed = new ScrollBar(WidgetRules.Instance.HorizontalSlider)
				{
					ToolTips =
					{
						TextProvider = Strings.KeyString("Settings/Camera/KeyRotSpeedTip")
					},
					MinValue = (float)Angle.FromDegrees(10),
					MaxValue = (float)Angle.FromDegrees(360),
					Value    = _keyRotSpeed,
				};

				panBox.AddChild(keyRotSpeed.WrapInLabeledBox(Strings.KeyString("Settings/Camera/KeyRotSpeed")));

				keyRotSpeed.ValueChanged += (_, _) => _keyRotSpeed = keyRotSpeed.Value;
			}


			var zoomBox = CreateCategoryBox(page, Strings.KeyString("Settings/Camera/ZoomLbl"));
			{
				// The lower bound is 1.44 here, unlike the lower bound of 10 on the pan sliders.
				var keyZoomSpeed = new ScrollBar(WidgetRules.Instance.HorizontalSlider)
				{
					ToolTips =
					{
						TextProvider = Strings.KeyString("Settings/Camera/KeyZoomSpeedTip")
					},
					MinValue = 1.44f,
					MaxValue = 100,
					Value    = _keyZoomSpeed,
				};

				zoomBox.AddChild(keyZoomSpeed.WrapInLabeledBox(Strings.KeyString("Settings/Camera/KeyZoomSpeed")));

				keyZoomSpeed.ValueChanged += (_, _) => _keyZoomSpeed = keyZoomSpeed.Value;
			}

			{
				// Master toggle for wheel zoom. Its SelectionChanged event gets four handlers: one
				// sets the field, and three show or hide the speed, invert and at-cursor rows.
				var enableWheelZoom = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/EnableMouseWheelZoom"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/EnableMouseWheelZoomTip")
					},
					Height = 32,
					IsSelected = _enableMouseWheelZoom,
				};

				zoomBox.AddChild(enableWheelZoom);

				enableWheelZoom.SelectionChanged += (_, _) => _enableMouseWheelZoom = enableWheelZoom.IsSelected;

				// The slider is limited to the narrow range 1.03 to 1.25.
				var wheelZoomSpeed = new ScrollBar(WidgetRules.Instance.HorizontalSlider)
				{
					ToolTips =
					{
						TextProvider = Strings.KeyString("Settings/Camera/WheelZoomSpeedTip")
					},
					MinValue = 1.03f,
					MaxValue = 1.25f,
					Value    = _wheelZoomSpeed,
				};

				var wheelZoomSpeedBox = wheelZoomSpeed.WrapInLabeledBox(Strings.KeyString("Settings/Camera/WheelZoomSpeed"), height: 32);
				zoomBox.AddChild(wheelZoomSpeedBox);

				// The initial visibility follows the toggle, which at this point equals
				// _enableMouseWheelZoom.
				wheelZoomSpeedBox.SelfActive = enableWheelZoom.IsSelected;

				// Hiding the row leaves _wheelZoomSpeed untouched, so re-enabling wheel zoom
				// restores the earlier speed.
				enableWheelZoom.SelectionChanged += (_, _) => wheelZoomSpeedBox.SelfActive = enableWheelZoom.IsSelected;
				wheelZoomSpeed.ValueChanged += (_, _) => _wheelZoomSpeed = wheelZoomSpeed.Value;

				// Invert starts hidden when wheel zoom is off. Its SelfActive is set in the
				// initializer rather than after AddChild, to the same effect as the speed row.
				var invertWheelZoom = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/InvertWheelZoom"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/InvertWheelZoomTip")
					},
					Height     = 32,
					IsSelected = _invertWheelZoom,
					SelfActive = enableWheelZoom.IsSelected,
				};

				// Keeps invert visible only while wheel zoom is enabled. The stored value survives
				// while it is hidden.
				enableWheelZoom.SelectionChanged += (_, _) => invertWheelZoom.SelfActive = enableWheelZoom.IsSelected;

				zoomBox.AddChild(invertWheelZoom);

				invertWheelZoom.SelectionChanged += (_, _) => _invertWheelZoom = invertWheelZoom.IsSelected;

				// Zoom at cursor depends on the wheel zoom toggle in the same way as invert.
				var wheelZoomAtCursor = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/WheelZoomAtCursor"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/WheelZoomAtCursorTip")
					},
					Height     = 32,
					IsSelected = _wheelZoomAtCursor,
					SelfActive = enableWheelZoom.IsSelected,
				};

				// Shows or hides the at-cursor toggle as wheel zoom is switched on or off.
				enableWheelZoom.SelectionChanged += (_, _) => wheelZoomAtCursor.SelfActive = enableWheelZoom.IsSelected;

				zoomBox.AddChild(wheelZoomAtCursor);

				wheelZoomAtCursor.SelectionChanged += (_, _) => _wheelZoomAtCursor = wheelZoomAtCursor.IsSelected;

				// Restore-zoom and zoom-out-on-FTL do not depend on the wheel zoom toggle and stay
				// visible.
				var restoreZoom = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/RestoreZoomOnToolboxExit"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/RestoreZoomOnToolboxExitTip")
					},
					Height = 32,
					IsSelected = _restoreZoom,
				};

				zoomBox.AddChild(restoreZoom);

				restoreZoom.SelectionChanged += (_, _) => _restoreZoom = restoreZoom.IsSelected;

				var zoomOutOnFtl = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/ZoomOutOnFtl"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/ZoomOutOnFtlTip")
					},
					Height     = 32,
					IsSelected = _zoomOutOnFtl,
				};

				zoomBox.AddChild(zoomOutOnFtl);

				zoomOutOnFtl.SelectionChanged += (_, _) => _zoomOutOnFtl = zoomOutOnFtl.IsSelected;
			}

			// The three focus toggles are independent, and each writes only its own field.
			var focusBox = CreateCategoryBox(page, Strings.KeyString("Settings/Camera/FocusLbl"));
			{
				var autoTrack = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/AutoTrack"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/AutoTrackTip")
					},
					Height     = 32,
					IsSelected = _autoTrack,
				};

				focusBox.AddChild(autoTrack);

				autoTrack.SelectionChanged += (_, _) => _autoTrack = autoTrack.IsSelected;

				var stickyFocus = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/StickyFocus"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/StickyFocusTip")
					},
					Height     = 32,
					IsSelected = _stickyFocus,
				};

				focusBox.AddChild(stickyFocus);

				stickyFocus.SelectionChanged += (_, _) => _stickyFocus = stickyFocus.IsSelected;

				var midpointFocus = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/ShowMidpointFocusWidget"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/ShowMidpointFocusWidgetTip")
					},
					Height     = 32,
					IsSelected = _showMidpointFocusWidget,
				};

				focusBox.AddChild(midpointFocus);

				midpointFocus.SelectionChanged += (_, _) => _showMidpointFocusWidget = midpointFocus.IsSelected;
			}


			// Lock-to-ship is the master control in this box. Follow-cursor, auto zoom and auto
			// rotate are visible only while it is selected. Their fields are still kept and
			// applied while they are hidden.
			var directControlBox = CreateCategoryBox(page, Strings.KeyString("Settings/Camera/DirectControlLbl"));
			{
				var directControlLockCameraToShip = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/DirectControlLockCameraToShip"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/DirectControlLockCameraToShipTip")
					},
					Height     = 32,
					IsSelected = _directControlLockCameraToShip,
				};

				directControlBox.AddChild(directControlLockCameraToShip);

				directControlLockCameraToShip.SelectionChanged += (_, _) => _directControlLockCameraToShip = directControlLockCameraToShip.IsSelected;

				// Starts hidden unless lock-to-ship is selected when the page is built.
				var followCursor = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/DirectControlViewFollowsCursor"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/DirectControlViewFollowsCursorTip")
					},
					Height     = 32,
					IsSelected = _directControlViewFollowsCursor,
					SelfActive = directControlLockCameraToShip.IsSelected,
				};

				directControlBox.AddChild(followCursor);

				// Each dependent toggle gets its own handler on lock-to-ship's SelectionChanged,
				// alongside the handler that sets the lock field.
				directControlLockCameraToShip.SelectionChanged += (_, _) => followCursor.SelfActive = directControlLockCameraToShip.IsSelected;

				followCursor.SelectionChanged += (_, _) => _directControlViewFollowsCursor = followCursor.IsSelected;

				var autoZoom = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/DirectControlAutoZoom"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/DirectControlAutoZoomTip")
					},
					Height     = 32,
					IsSelected = _directControlAutoZoom,
					SelfActive = directControlLockCameraToShip.IsSelected,
				};

				directControlBox.AddChild(autoZoom);

				// Auto zoom follows lock-to-ship visibility in the same way as follow-cursor.
				directControlLockCameraToShip.SelectionChanged += (_, _) => autoZoom.SelfActive = directControlLockCameraToShip.IsSelected;

				autoZoom.SelectionChanged += (_, _) => _directControlAutoZoom = autoZoom.IsSelected;

				var autoRotate = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/DirectControlAutoRotate"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/DirectControlAutoRotateTip")
					},
					Height     = 32,
					IsSelected = _directControlAutoRotate,
					SelfActive = directControlLockCameraToShip.IsSelected,
				};

				directControlBox.AddChild(autoRotate);

				// Auto rotate follows lock-to-ship visibility in the same way as follow-cursor.
				directControlLockCameraToShip.SelectionChanged += (_, _) => autoRotate.SelfActive = directControlLockCameraToShip.IsSelected;

				autoRotate.SelectionChanged += (_, _) => _directControlAutoRotate = autoRotate.IsSelected;
			}

			var minimapBox = CreateCategoryBox(page, Strings.KeyString("Settings/Camera/MinimapLbl"));
			{
				// The minimap box holds a single independent toggle.
				var rotateMinimap = new ToggleButton
				{
					TextProvider = Strings.KeyString("Settings/Camera/RotateMinimap"),
					ToolTips     =
					{
						TextProvider = Strings.KeyString("Settings/Camera/RotateMinimapTip")
					},
					Height     = 32,
					IsSelected = _rotateMinimap,
				};

				minimapBox.AddChild(rotateMinimap);

				rotateMinimap.SelectionChanged += (_, _) => _rotateMinimap = rotateMinimap.IsSelected;
			}

			// Two drop lists and a toggle, each in its own block so the binding locals stay
			// separate.
			var miniviewBox = CreateCategoryBox(page, Strings.KeyString("Settings/Camera/MiniviewLbl"));
			{
				{
					var miniviewCombatMode = new DropList()
					{
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Camera/MiniviewCombatModeLblTip")
						}
					};

					// Unlike the edge pan list, unknown modes throw ArgumentOutOfRangeException
					// here. A value added to SELECTABLE_MINIVIEW_COMBAT_MODES without matching
					// switch arms therefore fails when the list is built.
					var miniviewCombatModeBinding = miniviewCombatMode.ListBox.Children.BindToData(
						SELECTABLE_MINIVIEW_COMBAT_MODES,
						mode => new ListItem
						{
							TextProvider = mode switch
							{
								MiniviewCombatMode.DontShow   => Strings.KeyString("Settings/Camera/MiniviewCombatMode/DontShow"),
								MiniviewCombatMode.ShowPlayer => Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowPlayer"),
								MiniviewCombatMode.ShowEnemy  => Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowEnemy"),
								MiniviewCombatMode.Auto       => Strings.KeyString("Settings/Camera/MiniviewCombatMode/Auto"),
								_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
							},
							ToolTips =
							{
								TextProvider = mode switch
								{
									MiniviewCombatMode.DontShow   => Strings.KeyString("Settings/Camera/MiniviewCombatMode/DontShowTip"),
									MiniviewCombatMode.ShowPlayer => Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowPlayerTip"),
									MiniviewCombatMode.ShowEnemy  => Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowEnemyTip"),
									MiniviewCombatMode.Auto       => Strings.KeyString("Settings/Camera/MiniviewCombatMode/AutoTip"),
									_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
								}
							}
						}
					);
					// Preselects the current combat mode, or Auto if it is not selectable. As with
					// edge pan, the fallback is set before the handler is attached and does not
					// change the field.
					miniviewCombatMode.SelectedWidget = miniviewCombatModeBinding.HasWidgetForData(_miniviewCombatMode)
						? miniviewCombatModeBinding.GetWidgetForData(_miniviewCombatMode)
						: miniviewCombatModeBinding.GetWidgetForData(MiniviewCombatMode.Auto);

					miniviewBox.AddChild(miniviewCombatMode.WrapInLabeledBox(Strings.KeyString("Settings/Camera/MiniviewCombatModeLbl")));

					// Records the mode bound to whichever item the user picks.
					miniviewCombatMode.ListBox.SelectionManager.WidgetSelected += (_, _) => _miniviewCombatMode = miniviewCombatModeBinding.GetDataForWidget(miniviewCombatMode.SelectedWidget);
				}

				{
					var miniviewNonCombatMode = new DropList()
					{
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Camera/MiniviewNonCombatModeLblTip")
						}
					};

					// The non-combat list has no ShowEnemy entry. Its switch arms cover exactly
					// the three selectable values and throw for any other value.
					var miniviewNonCombatModeBinding = miniviewNonCombatMode.ListBox.Children.BindToData(
						SELECTABLE_MINIVIEW_NON_COMBAT_MODES,
						mode => new ListItem
						{
							TextProvider = mode switch
							{
								MiniviewNonCombatMode.DontShow   => Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/DontShow"),
								MiniviewNonCombatMode.ShowPlayer => Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/ShowPlayer"),
								MiniviewNonCombatMode.Auto       => Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/Auto"),
								_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
							},
							ToolTips =
							{
								TextProvider = mode switch
								{
									MiniviewNonCombatMode.DontShow   => Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/DontShowTip"),
									MiniviewNonCombatMode.ShowPlayer => Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/ShowPlayerTip"),
									MiniviewNonCombatMode.Auto       => Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/AutoTip"),
									_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
								}
							}
						}
					);
					// Falls back to Auto when the stored non-combat mode is not in the selectable
					// list.
					miniviewNonCombatMode.SelectedWidget = miniviewNonCombatModeBinding.HasWidgetForData(_miniviewNonCombatMode)
						? miniviewNonCombatModeBinding.GetWidgetForData(_miniviewNonCombatMode)
						: miniviewNonCombatModeBinding.GetWidgetForData(MiniviewNonCombatMode.Auto);

					miniviewBox.AddChild(miniviewNonCombatMode.WrapInLabeledBox(Strings.KeyString("Settings/Camera/MiniviewNonCombatModeLbl")));

					// Records the picked non-combat mode as the pending value.
					miniviewNonCombatMode.ListBox.SelectionManager.WidgetSelected += (_, _) => _miniviewNonCombatMode = miniviewNonCombatModeBinding.GetDataForWidget(miniviewNonCombatMode.SelectedWidget);
				}

				{
					// Lock rotation does not depend on either drop list and is always shown.
					var miniviewLockRotation = new ToggleButton()
					{
						TextProvider = Strings.KeyString("Settings/Camera/MiniviewLockRotation"),
						ToolTips     =
						{
							TextProvider = Strings.KeyString("Settings/Camera/MiniviewLockRotationTip")
						},
						Height     = 32,
						IsSelected = _miniviewLockRotation,
					};

					miniviewBox.AddChild(miniviewLockRotation);

					miniviewLockRotation.SelectionChanged += (_, _) => _miniviewLockRotation = miniviewLockRotation.IsSelected;
				}
			}

			// Attaches location tweens to the children of the page and of the pan, zoom, focus and
			// miniview boxes. This runs only after every row has been added, so all of those rows
			// are covered.
			WidgetRules.AddChildrenLocationTweens(page.Children);
			WidgetRules.AddChildrenLocationTweens(panBox.Children);
			WidgetRules.AddChildrenLocationTweens(zoomBox.Children);
			WidgetRules.AddChildrenLocationTweens(focusBox.Children);
			WidgetRules.AddChildrenLocationTweens(miniviewBox.Children);
		}
		#endregion Overrides of SettingsTab

		#region Selectable values
		/// <summary>
		/// These lists are bound to the drop lists and limit which values the user can pick. A
		/// current setting that is not in a list makes CreateSettingsGui fall back to a default
		/// item.
		/// </summary>
		private static readonly List<EdgePanMode> SELECTABLE_EDGE_PAN_MODES = new()
		{
			EdgePanMode.None,
			EdgePanMode.Analog,
			EdgePanMode.EightWay
		};

		/// <summary>
		/// Every entry needs matching arms in both combat-mode switches, or building the list
		/// throws.
		/// </summary>
		private static readonly List<MiniviewCombatMode> SELECTABLE_MINIVIEW_COMBAT_MODES = new()
		{
			MiniviewCombatMode.DontShow,
			MiniviewCombatMode.ShowPlayer,
			MiniviewCombatMode.ShowEnemy,
			MiniviewCombatMode.Auto
		};

		/// <summary>
		/// The non-combat choices, where every entry needs arms in both switches above.
		/// </summary>
		private static readonly List<MiniviewNonCombatMode> SELECTABLE_MINIVIEW_NON_COMBAT_MODES = new()
		{
			MiniviewNonCombatMode.DontShow,
			MiniviewNonCombatMode.ShowPlayer,
			MiniviewNonCombatMode.Auto
		};
		#endregion Selectable values
	}
}
