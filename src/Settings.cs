using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Backgrounds;
using Garvetix.Codex;
using Garvetix.Modes.Creative;
using Garvetix.Multiplayer;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix
{
	/// <summary>
	/// Static class that stores user settings.
	/// </summary>
	static class Settings
	{
		/// <summary>
		/// The minimum amount of auto saves the user can keep.
		/// </summary>
		public const int MIN_AUTO_SAVES_TO_KEEP = 1;
		/// <summary>
		/// The minimum amount of quick saves the user can keep.
		/// </summary>
		public const int MIN_QUICK_SAVES_TO_KEEP = 1;
		/// <summary>
		/// The minimum amount of lost ship files the user can keep.
		/// </summary>
		public const int MIN_LOST_SHIPS_TO_KEEP = 1;
		/// <summary>
		/// The minimum amount of time a user must set auto save to in <see cref="AutoSaveInterval"/>
		/// </summary>
		public static readonly Time MIN_AUTO_SAVE_INTERVAL = Time.FromMinutes( 1 );

		public static event EventHandler<EventArgs>? PartToolTipsDefaultToStatsChanged;
		public static event EventHandler<EventArgs>? PlayerNameOverrideChanged;

		[Setting] public static string? LastGameVersion { get; set; }
		[Setting] public static string? Language { get; set; }

		[Setting] public static bool IsFirstBoot { get; set; } = true;
		[Setting] public static GameApp.InitialState InitState { get; set; } = GameApp.InitialState.MainMenu;

		/// <summary>
		/// Graphics setting for lighting effects.
		/// </summary>
		[Setting] public static bool FancyLighting { get; set; } = true;
		/// <summary>
		/// Graphics setting for particle effects.
		/// </summary>
		[Setting] public static bool FancyParticles { get; set; } = true;
		/// <summary>
		/// Graphics setting for misc UI effects.
		/// </summary>
		[Setting] public static bool FancyUIEffects { get; set; } = true;
		/// <summary>
		/// Determines if assets are loaded without compression such as DXT5.
		/// </summary>
		[Setting] public static bool UncompressedTextures { get; set; } = false;
		/// <summary>
		/// This default is 1.25 rather than 1.
		/// </summary>
		[Setting] public static float ResolutionScale { get; set; } = 1.25f;
		[Setting] public static float PlanetResolutionScale { get; set; } = 1;
		/// <summary>
		/// Selects how many fps the game will target.
		/// </summary>
		[Setting] public static FpsTargetMode TargetFps { get; set; } = FpsTargetMode.FpsTarget30;

		/// <summary>
		/// Determines if clicking on a Ship deselects it.
		/// </summary>
		[Setting] public static bool AllowShipDeselection { get; set; } = false;
		/// <summary>
		/// <c>true</c> if clicking a part on a ship selects that individual part.
		///	<c>false</c> if CTRL must be held to select individual parts.
		/// </summary>
		[Setting] public static bool CtrlSelectsParts { get; set; } = true;
		[Setting] public static bool EnableCollisionAvoidance { get; set; } = true;
		[Setting] public static bool EnableArrivalMatching { get; set; } = true;
		[Setting] public static bool AutoRecallCrew { get; set; } = true;
		[Setting] public static bool PreferBlueprintMode { get; set; } = false;
		[Setting] public static bool BlueprintAutoPause { get; set; } = true;
		[Setting] public static bool ShowInvalidBlueprints { get; set; } = true;
		[Setting] public static bool ShowAllCommands { get; set; } = false;
		/// <summary>
		/// Determines if advanced commands are shown.
		/// </summary>
		[Setting] public static bool ShowAdvancedCommands { get; set; } = false;
		[Setting] public static bool AlwaysShowCommandWidgets { get; set; } = false;
		[Setting] public static bool PreferWorldRelativeAttackAngle { get; set; } = false;
		[Setting] public static bool PreferWorldRelativeFollowAngle { get; set; } = false;
		[Setting] public static bool DirectControlAutoFaceCursor { get; set; } = false;
		[Setting] public static bool DirectControlViewFollowsCursor { get; set; } = false;
		[Setting] public static bool DirectControlAutoRotateView { get; set; } = false;
		/// <summary>
		/// Keeps the view glued to the Ship at all times if enabled.
		/// </summary>
		[Setting] public static bool DirectControlLockCameraToShip { get; set; } = false;
		/// <summary>
		/// Keeps the view fitted to the Ship at all times if enabled.
		/// </summary>
		[Setting] public static bool DirectControlAutoZoomView { get; set; } = false;
		/// <summary>
		/// Shows the weapon coverage of the selected ship.
		/// </summary>
		[Setting] public static bool DirectControlShowWeaponCoverage { get; set; } = false;
		[Setting] public static bool ShipLibraryLargeIcons { get; set; } = false;
		[Setting] public static bool DisplayAllShips { get; set; } = false;
		[Setting] public static bool BuildAllowInsufficientCommand { get; set; }
		[Setting] public static bool ConstructExitsBuild { get; set; }
		[Setting] public static List<Role>? DefaultRoles { get; set; }
		/// <summary>
		/// Determines if all resource types are displayed or if only the ones currently needed by the ship are.
		/// </summary>
		[Setting] public static bool ShowAllResourceTypes { get; set; }
		[Setting] public static bool AutoSave { get; set; } = true;
		private static int p_autoSavesToKeep = 25;
		private static int p_quickSavesToKeep = 25;
		private static Time p_autoSaveInterval = Time.FromMinutes( 10 );
		[Setting]
		public static int AutoSavesToKeep { get => p_autoSavesToKeep; set => p_autoSavesToKeep = Mathx.Max( value, MIN_AUTO_SAVES_TO_KEEP ); }
		[Setting]
		public static int QuickSavesToKeep { get => p_quickSavesToKeep; set => p_quickSavesToKeep = Mathx.Max( value, MIN_QUICK_SAVES_TO_KEEP ); }
		/// <summary>
		/// The delay between autosaves.
		/// </summary>
		[Setting]
		public static Time AutoSaveInterval { get => p_autoSaveInterval; set => p_autoSaveInterval = (Time)Mathx.Max( (float)value, (float)MIN_AUTO_SAVE_INTERVAL ); }
		[Setting] public static bool SaveLostShips { get; set; } = true;
		private static int p_lostShipsToKeep = 25;
		[Setting]
		public static int LostShipsToKeep { get => p_lostShipsToKeep; set => p_lostShipsToKeep = Mathx.Max( value, MIN_LOST_SHIPS_TO_KEEP ); }
		[Setting] public static bool FtlAutoSave { get; set; } = true;
		/// <summary>
		/// How resource icons on stat bars should be displayed.
		/// </summary>
		/// <seealso cref="ResourceDisplayMode"/>
		[Setting] public static ResourceDisplayMode ResourceDisplayMode { get; set; } = ResourceDisplayMode.Context;
		[Setting] public static bool ShowOnShipIndicators { get; set; } = true;
		[Setting] public static bool ShowZoomedOutBlips { get; set; } = true;
		[Setting] public static bool ShowOffScreenBlips { get; set; } = true;
		[Setting] public static bool ShowBreadcrumbTrails { get; set; } = true;
		[Setting] public static bool ScreenShake { get; set; } = true;
		[Setting] public static bool UIAnimations { get; set; } = true;
		[Setting] public static bool ShowMidpointFocusWidget { get; set; } = true;
		[Setting] public static ImageFileFormat DefaultScreenshotFormat { get; set; } = ImageFileFormat.Png;
		[Setting] public static bool PreferBorderlessWindowToggle { get; set; } = false;
		private static float p_masterVolume = 0.5f;
		/// <summary>
		/// Volume for all sounds.
		/// </summary>
		/// <seealso cref="AudioGroups.Master"/>
		[Setting]
		public static float MasterVolume {
			get => p_masterVolume;
			set {
				p_masterVolume = value;
				ApplyMasterVolume();
			}
		}

		private static float p_effectsVolume = 1;
		/// <summary>
		/// Volume of sound effects.
		/// </summary>
		/// <seealso cref="AudioGroups.Effects"/>
		[Setting]
		public static float EffectsVolume {
			get => p_effectsVolume;
			set {
				p_effectsVolume = value;
				ApplyEffectsVolume();
			}
		}

		private static float p_musicVolume = 1;
		/// <summary>
		/// Volume of music.
		/// </summary>
		/// <seealso cref="AudioGroups.Music"/>
		[Setting]
		public static float MusicVolume {
			get => p_musicVolume;
			set {
				p_musicVolume = value;
				ApplyMusicVolume();
			}
		}

		private static float p_interfaceVolume = 1;
		/// <summary>
		/// Volume of interface sounds.
		/// </summary>
		/// <seealso cref="AudioGroups.Interface"/>

		[Setting]
		public static float InterfaceVolume {
			get => p_interfaceVolume;
			set {
				p_interfaceVolume = value;
				ApplyInterfaceVolume();
			}
		}

		[Setting]
		public static bool MuteWhenUnfocused { get; set; }

		/// <summary>
		/// Default paint scheme applied to ships.
		/// </summary>
		[Setting] public static PaintScheme? DefaultPaintScheme { get; set; }
		/// <summary>
		/// Disables the dimmed background behind menus and dialog boxes.
		/// </summary>
		[Setting] public static bool DontDimDialogBackgrounds {
			// This setting has no backing field. Its state lives in the dialog background colour,
			// so any alpha of 0 or less reads as true.
			get => DialogBase.GlobalBackgroundColorScale.A <= 0;
			// Zero makes the dim layer invisible and White restores it. Any custom colour scale
			// set elsewhere is overwritten.
			set => DialogBase.GlobalBackgroundColorScale = value ? Color.Zero : Color.White;
		}
		/// <summary>
		/// Disables the oscillating animation on parts during the construction or blueprint phase of building a ship
		/// </summary>
		[Setting] public static bool DontFlickerBlueprints { get; set; }
		/// <summary>
		/// Overrides the color of the player when set.
		/// </summary>
		[Setting] public static Color? PlayerColor { get; set; }
		/// <summary>
		/// Overrides the color of the enemy when set.
		/// </summary>
		[Setting] public static Color? EnemyColor { get; set; }
		/// <summary>
		/// Overrides the color of the ally when set.
		/// </summary>
		[Setting] public static Color? AllyColor { get; set; }
		/// <summary>
		/// Overrides the color of the neutral when set.
		/// </summary>
		[Setting] public static Color? NeutralColor { get; set; }

		[Setting] public static bool MiniviewLockRotation { get; set; }
		[Setting] public static float? MiniviewSize { get; set; }
		[Setting] public static bool ShowInteriors { get; set; }

		[Setting] public static bool ShowNewsOnStartup { get; set; } = true;
		/// <summary>
		/// Determine whether to rotate the minimap when the ship turns.
		/// </summary>
		[Setting] public static bool RotateMinimap { get; set; } = true;
		[Setting] public static MiniviewCombatMode MiniviewInCombatMode { get; set; } = MiniviewCombatMode.Auto;
		[Setting] public static MiniviewNonCombatMode MiniviewNotInCombatMode { get; set; } = MiniviewNonCombatMode.Auto;


		/// <summary>
		/// Determines if a health bar should be appear above the mouse over part.
		/// </summary>
		[Setting] public static bool ShowSelectedPartStatusBars { get; set; } = true;
		/// <summary>
		/// Determines if the lines connecting the ships and disembarked crew should be displayed.
		/// </summary>
		[Setting] public static bool ShowSpaceCrewLines { get; set; } = true;
		/// <summary>
		/// Determines if the lines connecting the ships and and resources that need to be recovered should be displayed.
		/// </summary>
		[Setting] public static bool ShowResourcePickupLines { get; set; } = true;
		/// <summary>
		/// Determines if weapons are enabled or not for direct control mode.
		/// </summary>
		[Setting] public static bool DirectControlEnableWeapons { get; set; } = true;
		/// <summary>
		/// Determines if aim assist is enabled or not for direct control mode.
		/// </summary>
		[Setting] public static bool DirectControlAimAssist { get; set; } = true;
		/// <summary>
		/// Determines if auto brake is enabled or not for direct control mode.
		/// </summary>
		[Setting] public static bool DirectControlAutoBrake { get; set; } = true;

		[Setting] public static bool BreakFormationToAttack { get; set; } = true;

		/// <summary>
		/// Which mods are currently enabled.
		/// </summary>
		[Setting] public static HashSet<AbsolutePath> EnabledMods { get; set; } = new ( );
		/// <summary>
		/// Whether the Autodisable Mods option is ticked
		/// </summary>
		[Setting] public static bool AutoDisableMods { get; set; } = true;
		/// <summary>
		/// Which simulation flags are being applied by default in creative mode.
		/// </summary>
		[Setting] public static SimGenerationFlags DefaultCreativeModeSimGenFlags { get; set; } = SimGenerationFlags.None;
		[Setting] public static string? DeleteFileOnStartup { get; set; }
		[Setting( WriteToLog = false )] public static string? FeedbackEmail { get; set; }
		[Setting( WriteToLog = false )] public static string? DefaultMPJoinHostname { get; set; }
		/// <summary>
		/// Override of the default configured player username in settings
		/// </summary>
		[Setting( WriteToLog = false )] public static string? PlayerNameOverride {
			get => p_playerNameOverride;
			set {
				// The event fires only on an actual change. Assigning the same value again,
				// including when settings are loaded, raises nothing.
				if ( value != p_playerNameOverride ) {
					p_playerNameOverride = value;
					PlayerNameOverrideChanged?.Invoke( null, EventArgs.Empty );
				}
			}
		}
		private static string? p_playerNameOverride = null;
		[Setting] public static bool EnableDesyncDebugging { get; set; }
		/// <summary>
		/// Determines if players blips are colored relative to their team, or if all blips except for the player's are one color.
		/// </summary>
		/// <seealso cref="MPBlipColorMode"/>
		[Setting] public static MPBlipColorMode MPBlipColorMode { get; set; } = MPBlipColorMode.FriendAndFoe;
		/// <summary>
		/// Allows display of damage points in multiplayer
		/// </summary>
		[Setting] public static bool MPShowDamagePoints { get; set; } = true;

		/// <summary>
		/// Saved custom rulesets
		/// </summary>
		[Setting] public static Dictionary<string, List<CustomRuleset>> CustomRulesets { get; set; } = new ( );

		[Setting] public static bool PreferLAN { get; set; } = false;
		[Setting] public static LobbyType PreferredLobbyType { get; set; } = LobbyType.CoOp;
		/// <summary>
		/// Determines whether to play friendly pings
		/// </summary>
		[Setting] public static bool PlayFriendlyPings { get; set; } = true;
		/// <summary>
		/// Determines whether to play enemy pings
		/// </summary>
		[Setting] public static bool PlayEnemyPings { get; set; } = true;

		[Setting] public static bool ShowTutorials { get; set; } = true;
		[Setting] public static bool AutoCollectNuggets { get; set; } = true;
		[Setting] public static bool ShowNewsAlerts { get; set; } = true;
		[Setting] public static int ShowNearbyMissionsCount { get; set; } = 3;
		[Setting] public static bool CycleMainMenuBackground { get; set; } = true;
		[Setting] public static int MainMenuBackgroundIndex { get; set; }
		[Setting] public static bool AnimateBackgrounds { get; set; } = true;
		[Setting] public static GridRenderer.GridStyle BackgroundGridStyle { get; set; } = GridRenderer.GridStyle.Crosses;
		[Setting] public static bool StickyFocus { get; set; } = true;
		[Setting] public static int PostShaderIndex { get; set; }
		[Setting] public static DpiScaleMode DpiScaleMode {
			get {
				if ( p_dpiScaleMode == null ) {
					p_dpiScaleMode = DpiScaleMode.Dpi100;
					// With no stored mode, picks one step below the largest scale the current
					// window allows, counting down from index 5. On a 2560x1440 window the Dpi200
					// check passes first, so the default becomes Dpi175. If only Dpi100 is
					// allowed, the loop never breaks and Dpi100 stays.
					for ( int dpiScaleMode = 5; dpiScaleMode > 0; dpiScaleMode-- ) {
						if ( IsDpiScaleAllowedForResolution( (DpiScaleMode)dpiScaleMode, App.Window.Size ) ) {
							// The mode found is lowered by one step so that the default leaves
							// headroom below the largest allowed scale.
							p_dpiScaleMode = (DpiScaleMode)( dpiScaleMode - 1 );
							break;
						}
					}
				}

				return p_dpiScaleMode.Value;
			}
			set {
				p_dpiScaleMode = value;
				ApplyDpiScaling( );
			}
		}
		private static DpiScaleMode? p_dpiScaleMode;
		/// <summary>
		/// Minimum window sizes for each interface scale, checked per axis in
		/// IsDpiScaleAllowedForResolution.
		/// </summary>
		public static readonly IntVector2 DPI_125_MIN_RESOLUTION = new IntVector2( 1699, 900 );
		public static readonly IntVector2 DPI_150_MIN_RESOLUTION = new IntVector2( 1920, 1080 );
		public static readonly IntVector2 DPI_175_MIN_RESOLUTION = new IntVector2( 2240, 1260 );
		public static readonly IntVector2 DPI_200_MIN_RESOLUTION = new IntVector2( 2560, 1440 );
		public static readonly IntVector2 DPI_250_MIN_RESOLUTION = new IntVector2( 3200, 1800 );
		public static readonly IntVector2 DPI_300_MIN_RESOLUTION = new IntVector2( 3840, 2160 );
		/// <summary>
		/// Determines the panning mode when the cursor gets near the end of the edge of the screen.
		/// </summary>
		[Setting] public static EdgePanMode EdgePanMode { get; set; } = EdgePanMode.Analog;
		/// <summary>
		/// Speed of edge panning.
		/// </summary>
		[Setting] public static float EdgePanSpeed { get; set; } = 15;
		/// <summary>
		/// Speed for keyboard panning of the viewport
		/// </summary>
		[Setting] public static float KeyboardPanSpeed { get; set; } = 15;
		/// <summary>
		/// Speed for keyboard zooming of the viewport
		/// </summary>
		[Setting] public static float KeyboardZoomSpeed { get; set; } = 10;
		/// <summary>
		/// Speed for keyboard rotation of the viewport.
		/// </summary>
		[Setting] public static Angle KeyboardRotSpeed { get; set; } = Angle.FromDegrees( 90 );
		/// <summary>
		/// Enable or disable zooming in and out when scrolling the mouse wheel.
		/// </summary>
		[Setting] public static bool EnableMouseWheelZoom { get; set; } = true;
		/// <summary>
		/// Inverts zooming. Scrolling down zooms in, and scrolling up zooms out.
		/// </summary>
		[Setting] public static bool InvertMouseWheelZoom { get; set; }
		/// <summary>
		/// Speed of which zooming is performed.
		/// </summary>
		[Setting] public static float MouseWheelZoomSpeed { get; set; } = 1.12f;
		[Setting] public static bool MouseWheelZoomAtCursor { get; set; } = true;
		/// <summary>
		/// When closing the build menu, restore the zoom to its previous state.
		/// </summary>
		[Setting] public static bool RestoreZoomOnToolboxExit { get; set; } = true;
		[Setting] public static bool ZoomOutOnFtl { get; set; } = true;

		[Setting] public static DefaultBuildTool DefaultBuildTool { get; set; } = DefaultBuildTool.Grab;
		[Setting] public static DefaultDecalTool DefaultDecalTool { get; set; } = DefaultDecalTool.Grab;
		[Setting] public static bool AutoTrackOnScreenShips { get; set; } = true;

		[Setting] public static bool AutoPauseOnLostFocus { get; set; } = true;
		/// <summary>
		/// This is a float rather than a bool. The default is 1.0.
		/// </summary>
		[Setting] public static float AutoSlowWhenEnemySpotted { get; set; } = 1.0f;
		[Setting] public static List<PaintScheme> PaintSchemes { get; set; } = new ( );
		[Setting] public static Dictionary<string, CodexPageState> CodexPageStates { get; set; } = new ( );

		[Setting] public static bool ShowMissingPartsWarning { get; set; } = true;
		[Setting] public static bool ShowAutoRemovedParts { get; set; } = true;
		[Setting] public static bool ShowAutoRemovedDecals { get; set; } = true;
		[Setting] public static bool BuildAutoRotate { get; set; } = true;
		[Setting] public static bool BuildAutoInteriors { get; set; } = true;
		[Setting] public static bool PaintAutoRotate { get; set; } = true;
		[Setting] public static bool PaintAllowOverwrite { get; set; } = true;
		[Setting] public static bool BuildAllowOverwrite { get; set; } = true;
		[Setting] public static bool BuildAutoDoors { get; set; } = true;
		[Setting] public static bool RequirePartialRefundConfirmation { get; set; } = true;
		[Setting] public static bool BuildShowNearestPaths { get; set; } = true;
		/// <summary>
		/// Show the little stat bars.
		/// </summary>
		[Setting] public static bool ShowStatBars { get; set; } = true;
		[Setting] public static bool CrewAutoRotate { get; set; } = true;
		[Setting] public static bool ShowCrewPaths { get; set; } = true;
		[Setting] public static bool ShowCrewHomes { get; set; } = true;
		[Setting] public static bool ShowUnselectedCrewAssignment { get; set; } = true;
		[Setting] public static bool ResourcesAutoRotate { get; set; } = true;
		[Setting] public static bool ShowResourceCounts { get; set; } = true;
		[Setting] public static bool ShowResourceTransfers { get; set; } = true;
		[Setting] public static bool ShowConstructionResourceDeliveries { get; set; } = true;
		[Setting] public static bool ShowUnselectedResourceAssignment { get; set; } = true;

		/// <summary>
		/// How many rows of build parts tools are displayed.
		/// </summary>
		[Setting] public static int RowsOfParts { get; set; } = 1;

		[Setting] public static bool GrabLeavesCorridors { get; set; } = true;
		[Setting] public static bool RepairAutoDoors { get; set; } = true;
		[Setting] public static bool DiscardBlueprintsWhenCanceling { get; set; } = true;
		[Setting] public static bool PartToolTips { get; set; } = true;
		[Setting] public static bool PartToolTipsDefaultToStats {
			get => p_partToolTipsDefaultToStats;
			set {
				// As with PlayerNameOverride, listeners are told only when the value really
				// changes.
				if ( value != p_partToolTipsDefaultToStats ) {
					p_partToolTipsDefaultToStats = value;
					PartToolTipsDefaultToStatsChanged?.Invoke( null, EventArgs.Empty );
				}
			}
		}
		private static bool p_partToolTipsDefaultToStats;

		/// <summary>
		/// Lock mouse position inside the game window.
		/// </summary>
		[Setting] public static bool LockCursor { get; set; }

		[Setting] public static bool EnableGifRecorder { get; set; }
		[Setting] public static bool DevModeSPRecording { get; set; }
		[Setting] public static bool DevModeSPRecordingAutoLoad { get; set; }
		[Setting] public static bool LoadBlueprintPaint { get; set; }
		[Setting] public static bool LoadBlueprintRoles { get; set; }
		[Setting] public static bool LoadBlueprintReplaceInsteadOfAdd { get; set; }
		[Setting] public static bool LoadBlueprintCrew { get; set; }
		[Setting] public static bool LoadBlueprintResources { get; set; }
		[Setting] public static bool LoadBlueprintsFlightInfo { get; set; }
		[Setting] public static bool LoadBlueprintTextInfo { get; set; }

		/// <summary>
		/// The current player colour is the user override when one is set, otherwise the ruleset
		/// default. The other three colour getters follow the same pattern, so they need the game
		/// rules to be loaded whenever no override is set.
		/// </summary>
		public static Color GetCurrentPlayerColor( ) {
			return PlayerColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultPlayerColor;
		}

		public static Color GetCurrentEnemyColor( ) {
			return EnemyColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultEnemyColor;
		}

		public static Color GetCurrentAllyColor( ) {
			return AllyColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultAllyColor;
		}

		public static Color GetCurrentNeutralColor( ) {
			return NeutralColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultNeutralColor;
		}

		/// <summary>
		/// Reads every property marked with <see cref="SettingAttribute"/> from the reader,
		/// falling back to and migrating values from the application preferences.
		/// </summary>
		public static void ReadFrom( GenericSerialReader reader ) {
			if ( reader == null )
				throw new ArgumentNullException( nameof(reader) );
			// Only public static properties with SettingAttribute are loaded. The same filter is
			// used by WriteTo and WriteSettingsToLog, so all three cover the same set.
			foreach ( PropertyInfo prop in typeof(Settings).GetProperties( BindingFlags.Public | BindingFlags.Static ) ) {
				var setting = prop.GetCustomAttribute<SettingAttribute>( );
				if ( setting == null )
					continue;

				// SettingAttribute.Name, when given, is the stored key, so it must stay the same
				// for saved files to load.
				string name = setting.Name ?? prop.Name;

				// Values in the settings reader take precedence. A name missing there is taken
				// from the application preferences and then removed from them, which migrates it
				// once.
				if ( reader.HasValueAt( name ) ) {
					object? readValue;

					// A value that fails to deserialize is skipped, so the property keeps its
					// default. A null result is also ignored.
					try {
						readValue = reader.ReadFromPath( name, prop.PropertyType );
					}
					catch {
						continue;
					}

					if ( readValue != null )
						prop.SetValue( null, readValue );
				}
				else if ( App.Preferences.ContainsKey( name ) ) {
					// A migrated value is assigned without a type check. If its type does not
					// match the property, SetValue throws and aborts the rest of the loading.
					prop.SetValue( null, App.Preferences.Get( name ) );
					App.Preferences.Remove( name );
				}
			}
		}
		/// <summary>
		/// Write settings to file using the same attribute as deserialization
		/// </summary>
		public static void WriteTo( GenericSerialWriter writer ) {
			if ( writer == null )
				throw new ArgumentNullException( nameof(writer) );

			foreach ( PropertyInfo prop in typeof(Settings).GetProperties( BindingFlags.Public | BindingFlags.Static ) ) {
				var setting = prop.GetCustomAttribute<SettingAttribute>( );
				if ( setting == null )
					continue;

				string name = setting.Name ?? prop.Name;
				// Every marked property is written, including nulls and those hidden from the log,
				// under the same key that ReadFrom uses.
				writer.WriteToPath( name, prop.GetValue( null ), prop.PropertyType );
			}
		}

		/// <summary>
		/// Applies the current settings.
		/// </summary>
		public static void ApplySettings( ) {
			// Deletes the file on a background task after a one-second delay, and ignores any
			// failure. The setting is cleared afterward, so the delete is tried only for this
			// start unless settings were saved before the task finished.
			if ( !string.IsNullOrEmpty( DeleteFileOnStartup ) ) {
				Task.Run( ( ) => {
					Thread.Sleep( 1000 );
					try { System.IO.File.Delete( DeleteFileOnStartup ); }
					catch { }
					DeleteFileOnStartup = null;
				}
				);
			}

			// Textures are set to DXT5 compression only when uncompressed textures are off.
			// Otherwise the library default is left unchanged.
			if ( !UncompressedTextures )
				App.Graphics.Textures.DefaultCompression = CompressionFormat.Dxt5_Normal;

			// Scaling is applied before the volumes and networking. Networking is skipped until it
			// has been initialized, and MaxSendRate applies it later.
			ApplyDpiScaling( );

			ApplyMasterVolume( );
			ApplyEffectsVolume( );
			ApplyMusicVolume( );
			ApplyInterfaceVolume( );

			if ( GameApp.IsNetworkingInitialized )
				ApplyNetworking( );
		}
		/// <summary>
		/// Writes every setting that allows it to the log.
		/// </summary>
		public static void WriteSettingsToLog( string prefix = "" ) {
			foreach ( PropertyInfo prop in typeof(Settings).GetProperties( BindingFlags.Public | BindingFlags.Static ) ) {
				var setting = prop.GetCustomAttribute<SettingAttribute>( );
				// Settings marked with WriteToLog = false, which hold names, addresses and player
				// lists, are never logged.
				if ( !prop.CanRead || setting == null || !setting.WriteToLog )
					continue;

				Logger.Log( $"{prefix}{prop.Name}: {prop.GetValue( null )}" );
			}
		}

		/// <summary>
		/// <seealso cref="GuiRoot.GlobalUIScale"/>
		/// </summary>
		public static void ApplyDpiScaling( ) {
			// Reads through the property, so the resolution-based default is computed and cached
			// on first use.
			var dpiScaleMode = DpiScaleMode;
			// Steps the mode down until the window is large enough for it. Dpi100 always passes,
			// so the loop stops there at the latest. The lowered mode is only applied, never
			// stored back, so a larger window later brings the chosen scale back.
			while ( !IsDpiScaleAllowedForResolution( dpiScaleMode, App.Window.Size ) )
				--dpiScaleMode;

			float newScale = 1;
			switch ( dpiScaleMode ) {
			case DpiScaleMode.Dpi100: newScale = 1.0f; break;
			case DpiScaleMode.Dpi125: newScale = 1.25f; break;
			case DpiScaleMode.Dpi150: newScale = 1.5f; break;
			case DpiScaleMode.Dpi175: newScale = 1.75f; break;
			case DpiScaleMode.Dpi200: newScale = 2.0f; break;
			case DpiScaleMode.Dpi250: newScale = 2.5f; break;
			case DpiScaleMode.Dpi300: newScale = 3.0f; break;
			// Only reached if a mode value outside Dpi100 to Dpi300 is stored.
			default:
				throw new ArgumentOutOfRangeException( );
			}

			// The cursor is scaled by the same factor as the interface so that both stay in
			// proportion.
			GuiRoot.GlobalUIScale = newScale;
			App.Window.Cursors.CursorScale = newScale;
		}

		/// <summary>
		/// <seealso cref="GuiRoot.GlobalUIScale"/>
		/// </summary>
		public static bool IsDpiScaleAllowedForResolution( DpiScaleMode dpiScaleMode, IntVector2 resolution ) {
			// A scale is allowed only when both width and height reach its minimum. A 1920x1000
			// window fails Dpi150 because its height is under 1080.
			switch ( dpiScaleMode ) {
			case DpiScaleMode.Dpi100:
				return true;
			case DpiScaleMode.Dpi125:
				return resolution.X >= DPI_125_MIN_RESOLUTION.X &&
						resolution.Y >= DPI_125_MIN_RESOLUTION.Y;
			case DpiScaleMode.Dpi150:
				return resolution.X >= DPI_150_MIN_RESOLUTION.X &&
						resolution.Y >= DPI_150_MIN_RESOLUTION.Y;
			case DpiScaleMode.Dpi175:
				return resolution.X >= DPI_175_MIN_RESOLUTION.X &&
						resolution.Y >= DPI_175_MIN_RESOLUTION.Y;
			case DpiScaleMode.Dpi200:
				return resolution.X >= DPI_200_MIN_RESOLUTION.X &&
						resolution.Y >= DPI_200_MIN_RESOLUTION.Y;
			case DpiScaleMode.Dpi250:
				return resolution.X >= DPI_250_MIN_RESOLUTION.X &&
						resolution.Y >= DPI_250_MIN_RESOLUTION.Y;
			case DpiScaleMode.Dpi300:
				return resolution.X >= DPI_300_MIN_RESOLUTION.X &&
						resolution.Y >= DPI_300_MIN_RESOLUTION.Y;
			default:
				throw new ArgumentOutOfRangeException( nameof(dpiScaleMode), dpiScaleMode, null );
			}
		}

		public static void ApplyMasterVolume( ) {
			// These apply methods do nothing before the audio groups exist. ApplySettings calls
			// them again once it runs.
			if ( AudioGroups.IsInitialized ) {
				AudioGroups.Master.Volume = MasterVolume;
				// Music playback speed drops to 0 when either music or master volume is 0, so
				// music pauses instead of playing silently. ApplyMusicVolume repeats this, so
				// changing either volume keeps the rule.
				AudioGroups.Music.Speed = MusicVolume * MasterVolume > 0 ? 1 : 0;
			}
		}

		public static void ApplyEffectsVolume( ) {
			if ( AudioGroups.IsInitialized )
				AudioGroups.Effects.Volume = EffectsVolume;
		}

		public static void ApplyMusicVolume( ) {
			if ( AudioGroups.IsInitialized ) {
				AudioGroups.Music.Volume = MusicVolume;
				AudioGroups.Music.Speed = MusicVolume * MasterVolume > 0 ? 1 : 0;
			}
		}

		public static void ApplyInterfaceVolume( ) {
			if ( AudioGroups.IsInitialized )
				AudioGroups.Interface.Volume = InterfaceVolume;
		}

		/// <summary>
		/// <seealso cref="GameApp.Messenger"/>
		/// </summary>
		public static void ApplyNetworking( ) {
			// The setting is multiplied by 1000 before it reaches the messenger, so the default
			// 1000 becomes 1,000,000.
			GameApp.Messenger.MaxSendRate = MaxSendRate * 1000;
		}

		private static long p_maxSendRate = 1000;
		[Setting]
		public static long MaxSendRate {
			get => p_maxSendRate;
			set {
				// Reapplies only on a real change, and only once networking is up. Otherwise
				// ApplySettings pushes the value later.
				if ( value != p_maxSendRate ) {
					p_maxSendRate = value;
					if ( GameApp.IsNetworkingInitialized )
						ApplyNetworking( );
				}
			}
		}

		[Setting] public static int GifRecorderSeconds { get; set; } = 10;
		/// <summary>
		/// <inheritdoc cref="GifRecorderSeconds" />
		/// </summary>
		[Setting] public static int GifRecorderFramerate { get; set; } = 20;
		/// <summary>
		/// <inheritdoc cref="GifRecorderSeconds" />
		/// </summary>
		[Setting] public static int GifRecorderResolution { get; set; } = 480;
		[Setting] public static bool ShowTipsOnStartup { get; set; } = true;
		/// <summary>
		/// Both log and recording counts default to 10 and are not clamped.
		/// </summary>
		[Setting] public static int KeepLogFiles { get; set; } = 10;
		/// <summary>
		/// <inheritdoc cref="KeepLogFiles" />
		/// </summary>
		[Setting] public static int KeepRecFiles { get; set; } = 10;
		/// <summary>
		/// Default values for new games in creative and career mode
		/// </summary>
		[Setting] public static int DefaultCreativeModeMapSize { get; set; }
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static int DefaultCareerModeMapSize { get; set; }
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static bool DefaultCareerModeDisableCrewConstruction { get; set; }
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static bool DefaultCareerModeDisableExploration { get; set; }
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static bool DefaultCareerModeDisableSalvaging { get; set; }
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static int DefaultCareerModeStarterShip { get; set; }
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static int DefaultCareerModeCombatDifficulty { get; set; } = -1;
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static int DefaultCareerModeEconDifficulty { get; set; } = -1;
		/// <summary>
		/// <inheritdoc cref="DefaultCreativeModeMapSize" />
		/// </summary>
		[Setting] public static int DefaultCareerModeCrewScarcity { get; set; } = -1;
		/// <summary>
		/// Players muted in multiplayer chat.
		/// </summary>
		[Setting( WriteToLog = false )] public static HashSet<string> MutedPlayers { get; set; } = new ( );
		/// <summary>
		/// Players banned from multiplayer games.
		/// </summary>
		[Setting( WriteToLog = false )] public static HashSet<string> BannedPlayers { get; set; } = new ( );
		[Setting] public static HashSet<string> ReadNewsArticles { get; set; } = new ( );
		/// <summary>
		/// News alerts hidden by the user.
		/// </summary>
		[Setting] public static HashSet<string> HiddenNewsAlerts { get; set; } = new ( );
		/// <summary>
		/// The default is an empty string, not null.
		/// </summary>
		[Setting] public static string DefaultAuthorName { get; set; } = "";
	}
}
