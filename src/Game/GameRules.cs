/*
 * Rule records that the game reads from serialized data: sounds, sprites, cursors, colors, tuning
 * numbers and per-part GUI settings, grouped under GameRules and GameGuiRules. Most of the types
 * only hold fields, which the reflective serializer fills through their Serialize attributes.
 * GameGuiRules and PartToggleGuiRules have constructors that first let the reader fill their
 * fields and then derive more data from them. GameGuiRules builds ID lookup dictionaries for part
 * triggers, targeters, toggles and colors, and PartToggleGuiRules gives each toggle choice a mode
 * number. BrushRules builds its tooltip lazily from its localized keys and the brush's current
 * hotkey binding.
 */
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Game.Gui.Build;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Gui.Paint;
using Garvetix.Game.Gui.Resources;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Windows;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Garvetix.Backgrounds;
using Garvetix.Localization;
using Garvetix.Input;
using Garvetix.Simulation;
using System;
using System.Collections.Generic;
using System.Linq;
using CircleRenderer = Halfling.Graphics.CircleRenderer;
using Color = Halfling.Graphics.Color;
using Direction = Halfling.Geometry.Direction;
using ISprite = Halfling.Graphics.ISprite;
using ISpriteBucket = Halfling.Graphics.ISpriteBucket;
using Shader = Halfling.Graphics.Shader;
using TopLeftBitmap = Halfling.Graphics.TopLeftBitmap;
using Vector2 = Halfling.Geometry.Vector2;
using Garvetix.Ships;

namespace Garvetix.Game
{
	/// <summary>
	/// Top-level rules record. Only GameGui and MaxFtlFuelPurchase carry PortableHash. Backgrounds
	/// and the three map transition values carry Serialize alone.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class GameRules
	{
		[Serialize, PortableHash]
		public GameGuiRules GameGui;
		[Serialize]
		public BackgroundRules Backgrounds;
		[Serialize] public Time MapTransitionDuration;
		[Serialize] public float MapTransitionSimZoomFactor;
		[Serialize] public float MapTransitionMapZoomFactor;
		[Serialize, PortableHash] public int MaxFtlFuelPurchase;
	}

	/// <summary>
	/// Settings for the in-game interface. Within this class only Minimap and MPPlayerColors carry
	/// PortableHash; the other fields are only serialized. Its GenericConstructor fills the four ID
	/// lookup properties after the read.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class GameGuiRules
	{
		[Serialize]
		public ISoundEffect MoneyTickUpSound;
		[Serialize]
		public ISoundEffect MoneyTickDownSound;
		[Serialize]
		public ISoundEffect FameTickUpSound;
		[Serialize]
		public ISoundEffect FameTickDownSound;
		[Serialize]
		public UIColorRules Colors;
		[Serialize]
		public ObjectIndicatorRules ObjectIndicators;
		[Serialize]
		public BuildGuiRules Build;
		[Serialize]
		public PaintGuiRules Paint;
		/// <summary>
		/// A jagged array: an array of brush arrays, whose inner arrays can differ in length.
		/// </summary>
		[Serialize]
		public BrushRules[][] Brushes;
		[Serialize]
		public Garvetix.Game.Gui.Crew.CrewGuiRules Crew;
		[Serialize]
		public ResourceGuiRules Resources;
		[Serialize] [PortableHash]
		public MinimapRules Minimap;
		[Serialize]
		public PartStatRules[] PartStats;
		[Serialize]
		public ISprite CloseHudButtonIcon;
		[Serialize]
		public ISprite RoofToggleOnIcon;
		[Serialize]
		public ISprite RoofToggleOffIcon;
		[Serialize]
		public ISprite FormationIcon;
		[Serialize]
		public ISprite CancelFormationIcon;
		[Serialize]
		public ISprite DirectControlOnIcon;
		[Serialize]
		public ISprite DirectControlOffIcon;
		[Serialize]
		public ISprite MoveIcon;
		[Serialize]
		public ISprite RotateIcon;
		[Serialize]
		public ISprite StrafeIcon;
		[Serialize]
		public ISprite AttackIcon;
		[Serialize]
		public ISprite SalvageIcon;
		[Serialize]
		public ISprite FtlJumpIcon;
		[Serialize]
		public ISprite HaltIcon;
		[Serialize]
		public ISprite SummonCrewIcon;
		[Serialize]
		public ISprite SpeedometerBacking;
		[Serialize]
		public ISprite SpeedometerNeedle;
		[Serialize]
		public Range<float> SpeedometerNeedleSpeedRange;
		[Serialize]
		public Range<Angle> SpeedometerNeedleAngleRange;
		[Serialize]
		public ISprite CrewEvaIcon;
		[Serialize]
		public ISprite UnderConstructionIcon;
		[Serialize]
		public ISprite ConstructionBlockedIcon;
		[Serialize]
		public ISprite NoControlIcon;
		[Serialize]
		public ISprite NewShipIcon;
		[Serialize]
		public Cursor MoveCursor;
		[Serialize]
		public Cursor StrafeCursor;
		[Serialize]
		public Cursor RotateCursor;
		[Serialize]
		public Cursor AttackCursor;
		[Serialize]
		public Cursor TargetCursor;
		[Serialize]
		public Cursor DirectControlAimCursor;
		[Serialize]
		public Cursor DirectControlAimDisabledCursor;
		[Serialize]
		public float DirectControlMaxTargetDistance;
		[Serialize]
		public CircleRenderer DirectControlSoftTargetCircle;
		[Serialize]
		public CircleRenderer DirectControlHardTargetCircle;
		/// <summary>
		/// This is the only Optional member of this class, so it is the one field here that the
		/// data may leave out.
		/// </summary>
		[Serialize(Optional = true)]
		public ISoundEffect DirectControlHardTargetSound;
		[Serialize]
		public ISprite CancelPartSelectionIcon;
		[Serialize]
		public ISprite TargetIcon;
		[Serialize]
		public ISprite CancelTargetIcon;
		[Serialize]
		public ISprite AutoThrustOffIcon;
		[Serialize]
		public ISprite AutoThrustOnIcon;
		[Serialize]
		public ISprite MenuIcon;
		[Serialize]
		public ISprite GalaxyMapIcon;
		[Serialize]
		public ISprite PauseSprite;
		[Serialize]
		public ISprite IncreaseSpeedSprite;
		[Serialize]
		public ISprite DecreaseSpeedSprite;

		/// <summary>
		/// The entries of these four arrays feed the ID dictionaries below. Each entry's ID must be
		/// unique within its own array, or construction throws.
		/// </summary>
		[Serialize]
		public PartTriggerGuiRules[] PartTriggers;
		[Serialize]
		public PartTargeterGuiRules[] PartTargeters;
		[Serialize]
		public PartToggleGuiRules[] PartToggles;
		[Serialize]
		public PartColorGuiRules[] PartColors;
		
		[Serialize]
		public ISoundEffect ErrorSound;
		[Serialize]
		public int ErrorFlashCount;
		[Serialize]
		public float ErrorFlashInterval;
		[Serialize]
		public ISprite ErrorFlashSprite;
		[Serialize]
		public ISoundEffect PlotCourseSound;
		[Serialize]
		public ISoundEffect SummonCrewSound;
		[Serialize]
		public Color ShipLogoColorFactor;
		[Serialize]
		public Color ShipLogoRedprintsColor;
		[Serialize]
		public Color ShipLogoUnselectedColorFactor;
		[Serialize]
		public Color FtlPointColor;
		[Serialize]
		public Cursor FtlJumpCursor;
		[Serialize]
		public CappedLine FtlJumpLine;
		[Serialize]
		public float FtlJumpLinePulseSpeed;

		/// <summary>
		/// These lookups are keyed by each entry's own ID field and are built once in the
		/// constructor from the arrays above. They have no Serialize attribute, so they are not
		/// read from data. They are get-only and typed as IReadOnlyDictionary, so callers can
		/// neither replace them nor add or remove entries through them.
		/// </summary>
		public IReadOnlyDictionary<ID<PartTriggerGuiRules>, PartTriggerGuiRules> TriggerGuisByID { get; }
		public IReadOnlyDictionary<ID<PartTargeterGuiRules>, PartTargeterGuiRules> TargeterGuisByID { get; }
		public IReadOnlyDictionary<ID<PartToggleGuiRules>, PartToggleGuiRules> ToggleGuisByID { get; }
		public IReadOnlyDictionary<ID<PartColorGuiRules>, PartColorGuiRules> ColorGuisByID { get; }

		[PortableHash]
		[Serialize]
		public Color[] MPPlayerColors;
		
		[GenericConstructor]
		public GameGuiRules(GenericSerialReader reader, ProgressTracker pt)
		{
			// This read must run first, because the loops below walk PartTriggers, PartTargeters,
			// PartToggles and PartColors, which only the read fills.
			reader.ReflectiveRead(this, pt: pt);

			// Dictionary.Add throws ArgumentException on a duplicate key. Two triggers with the
			// same TriggerID therefore stop construction instead of one quietly replacing the
			// other. An empty array gives an empty dictionary.
			var triggerGuisByID = new Dictionary<ID<PartTriggerGuiRules>, PartTriggerGuiRules>();
			foreach (var partTriggerRules in PartTriggers)
			{
				triggerGuisByID.Add(partTriggerRules.TriggerID, partTriggerRules);
			}
			this.TriggerGuisByID = triggerGuisByID;

			// This follows the same pattern as the triggers, keyed by TargeterID, and a duplicate
			// also throws.
			var targeterGuisByID = new Dictionary<ID<PartTargeterGuiRules>, PartTargeterGuiRules>();
			foreach (var partTargeterRules in PartTargeters)
			{
				targeterGuisByID.Add(partTargeterRules.TargeterID, partTargeterRules);
			}
			this.TargeterGuisByID = targeterGuisByID;

			// This follows the same pattern, keyed by ToggleID. Each PartToggleGuiRules has
			// already set its choices' ModeNum in its own constructor.
			var toggleGuisByID = new Dictionary<ID<PartToggleGuiRules>, PartToggleGuiRules>();
			foreach (var partToggleRules in PartToggles)
			{
				toggleGuisByID.Add(partToggleRules.ToggleID, partToggleRules);
			}
			this.ToggleGuisByID = toggleGuisByID;

			// This follows the same pattern, keyed by ColorID.
			var colorGuisByID = new Dictionary<ID<PartColorGuiRules>, PartColorGuiRules>();
			foreach (var partColorRules in PartColors)
			{
				colorGuisByID.Add(partColorRules.ColorID, partColorRules);
			}
			this.ColorGuisByID = colorGuisByID;
		}
	}

	/// <summary>
	/// Default colors for the player, enemies, allies and neutrals, plus alternative sets of the
	/// same four colors in ColorblindPresets.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class UIColorRules
	{
		[Serialize]
		public Color DefaultPlayerColor;
		[Serialize]
		public Color DefaultEnemyColor;
		[Serialize]
		public Color DefaultAllyColor;
		[Serialize]
		public Color DefaultNeutralColor;
		[Serialize]
		public ColorblindPreset[] ColorblindPresets;
	}

	/// <summary>
	/// One alternative palette: a localization key for its display name and one color for each of
	/// the four sides in UIColorRules.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class ColorblindPreset
	{
		[Serialize]
		public KeyString NameKey;
		[Serialize]
		public Color PlayerColor;
		[Serialize]
		public Color EnemyColor;
		[Serialize]
		public Color AllyColor;
		[Serialize]
		public Color NeutralColor;
	}

	[ReflectiveSerialization(Explicit = true)]
	class ObjectIndicatorRules
	{
		[Serialize]
		public float OffScreenDistFromEdge;
		[Serialize]
		public float TextOffset;
		[Serialize]
		public float ArrowDistFromEdge;
		[Serialize]
		public ISprite ArrowSprite;
		[Serialize]
		public ISprite PulseSprite;
		[Serialize]
		public float PulseInterval;
		/// <summary>
		/// The pulse effect is set by an interval and paired scale and alpha ranges.
		/// CustomIconPulseScaleRange is a separate scale range for custom icons. The ping below
		/// uses a duration with its own scale and alpha ranges.
		/// </summary>
		[Serialize]
		public Range<float> PulseScaleRange;
		[Serialize]
		public Range<float> CustomIconPulseScaleRange;
		[Serialize]
		public Range<float> PulseAlphaRange;
		[Serialize]
		public ISprite PingSprite;
		[Serialize]
		public float PingDuration;
		[Serialize]
		public Range<float> PingScaleRange;
		[Serialize]
		public Range<float> PingAlphaRange;
		[Serialize]
		public ISoundEffect PingSound;
		/// <summary>
		/// The ping has two sound fields, one general and one for enemies.
		/// </summary>
		[Serialize]
		public ISoundEffect EnemyPingSound;

		[Serialize]
		public Shader ShipIconGlowShader;
		[Serialize]
		public float ShipIconGlowShipScale;
		[Serialize]
		public float ShipIconGlowIterations;
		[Serialize]
		public float ShipIconGlowDisplacement;
		/// <summary>
		/// The sprites come in normal, highlighted and pressed triples for friendly, neutral and
		/// enemy ship dots, FTL points and FTL gates. The ship ghost color factors below follow the
		/// same three states.
		/// </summary>
		[Serialize]
		public Halfling.Graphics.ISprite FriendlyShipDotNormalSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FriendlyShipDotHighlightedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FriendlyShipDotPressedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite NeutralShipDotNormalSprite;
		[Serialize]
		public Halfling.Graphics.ISprite NeutralShipDotHighlightedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite NeutralShipDotPressedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite EnemyShipDotNormalSprite;
		[Serialize]
		public Halfling.Graphics.ISprite EnemyShipDotHighlightedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite EnemyShipDotPressedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FtlPointNormalSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FtlPointHighlightedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FtlPointPressedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FtlGateNormalSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FtlGateHighlightedSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FtlGatePressedSprite;
		[Serialize]
		public Halfling.Range<float> ShipSizeThresholdRange;
		[Serialize]
		public Halfling.Graphics.Color ShipGhostNormalColorFactor;
		[Serialize]
		public Halfling.Graphics.Color ShipGhostHighlightedColorFactor;
		[Serialize]
		public Halfling.Graphics.Color ShipGhostPressedColorFactor;
		[Serialize]
		public Halfling.Graphics.Color FtlGateColor;
		[Serialize]
		public NineSlice DestinationGateNineSlice;
		[Serialize]
		public float DestinationGateNineSlicePulseInterval;
		[Serialize]
		public float DestinationGateNineSlicePulseScaleBegin;
		[Serialize]
		public float DestinationGateNineSlicePulseScaleEnd;
		[Serialize]
		public Halfling.Graphics.Color SpaceStationColor;
	}

	[ReflectiveSerialization(Explicit = true)]
	class MirrorLineRules
	{
		[Serialize]
		public Color MirrorLineColor;
		[Serialize]
		public Halfling.Graphics.ISprite HandleSprite;
		[Serialize]
		public Vector2 HandleSize;
	}

	/// <summary>
	/// A selectable tile brush: its ID, the brush itself, a name key, an optional tip key and
	/// icon-name key, an icon and an optional default editor hotkey.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class BrushRules
	{
		[Serialize]
		public string ID;
		[Serialize(Alias = "")]
		public TileBrush Brush;
		[Serialize]
		public KeyString NameKey;
		[Serialize(Optional = true)]
		public KeyString IconNameKey;
		[Serialize(Optional = true)]
		public KeyString TipKey;
		[Serialize]
		public ISprite Icon;
		[Serialize(Optional = true)]
		public ViKey[] DefaultEditorHotkey;

		/// <summary>
		/// Caches the tooltip provider. It stays null until GetTooltipText first runs and is reused
		/// after that.
		/// </summary>
		private ReloadableFuncString _toolTipText;

		/// <summary>
		/// Creates the provider on the first call and returns the same instance on later calls. The
		/// text is a bold escaped name, an optional tip paragraph and an optional hotkey paragraph,
		/// with blank lines between them.
		/// </summary>
		public ITextProvider GetTooltipText()
		{
			if (_toolTipText == null)
			{
				// The lambda captures this brush, so NameKey, TipKey and the hotkey lookup are
				// read whenever the lambda is invoked, not when it is created.
				_toolTipText = new ReloadableFuncString(() =>
				{
					// The pooled builder is released when the using block ends. The return
					// evaluates sb.ToString() inside the block, before that release.
					using (Halfling.Pooling.TempStringBuilder.Alloc(out var sb))
					{
						// Only the name is XML-escaped before it is wrapped in bold tags. The tip
						// text below is appended as it is.
						sb.Append($"<b>{StringTools.EscapeForXml(NameKey.Text)}</b>");
						// The ?. operator makes a null TipKey count as empty, so a brush without a
						// tip shows just its bold name and any hotkey line.
						if (!string.IsNullOrEmpty(TipKey?.Text))
						{
							sb.Append($"\n\n{TipKey.Text}");
						}
						var hotkey = Inputs.GetBrushHotkey(this);
						// The primary binding is preferred and the secondary is the fallback. For
						// example, a null primary with a set secondary shows the secondary. With
						// neither bound, no hotkey line is added.
						var customInput = hotkey.Primary ?? hotkey.Secondary;
						if (customInput != null)
						{
							sb.Append($"\n\n{Strings.FormatText("BuildBox/BrushHotkeyFmt", customInput)}");
						}
						return sb.ToString();
					}
				});
			}

			return _toolTipText;
		}
	}

	/// <summary>
	/// GUI settings for one part trigger, found by TriggerID through GameGuiRules.TriggerGuisByID.
	/// Every field except TriggerID is Optional, so absent ones keep their type defaults: null, 0
	/// or false.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class PartTriggerGuiRules
	{
		[Serialize]
		public ID<PartTriggerGuiRules> TriggerID;
		[Serialize(Optional = true)]
		public ViKey[] DefaultHotkey;
		[Serialize(Optional = true)]
		public KeyString ButtonTextKey;
		[Serialize(Optional = true)]
		public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)]
		public ISprite ButtonSprite;
		[Serialize(Optional = true)]
		public int SortOrder;
		[Serialize(Optional = true)]
		public bool ShowWithShipCommands;
		[Serialize(Optional = true)]
		public bool OnlyOne;
	}

	/// <summary>
	/// GUI settings for one part targeter, found through GameGuiRules.TargeterGuisByID.
	/// HasCancelButton, TargetTypes, AllowAppend, AllowSameShipTarget and SnapToAngleDistance have
	/// initializers. They therefore start as true, ships and parts, true, true and 1, unless the
	/// reader writes other values.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class PartTargeterGuiRules
	{
		[Serialize]
		public ID<PartTargeterGuiRules> TargeterID;
		[Serialize(Optional = true)]
		public KeyString ButtonTextKey;
		[Serialize(Optional = true)]
		public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)]
		public ISprite ButtonSprite;
		[Serialize(Optional = true)]
		public KeyString CancelButtonTextKey;
		[Serialize(Optional = true)]
		public KeyString CancelButtonToolTipKey;
		[Serialize(Optional = true)]
		public ISprite CancelButtonSprite;
		
		[Serialize(Optional = true)]
		public Cursor Cursor;
		[Serialize(Optional = true)]
		public Cursor TargetObjectCursor;
		[Serialize(Optional = true)]
		public NineSlice OverrideTentativeTargetNineSlice;
		[Serialize(Optional = true)]
		public CircleRenderer OverrideTentativeTargetCircle;
		[Serialize(Optional = true)]
		public CappedLine TentativeTargetLine;

		[Serialize(Optional = true)]
		public ViKey[] DefaultHotkey;
		[Serialize(Optional = true)]
		public ViKey[] DefaultCancelHotkey;
		[Serialize(Optional = true)]
		public int SortOrder;
		[Serialize(Optional = true)]
		public bool ShowWithShipCommands;
		[Serialize(Optional = true)]
		public bool HasCancelButton = true;
		/// <summary>
		/// The flags are combined with |, so ships and parts are both allowed unless the data sets
		/// another value.
		/// </summary>
		[Serialize(Optional = true)]
		public PartTargeterTypes TargetTypes = PartTargeterTypes.Ships | PartTargeterTypes.Parts;
		[Serialize(Optional = true)]
		public bool AllowAppend = true;
		[Serialize(Optional = true)]
		public bool AllowSameShipTarget = true;
		[Serialize(Optional = true)]
		public ID<PartCategory>[] TargetPartCategories;
		[Serialize(Optional = true)]
		public Direction[] SnapToAngles;
		[Serialize(Optional = true)]
		public float SnapToAngleDistance = 1;
	}

	/// <summary>
	/// GUI settings for one part toggle: a style, the choices and an optional order for showing
	/// several modes. Entries are found through GameGuiRules.ToggleGuisByID.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class PartToggleGuiRules
	{
		[Serialize]
		public ID<PartToggleGuiRules> ToggleID;
		[Serialize]
		public PartToggleGuiStyle Style;
		[Serialize(Optional = true)]
		public PartToggleDisplayOrder MultipleModesDisplayOrder;
		[Serialize]
		public PartToggleChoice[] Choices;
		[Serialize(Optional = true)]
		public int SortOrder;
		[Serialize(Optional = true)]
		public bool ShowWithShipCommands;
		[Serialize(Optional = true)]
		public bool ShowInEditor;

		/// <summary>
		/// Reads the fields, then gives each choice a ModeNum: its explicit Mode when one is set,
		/// otherwise its index in Choices. For example, Modes null, null, 5 give ModeNum 0, 1, 5.
		/// Modes null, 0 give 0 and 0, because nothing here checks for repeats.
		/// </summary>
		[GenericConstructor]
		protected PartToggleGuiRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			// This loop must follow ReflectiveRead, because only the read fills Choices.
			for (var i = 0; i < Choices.Length; i++)
			{
				var choice = Choices[i];
				choice.ModeNum = choice.Mode ?? i;
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class PartToggleChoice
	{
		[Serialize]
		public ID<PartToggleChoice> ChoiceID;
		[Serialize(Optional = true)]
		public KeyString ButtonTextKey;
		[Serialize(Optional = true)]
		public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)]
		public ISprite ButtonSprite;
		[Serialize(Optional = true)]
		public ViKey[] DefaultHotkey;
		[Serialize(Optional = true)]
		public bool AllowHotkeyRevert;
		/// <summary>
		/// Nullable, so an absent Mode stays null and lets the index take its place.
		/// </summary>
		[Serialize(Optional = true)]
		public int? Mode;
		/// <summary>
		/// Has no Serialize attribute, so it is never read from data. The PartToggleGuiRules
		/// constructor sets it once the choices have been read.
		/// </summary>
		public int ModeNum;
	}

	/// <summary>
	/// Color picker settings for one part color slot, found through GameGuiRules.ColorGuisByID. The
	/// four ranges bound the hue, saturation, value and alpha that can be picked.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class PartColorGuiRules
	{
		[Serialize]
		public ID<PartColorGuiRules> ColorID;
		[Serialize]
		public ISprite ColoredSprite;
		[Serialize(Optional = true)]
		public KeyString ButtonTextKey;
		[Serialize(Optional = true)]
		public KeyString ButtonToolTipKey;
		[Serialize(Optional = true)]
		public ISoundEffect ColorChangeSound;
		/// <summary>
		/// The hue upper bound is Mathx.BitDecrement(360) instead of 360 itself, so the range stops
		/// short of the full turn. On a hue circle, 360 and 0 name the same hue.
		/// </summary>
		[Serialize(Optional = true)]
		public Range<float> HueRange = new Range<float>(0, Mathx.BitDecrement(360));
		[Serialize(Optional = true)]
		public Range<float> SaturationRange = new Range<float>(0, 1);
		[Serialize(Optional = true)]
		public Range<float> ValueRange = new Range<float>(0, 1);
		[Serialize(Optional = true)]
		public Range<float> AlphaRange = new Range<float>(0, 1);
		/// <summary>
		/// AllowAlpha defaults to false, while AlphaRange keeps its 0 to 1 default either way.
		/// </summary>
		[Serialize(Optional = true)]
		public bool AllowAlpha;
		[Serialize(Optional = true)]
		public int SortOrder;
		[Serialize(Optional = true)]
		public bool ShowWithShipCommands;
		[Serialize(Optional = true)]
		public bool ShowInEditor;
	}
}
