/*
 * Holds the game's widget style rules (fonts, cursors, shaders, colours, sounds and widget
 * templates) that are filled from serialized data, plus static helpers that attach tween, sound
 * and blur behaviour to widgets. Loading goes through ReadFrom. It first calls InitializeDefaults
 * to hook triggers, dialog texts and hotkeys onto the library's static Default widgets, then
 * forces the static Default widget properties to be created. After that it reads the serialized
 * content into a new instance and finally runs InitializeCustom on the loaded templates. The
 * animation callbacks check Settings.UIAnimations each time they fire rather than once at setup,
 * so turning the setting off takes effect on the next trigger. Horizontal and vertical tab pages
 * share one weak table that carries the previously active page from its deactivation to the next
 * page's activation.
 */
using System;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using JetBrains.Annotations;
using Garvetix.Input;
using Garvetix.Steamworks;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Windows;
using Steamworks;
using Font = Halfling.Graphics.Text.Font;

namespace Garvetix.Gui
{
	/// <summary>
	/// Instances come from ReadFrom. The static helpers work without an instance, but the dialog
	/// sound triggers read Instance when they fire, so GameApp.Rules.Widgets must be loaded by
	/// then.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class WidgetRules
	{
		/// <summary>
		/// Read through GameApp.Rules.Widgets on every access with no caching, so it reflects
		/// whatever rules object is current at the time of the call.
		/// </summary>
		public static WidgetRules Instance { get { return GameApp.Rules.Widgets; } }
		/// <summary>
		/// Maps a tab page container to the page that last deactivated in it. The deactivation
		/// triggers write the entry and the activation triggers read and then remove it. The
		/// container key is held weakly by the table and the page is held through a WeakReference,
		/// so neither is kept alive by this table alone.
		/// </summary>
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WidgetChildren<ScrollBox>, System.WeakReference<ScrollBox>> s_prevActiveTabs = new System.Runtime.CompilerServices.ConditionalWeakTable<WidgetChildren<ScrollBox>, WeakReference<ScrollBox>>();

		/// <summary>
		/// Forwards to the global Font.Default, so loading a value here replaces the default font
		/// for everything that reads Font.Default, not only widgets built from these rules.
		/// </summary>
		[Serialize] public Font DefaultFont { get => Font.Default; private set => Font.Default = value; }
        [Serialize] public Font ShadowFont { get; set; }
        [Serialize] public Font GlowFont { get; set; }
        [Serialize] public Font ShadowGlowFont { get; set; }

        /// <summary>
        /// Forwards to App.Director.DefaultCursor, so deserializing it changes the director's
        /// cursor directly instead of storing a copy here.
        /// </summary>
        [Serialize] public Cursor DefaultCursor { get { return App.Director.DefaultCursor; } set { App.Director.DefaultCursor = value; } }
		[Serialize] public Cursor RightClickCursor;
		[Serialize] public Cursor InvalidCursor;
		[Serialize] public Shader PulsingTextShader;
		[Serialize] public Shader DisabledIconShader;
		[Serialize] public Shader PulsingIconShader;
		[Serialize] public Shader GrayscaleIconShader;
		[Serialize] public Shader BlurShader;
		[Serialize] public int BlurPasses;
		/// <summary>
		/// Used only by AddBlur's fallback path when Settings.FancyUIEffects is off. It is set as
		/// the graphics material before the nine slices are drawn as plain quads.
		/// </summary>
		[Serialize] public IMaterial BlurFallbackMaterial;
		[Serialize] public Color GoodTextColor;
		[Serialize] public Color BadTextColor;
		[Serialize] public Color MoneyTextColor;
		[Serialize] public Color InsufficientMoneyTextColor;
		[Serialize] public Color MoneyRefundTextColor;
		[Serialize] public Color FameTextColor;
		[Serialize] public Color InsufficientFameTextColor;
		[Serialize] public Color FuelTextColor;
		[Serialize] public Color InsufficientFuelTextColor;
		[Serialize] public ISprite ResizerTLBRIcon, ResizerTRBLIcon;
		[Serialize] public ISprite MoverIcon;

		/// <summary>
		/// Read through Instance by the activation and deactivation triggers that AddDialogTweens
		/// installs.
		/// </summary>
		[Serialize] public ISoundEffect DialogOpenSoundEffect,
										DialogCloseSoundEffect,
										DragAndDropCompleteSoundEffect;

		/// <summary>
		/// Expression-bodied entries return the library's static Default objects, so serialized
		/// content read into them edits those shared defaults themselves. The reflective pass in
		/// ReadFrom touches these Default properties before the read.
		/// </summary>
		[Serialize(ReadContentOnly = true)] public Widget             Widget             => Widget.Default;
		[Serialize(ReadContentOnly = true)] public StaticWidget       StaticWidget       => StaticWidget.Default;
		[Serialize(ReadContentOnly = true)] public DynamicWidget      DynamicWidget      => DynamicWidget.Default;
		/// <summary>
		/// Entries with initializers are new objects that belong to this rules instance. They have
		/// no setter, so serialized data can only fill in the existing object. They are created
		/// when ReadFrom runs new WidgetRules(), which is after InitializeDefaults has already
		/// hooked the static defaults.
		/// </summary>
		[Serialize(ReadContentOnly = true)] public StaticWidget       HollowWidget       { get; }        = new StaticWidget();
		[Serialize(ReadContentOnly = true)] public SimpleBox          SimpleBox          => SimpleBox.Default;
		[Serialize(ReadContentOnly = true)] public LayoutBox          LayoutBox          => LayoutBox.Default;
		[Serialize(ReadContentOnly = true)] public SimpleBox          MaskedSimpleBox    { get; }        = new SimpleBox();
		[Serialize(ReadContentOnly = true)] public LayoutBox          MaskedLayoutBox    { get; }        = new LayoutBox();
		[Serialize(ReadContentOnly = true)] public ScrollBox          ScrollBox          => ScrollBox.Default;
		[Serialize(ReadContentOnly = true)] public ListBox            ListBox            => ListBox.Default;
		[Serialize(ReadContentOnly = true)] public WindowBox          WindowBox          => WindowBox.Default;
		[Serialize(ReadContentOnly = true)] public TabBox             TabBox             => TabBox.Default;
		[Serialize(ReadContentOnly = true)] public Label              Label              => Label.Default;
		[Serialize(ReadContentOnly = true)] public Image              Image              => Image.Default;
		[Serialize(ReadContentOnly = true)] public Button             Button             => Button.Default;
		[Serialize(ReadContentOnly = true)] public SelectableButton   SelectableButton   => SelectableButton.Default;
		[Serialize(ReadContentOnly = true)] public ToggledImageButton ToggledImageButton => ToggledImageButton.Default;
		[Serialize(ReadContentOnly = true)] public ImageButton        ImageButton        => ImageButton.Default;
		[Serialize(ReadContentOnly = true)] public ListItem           ListItem           => ListItem.Default;
		[Serialize(ReadContentOnly = true)] public ImageListItem      ImageListItem      => ImageListItem.Default;
		[Serialize(ReadContentOnly = true)] public ScrollBox          MaskedScrollBox    { get; }        = new ScrollBox();
		[Serialize(ReadContentOnly = true)] public ListBox            MaskedListBox      { get; }        = new ListBox();
		[Serialize(ReadContentOnly = true)] public TabBox             MaskedTabBox       { get; }        = new TabBox();
		[Serialize(ReadContentOnly = true)] public StaticWidget       BoxInnerShadow     { get; }        = new StaticWidget();
		[Serialize(ReadContentOnly = true)] public Button             SquareButton       { get; }        = new Button();
		[Serialize(ReadContentOnly = true)] public Button             FlatButton         { get; }        = new Button();
		[Serialize(ReadContentOnly = true)] public Button             OkayButton         { get; }        = new Button();
		[Serialize(ReadContentOnly = true)] public Button             GoodButton         { get; }        = new Button();
		[Serialize(ReadContentOnly = true)] public Button             BadButton          { get; }        = new Button();
		[Serialize(ReadContentOnly = true)] public Button             TitleBarButton     { get; }        = new Button();
		[Serialize(ReadContentOnly = true)] public MenuSeparator      VerticalSeparator  { get; }        = new MenuSeparator();
		[Serialize(ReadContentOnly = true)] public Button             MainMenuButton     { get; }        = new Button();
		[Serialize(ReadContentOnly = true)] public ImageButton        MainMenuIconButton { get; }        = new ImageButton();
		[Serialize(ReadContentOnly = true)] public ImageButton        SelectedMainMenuButton { get; }    = new ImageButton();
		[Serialize(ReadContentOnly = true)] public MenuCategory       MainMenuCategory   { get; }        = new MenuCategory();
		[Serialize(ReadContentOnly = true)] public MenuItem           MainMenuItem        { get; }       = new MenuItem();
		[Serialize(ReadContentOnly = true)] public ListItem           CodexItem          { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           TabButton          => TabBox.DefaultTabButton;
		/// <summary>
		/// Built from TabBox.DefaultTabButton at construction time, so it starts from the default
		/// tab button instead of a blank ListItem before its own serialized content is applied.
		/// </summary>
		[Serialize(ReadContentOnly = true)] public ListItem           LeftTabButton      { get; }        = new ListItem(TabBox.DefaultTabButton);
		[Serialize(ReadContentOnly = true)] public ScrollBox          TabPageBox         => TabBox.DefaultPageBox;
		/// <summary>
		/// Built from TabBox.DefaultPageBox. InitializeCustom then clears its triggers and installs
		/// a vertical slide pair in place of the horizontal one.
		/// </summary>
		[Serialize(ReadContentOnly = true)] public ScrollBox          VerticalTabPageBox { get; }        = new ScrollBox(TabBox.DefaultPageBox);
		[Serialize(ReadContentOnly = true)] public ImageListItem      ToolButton         { get; }        = new ImageListItem();
		[Serialize(ReadContentOnly = true)] public ImageListItem      IconItem           { get; }        = new ImageListItem();
		[Serialize(ReadContentOnly = true)] public ImageButton        PopoutButton       { get; }        = new ImageButton();
		[Serialize(ReadContentOnly = true)] public ImageButton        FlatPopoutButton   { get; }        = new ImageButton();
		[Serialize(ReadContentOnly = true)] public TreeItem           TreeItem           => TreeItem.Default;
		[Serialize(ReadContentOnly = true)] public ToggledImageButton SwitchButton       { get; }        = new ToggledImageButton();
		[Serialize(ReadContentOnly = true)] public ToggledImageButton OffAlertSwitchButton { get; }     = new ToggledImageButton();
		[Serialize(ReadContentOnly = true)] public ToggleButton       ToggleCheckButton  => ToggleButton.DefaultCheck;
		[Serialize(ReadContentOnly = true)] public ToggleButton       ToggleRadioButton  => ToggleButton.DefaultRadio;
		[Serialize(ReadContentOnly = true)] public ToggleButton       ToggleExpanderButton => ToggleButton.DefaultExpander;
		[Serialize(ReadContentOnly = true)] public ToggleButton       HorizontalExpanderButton { get; }  = new ToggleButton(ToggleButton.Style.Expander);
		[Serialize(ReadContentOnly = true)] public ToggleButton       VerticalExpanderButton   { get; }  = new ToggleButton(ToggleButton.Style.Expander);
		/// <summary>
		/// Gets its anchor and open/close tween in InitializeCustom, after its serialized content
		/// has been read.
		/// </summary>
		[Serialize(ReadContentOnly = true)] public LayoutBox          CategoryBox        { get; }        = new LayoutBox();
		[Serialize(ReadContentOnly = true)] public WindowBox          FixedWindowBox     { get; }        = new WindowBox();
		[Serialize(ReadContentOnly = true)] public DropButton         DropButton         => DropButton.Default;
		[Serialize(ReadContentOnly = true)] public DropList           DropList           => DropList.Default;
		[Serialize(ReadContentOnly = true)] public ScrollBar          HorizontalScrollBar => ScrollBar.DefaultHorizontal;
		[Serialize(ReadContentOnly = true)] public ScrollBar          VerticalScrollBar => ScrollBar.DefaultVertical;
		[Serialize(ReadContentOnly = true)] public ScrollBar          HorizontalSlider   => ScrollBar.DefaultHorizontalSlider;
		[Serialize(ReadContentOnly = true)] public ProgressBar        ProgressBar        => ProgressBar.Default;
		[Serialize(ReadContentOnly = true)] public ProgressBar        ProgressBarWhite  { get; }         = new ProgressBar();
		[Serialize(ReadContentOnly = true)] public ProgressBar        ThinProgressBarGood { get; }       = new ProgressBar();
		[Serialize(ReadContentOnly = true)] public ProgressBar        ThinProgressBarBad { get; }        = new ProgressBar();
        [Serialize(ReadContentOnly = true)] public ProgressBar        ThinProgressBarFame { get; }       = new ProgressBar();
        [Serialize(ReadContentOnly = true)] public Image              ProgressDotEmpty   { get; }        = new Image();
		[Serialize(ReadContentOnly = true)] public Image              ProgressDotGood    { get; }        = new Image();
		[Serialize(ReadContentOnly = true)] public Image              ProgressDotBad { get; }            = new Image();
		[Serialize(ReadContentOnly = true)] public Image              ProgressDotFame { get; }           = new Image();
        [Serialize(ReadContentOnly = true)] public ProgressBar        StatBar { get; }                   = new ProgressBar();
        [Serialize(ReadContentOnly = true)] public StaticWidget       IdealStatBar { get; }              = new StaticWidget();
        [Serialize(ReadContentOnly = true)] public TextEditField      SingleLineTextEditField => TextEditField.DefaultSingleLine;
		[Serialize(ReadContentOnly = true)] public TextEditField      SingleLinePasswordTextEditField => TextEditField.DefaultSingleLinePassword;
		[Serialize(ReadContentOnly = true)] public TextEditField      MultiLineTextEditField => TextEditField.DefaultMultiLine;
		[Serialize(ReadContentOnly = true)] public TextEditField      MultiLineWrappedTextEditField => TextEditField.DefaultMultiLineWrapped;
		[Serialize(ReadContentOnly = true)] public MenuBar            MenuBar            => MenuBar.Default;
		[Serialize(ReadContentOnly = true)] public MenuItem           MenuItem => MenuItem.Default;
		[Serialize(ReadContentOnly = true)] public MenuToggleItem     MenuToggleCheckItem => MenuToggleItem.DefaultCheck;
		[Serialize(ReadContentOnly = true)] public MenuToggleItem     MenuToggleRadioItem => MenuToggleItem.DefaultRadio;
		[Serialize(ReadContentOnly = true)] public MenuCategory       MenuCategory       => MenuCategory.Default;
		[Serialize(ReadContentOnly = true)] public MenuCategory       HamburgerMenuDown  { get; }        = new MenuCategory();
		[Serialize(ReadContentOnly = true)] public MenuCategory       HamburgerMenuUp    { get; }        = new MenuCategory();
		[Serialize(ReadContentOnly = true)] public MenuCategory       HamburgerButtonDown { get; }       = new MenuCategory();
		[Serialize(ReadContentOnly = true)] public MenuCategory       HamburgerButtonUp  { get; }        = new MenuCategory();
		[Serialize(ReadContentOnly = true)] public MenuCategory       HamburgerFlatButtonDown { get; }   = new MenuCategory();
		[Serialize(ReadContentOnly = true)] public MenuCategory       HamburgerFlatButtonUp { get; }     = new MenuCategory();
		[Serialize(ReadContentOnly = true)] public MenuSubCategory    MenuSubCategory    => MenuSubCategory.Default;
		[Serialize(ReadContentOnly = true)] public MenuSeparator      MenuSeparator      => MenuSeparator.Default;
		[Serialize(ReadContentOnly = true)] public ContextMenu        ContextMenu        => ContextMenu.Default;
		[Serialize(ReadContentOnly = true)] public ImageButton        UndoButton         { get; }        = new ImageButton();
		[Serialize(ReadContentOnly = true)] public ImageButton        RedoButton         { get; }        = new ImageButton();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowUpLeft        { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowUp            { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowUpRight       { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowRight         { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowDownRight     { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowDown          { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowDownLeft      { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ListItem           ArrowLeft          { get; }        = new ListItem();
		[Serialize(ReadContentOnly = true)] public ToolTipLabel       ToolTipLabel       => ToolTipLabel.Default;
		[Serialize(ReadContentOnly = true)] public ZeroButtonDialog   ZeroButtonDialog   => ZeroButtonDialog.Default;
		[Serialize(ReadContentOnly = true)] public OneButtonDialog    OneButtonDialog    => OneButtonDialog.Default;
		[Serialize(ReadContentOnly = true)] public TwoButtonDialog    TwoButtonDialog    => TwoButtonDialog.Default;
		[Serialize(ReadContentOnly = true)] public ThreeButtonDialog  ThreeButtonDialog  => ThreeButtonDialog.Default;
		[Serialize(ReadContentOnly = true)] public OneButtonTextEntryDialog OneButtonTextEntryDialog => OneButtonTextEntryDialog.Default;
		[Serialize(ReadContentOnly = true)] public TwoButtonTextEntryDialog TwoButtonTextEntryDialog => TwoButtonTextEntryDialog.Default;
		[Serialize(ReadContentOnly = true)] public TwoButtonTextEntryDialog TwoButtonPasswordEntryDialog => TwoButtonTextEntryDialog.DefaultPassword;
		[Serialize(ReadContentOnly = true)] public Image              PopoutConnector { get; }           = new Image();
        /// <summary>
        /// Each of these two nine-slices wraps its own fresh Widget, so they share no owner with
        /// each other or with any template.
        /// </summary>
        [Serialize(ReadContentOnly = true)] public WidgetNineSlice     DragCandidateNineSlice { get; }    = new WidgetNineSlice(new Widget());
		[Serialize(ReadContentOnly = true)] public WidgetNineSlice	   DragHoverNineSlice { get; }        = new WidgetNineSlice(new Widget());

        //--- TWEENS ---
        public static void AddChildrenLocationTweens<TChild>(WidgetChildren<TChild> children) where TChild : Widget
		{
			// Tweens only the children present at this moment and uses the default 0.1 duration.
			// Children added later need their own AddWidgetLocationTweens call.
			if (children == null) throw new ArgumentNullException("children");

			foreach (var child in children)
				AddWidgetLocationTweens(child);
		}
		/// <summary>
		/// Makes a widget glide to a new local position instead of jumping. On each local rect
		/// change it adds an offset that starts at the old position and fades to zero over duration
		/// seconds. The influencer and requiresSetup variables are captured by the event handlers,
		/// so each call keeps its own state per widget. Calling it twice on one widget adds a
		/// second independent set of handlers.
		/// </summary>
		public static void AddWidgetLocationTweens(Widget widget, float duration = 0.1f)
		{
			if (widget == null)		throw new ArgumentNullException("widget");

			// At most one influencer per call is in flight. It is null when no glide is running,
			// and the weight callback sets it back to null when the glide ends.
			OffsetInfluencer influencer = null;
			// Starts true so that rect changes before the first draw, such as initial layout, snap
			// into place without animating.
			bool requiresSetup = true;
			widget.Activated += (a, b) => requiresSetup = true;
			widget.Deactivated += (a, b) => requiresSetup = true;
			// Cleared only after a frame has been drawn, so layout changes caused by activation or
			// deactivation land instantly and only later moves animate.
			widget.AfterFrameDraw += (a, b) => requiresSetup = false;
			widget.LocalRectChanged += (a, b) =>
			{
				if (!Settings.UIAnimations)	return;
				if (requiresSetup) return;

				// Old minus new, so adding it to the new location gives the old one. For example,
				// a move from (10, 0) to (30, 0) gives (-20, 0), and the widget first appears back
				// at x 10.
				Vector2 diff = b.OldRect.Location - b.NewRect.Location;

				// A move during a running glide adds to the existing offset without restarting the
				// timer. For example, a second move of +10 turns (-20, 0) into (-30, 0), which
				// still decays on the first move's schedule.
				if (influencer != null)
				{
					influencer.Offset += diff;
					return;
				}

				// Captured once per glide. The weight closure measures progress from this time,
				// not from when each later move is merged in.
				float startTime = (float)App.Clock.Time;
                influencer = new OffsetInfluencer(diff, () =>
				{
					// Linear fade from 1 to 0. With duration 0.1, a time 0.05 after the start
					// gives InverseLerp 0.5 and weight 0.5, and at 0.1 or later the weight is 0.
					float weight = 1 - Mathx.InverseLerp(startTime, startTime + duration, (float)App.Clock.Time);
					if (weight > 0)	return weight;

					// Clearing the shared field lets the next rect change start a new glide with a
					// fresh start time. It then returns null instead of a weight.
					influencer = null;
					return null;
				});
                widget.Animator.AddActiveInfluencer(influencer);
			};
		}

        /// <summary>
        /// Forwards to the Widget overload with the dialog's RootWidget, so both overloads install
        /// identical behaviour.
        /// </summary>
        public static void AddDialogTweens(DialogBase dialog, Widget centeredOn = null)
        {
            if (dialog == null)	throw new ArgumentNullException("dialog");

            AddDialogTweens(dialog.RootWidget, centeredOn);
        }
        /// <summary>
        /// Installs a pop in/out tween plus open and close sounds on the root widget. centeredOn is
        /// accepted but not read by this body.
        /// </summary>
        public static void AddDialogTweens(Widget rootWidget, Widget centeredOn = null)
        {
            if (rootWidget == null)	throw new ArgumentNullException("rootWidget");

            // Runs for 0.2 seconds in and out. The influencers added below all use 1 minus the
            // trigger's weight, so their effect is strongest when the weight is low and fades as
            // the widget comes fully in.
            rootWidget.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
            {
                if (!Settings.UIAnimations)   return;
                
                widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () =>
                {
                    float? weight = weightFunc();
                    // Maps the weight so the fade finishes early. A weight of 0.8 or more gives 0,
                    // 0.4 gives 0.5 and 0 gives 1. When weightFunc has no value, null is passed
                    // on.
                    if (weight.HasValue)	return Mathx.InverseLerp(0.8f, 0f, weight.Value);
                    return null;
                }));
                // Two separate influencers let the axes differ. X collapses toward 0 and Y toward
                // 0.33 at full influence, so the dialog appears to unfold wider than tall. A null
                // weight passes through 1 - weightFunc() unchanged.
                widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(0.0f, 0f),() => 1 - weightFunc(), true, DimensionMask.X));
                widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(0.0f, 0.33f), () => 1 - weightFunc(), true, DimensionMask.Y));
            })
            {
                InTime = 0.2f, OutTime = 0.2f,
                DontAnimateAtFull = true
            });

            // On activation, the clock's elapsed time for this frame is reset and the open sound
            // plays on the interface audio group. Both values are read from Instance when the
            // trigger fires.
            rootWidget.Triggers.Add(new WidgetActivatedTrigger(w =>
            {
                App.Clock.ResetThisFrameElapsedTime();
                App.Audio.Play(Instance.DialogOpenSoundEffect, AudioGroups.Interface);
            }));
            // Plays the close sound on every deactivation of the root, regardless of
            // Settings.UIAnimations.
            rootWidget.Triggers.Add(new WidgetDeactivatedTrigger(w => App.Audio.Play(Instance.DialogCloseSoundEffect, AudioGroups.Interface)));
		}

		/// <summary>
		/// Attaches a renderer that draws a blurred backdrop shaped like the widget's nine-slice
		/// and returns it. StaticWidget uses its NineSlice and DynamicWidget uses its normal-state
		/// nine-slice. Any other widget type throws ArgumentException. The nine-slice is captured
		/// once here, so a later swap of the widget's nine-slice object is not seen by the
		/// renderer.
		/// </summary>
		public static WidgetDelegatedRenderer AddBlur(Widget widget)
		{
			if (widget == null)	throw new ArgumentNullException("widget");

			WidgetNineSlice nineSlice;

			if (widget is StaticWidget staticWidget)
				nineSlice = staticWidget.NineSlice;
			else if (widget is DynamicWidget dynamicWidget)
				nineSlice = dynamicWidget.StateNormalNineSlice;
			else
				throw new ArgumentException(nameof(WidgetRules));

			// The quality path is chosen on every draw from Settings.FancyUIEffects, so toggling
			// it takes effect without re-adding the renderer.
			WidgetDelegatedRenderer renderer = new WidgetDelegatedRenderer((gfx, pixelRect, uiScreenRect, colorScale) =>
			{
				if (Settings.FancyUIEffects)
				{
					void Draw(GuiSprite sprite, NineSliceFlags flags)
					{
						// A slice is drawn only if all of its edge flags are set. A corner such as
						// top-left therefore needs both Top and Left, while the top edge needs
						// only Top.
						if ((nineSlice.Flags & flags) != flags)	return;
						
						var rect = sprite.RectProvider.ScreenRect;
						rect = widget.Root.TransformToPixels(rect);
						// Expresses the sprite's pixel rect as a fraction of the renderer's pixel
						// rect. For example, pixelRect (100, 50, 200, 100) and sprite (150, 50,
						// 50, 25) give (0.25, 0, 0.25, 0.25).
						var virtualRect = new Rect((rect.X - pixelRect.X) / pixelRect.Width, (rect.Y - pixelRect.Y) / pixelRect.Height, rect.Width / pixelRect.Width, rect.Height / pixelRect.Height);
						App.Graphics.Draw(new BlurQuad(sprite.RectProvider.ScreenRect, virtualRect, sprite.UVRect));
					}

					Draw(nineSlice.TopLeftSprite, NineSliceFlags.Top | NineSliceFlags.Left);
					Draw(nineSlice.TopSprite, NineSliceFlags.Top);
					Draw(nineSlice.TopRightSprite, NineSliceFlags.Top | NineSliceFlags.Right);
					Draw(nineSlice.LeftSprite, NineSliceFlags.Left);
					Draw(nineSlice.CenterSprite, NineSliceFlags.Center);
					Draw(nineSlice.RightSprite, NineSliceFlags.Right);
					Draw(nineSlice.BottomLeftSprite, NineSliceFlags.Bottom | NineSliceFlags.Left);
					Draw(nineSlice.BottomSprite, NineSliceFlags.Bottom);
					Draw(nineSlice.BottomRightSprite, NineSliceFlags.Bottom | NineSliceFlags.Right);
					return;
				}
				// Fallback without blur quads: one material and one texture are set first, and
				// each enabled slice is then drawn as a plain quad with its own UV rect.
				App.Graphics.SetToMaterial(Instance.BlurFallbackMaterial);
				// The center sprite's texture is bound for all nine slices, so every slice samples
				// that texture through its own UVRect.
				App.Graphics.Texture = nineSlice.CenterSprite.Texture;

				void DrawFallback(GuiSprite sprite, NineSliceFlags flags)
				{
					if ((nineSlice.Flags & flags) != flags)	return;
					App.Graphics.Draw(new Quad(sprite.RectProvider.ScreenRect, sprite.UVRect));
				}

				DrawFallback(nineSlice.TopLeftSprite, NineSliceFlags.Top | NineSliceFlags.Left);
				DrawFallback(nineSlice.TopSprite, NineSliceFlags.Top);
				DrawFallback(nineSlice.TopRightSprite, NineSliceFlags.Top | NineSliceFlags.Right);
				DrawFallback(nineSlice.LeftSprite, NineSliceFlags.Left);
				DrawFallback(nineSlice.CenterSprite, NineSliceFlags.Center);
				DrawFallback(nineSlice.RightSprite, NineSliceFlags.Right);
				DrawFallback(nineSlice.BottomLeftSprite, NineSliceFlags.Bottom | NineSliceFlags.Left);
				DrawFallback(nineSlice.BottomSprite, NineSliceFlags.Bottom);
				DrawFallback(nineSlice.BottomRightSprite, NineSliceFlags.Bottom | NineSliceFlags.Right);
			}, widget);
			// Inserted at index 0, ahead of the widget's existing components, and returned so the
			// caller can keep or remove it.
			widget.Components.Insert(0, renderer);
			return renderer;
		}
        
        /// <summary>
        /// Deserialization entry point for WidgetRules, which the GenericConstructor attribute
        /// marks. The order matters: defaults are hooked, static defaults are forced into
        /// existence, content is read, and only then does InitializeCustom run against the loaded
        /// templates. Each call runs InitializeDefaults again, adding its triggers and handlers
        /// once more.
        /// </summary>
        [GenericConstructor]
        private static WidgetRules ReadFrom(GenericSerialReader reader, ProgressTracker pt)
        {
            // Runs before any content is read, so the triggers and dialog settings it adds to the
            // static defaults are in place when serialized content is read into them.
            InitializeDefaults();
            // GetMembers() with no flags returns public instance and static members, so both the
            // fields and properties above and static members such as Instance are inspected.
            foreach (var member in typeof(WidgetRules).GetMembers())
            {
                var fieldType = (member as System.Reflection.FieldInfo)?.FieldType ??
                                (member as System.Reflection.PropertyInfo)?.PropertyType;
                // Members that are neither fields nor properties, such as methods, give a null
                // type here and are skipped, as are open generic types.
                if (fieldType == null || fieldType.IsGenericTypeDefinition)	continue;

                // IsSubclassOf excludes the type itself, so a member typed exactly Widget or
                // GuiRoot is not scanned by this check. Derived types such as Button or ScrollBox
                // are scanned.
                if (fieldType.IsSubclassOf(typeof(Widget)) || fieldType.IsSubclassOf(typeof(GuiRoot)))
                {
                    foreach (var prop in fieldType.GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                    {
                        // Reading each public static property whose name starts with Default and
                        // whose type derives from Widget or GuiRoot forces those shared defaults
                        // to be created now. For Button, for example, this reads Button.Default.
                        // The returned values are discarded.
                        if (!prop.Name.StartsWith("Default", StringComparison.Ordinal))	continue;
                        if (prop.PropertyType.IsSubclassOf(typeof(Widget)) || prop.PropertyType.IsSubclassOf(typeof(GuiRoot)))
                            prop.GetValue(null);
                    }
                }
            }

            // Field initializers run here, so instances built from other templates, such as
            // VerticalTabPageBox, are created from defaults that InitializeDefaults has already
            // modified.
            var worldRules = new WidgetRules();
			reader.ReadContent(worldRules, default, pt, null);
			// Must follow ReadContent, because it copies and modifies templates whose serialized
			// values must already be loaded.
			worldRules.InitializeCustom();

            return worldRules;
        }

        /// <summary>
        /// Configures the library's static default widgets once per load. It adds Steam Deck text
        /// input, hover and click shader timestamps, pop-in tweens for scroll bars, menus, tooltips
        /// and drop lists, and slide tweens for tab pages. It also sets the dialogs' localized
        /// button texts and hotkeys, dialog tweens and sounds, and blur on copied dialog, tooltip
        /// and menu boxes.
        /// </summary>
        static void InitializeDefaults()
        {
            // Only when Steam is initialized and reports running on a Steam Deck does focusing a
            // text field open Steam's floating gamepad keyboard. The single-line and password
            // fields use single-line mode, and both multi-line variants use multi-line mode.
            if (Steam.IsInitialized && SteamUtils.IsSteamRunningOnSteamDeck())
            {
                TextEditField.DefaultSingleLine.Triggers.Add(WidgetFocusedTrigger.ForTextEditBox
                (tef => ShowGamepadTextInput(tef, false)));
                
                TextEditField.DefaultMultiLine.Triggers.Add(WidgetFocusedTrigger.ForTextEditBox
                (tef => ShowGamepadTextInput(tef, true)));
                
                TextEditField.DefaultMultiLineWrapped.Triggers.Add(WidgetFocusedTrigger.ForTextEditBox
                (tef => ShowGamepadTextInput(tef, true)));
                
                TextEditField.DefaultSingleLinePassword.Triggers.Add(WidgetFocusedTrigger.ForTextEditBox
                (tef => ShowGamepadTextInput(tef, false)));
            }
            
            //Highlight
            DynamicWidget.Default.Triggers.Add(WidgetInputStateTrigger.ForDynamicWidget(InputState.Highlighted, (dw, state) =>
            {
                // Registered for the Highlighted state with Normal as the trigger's second state
                // argument. It stamps the current clock time as the highlight time on every state
                // nine-slice of the widget.
                if (!Settings.UIAnimations)   return;
                // Selected list items are skipped, so their shader time constants are left
                // unchanged while they stay selected.
                if (dw is ListItem {IsSelected: true}) return;

                SetShaderConstant(dw, ShaderConstantIDs.HighlightTime, (float)App.Clock.Time);
            }, InputState.Normal));
            DynamicWidget.Default.Triggers.Add(WidgetInputStateTrigger.ForDynamicWidget(InputState.Normal, (dw, state) =>
            {
                if (!Settings.UIAnimations)   return;
                if (dw is ListItem {IsSelected: true}) return;

                // Counterpart of the highlight stamp: it records when highlighting ended under a
                // separate constant, so both times are available side by side.
                SetShaderConstant(dw, ShaderConstantIDs.UnhighlightTime, (float)App.Clock.Time);
            }, InputState.Highlighted));

            //Click
            DynamicWidget.Default.Triggers.Add(WidgetInputStateTrigger.ForDynamicWidget(InputState.Normal | InputState.Highlighted, (dw, state) =>
            {
                if (!Settings.UIAnimations)   return;
                // Stamps the click time on every state nine-slice when the widget goes to a left
                // pressed or held state from normal or highlighted. Unlike the hover triggers,
                // selected list items are not skipped.
                SetShaderConstant(dw, ShaderConstantIDs.ClickTime, (float)App.Clock.Time);
            }, InputState.LeftPressed | InputState.LeftHeld));
            
            //Scroll bar pop in
            ScrollBox.Default.VerticalScrollBar.RenderSettings.TransformAnchor = new Vector2(1, 0);
            // The vertical bar is anchored at (1, 0) and scales toward (0, 1), collapsing its
            // width toward the right edge. At weight 0.25 the influence is 0.75, so most of the
            // collapse and fade still applies. InTime and OutTime are 0.15.
            ScrollBox.Default.VerticalScrollBar.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
            {
                if (!Settings.UIAnimations)   return;
                widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
                widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(0, 1),() => 1 - weightFunc()));
            })
            {InTime = 0.15f, OutTime = 0.15f, DontAnimateAtFull = true});
            
            ScrollBox.Default.HorizontalScrollBar.RenderSettings.TransformAnchor = new Vector2(0, 1);
            // Mirror of the vertical bar: anchored at (0, 1) and scaling toward (1, 0), it
            // collapses its height toward the bottom edge.
            ScrollBox.Default.HorizontalScrollBar.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
            {
                if (!Settings.UIAnimations)   return;
                widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
                widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(1, 0),() => 1 - weightFunc()));
            })
            {InTime = 0.15f, OutTime = 0.15f, DontAnimateAtFull = true});
            
            // Sets a tooltip display delay of 0.5 before the fade-in tween below can run.
            ToolTipLabel.Default.ToolTipDisplayController.Delay = 0.5f;
            // Fades the tooltip in from transparent white over 0.25 when it is displayed. The
            // clear trigger below fades it back out over the same time.
            ToolTipLabel.Default.Triggers.Add(WidgetToolTipDisplayedTrigger.ForToolTipLabel(
                                                  ttl =>
                                                  {
                                                      if (!Settings.UIAnimations)   return;
                                                      ttl.Animator.TweenColorFrom(Color.TransparentWhite, 0.25f);
                                                  }));

            ToolTipLabel.Default.Triggers.Add(WidgetToolTipClearedTrigger.ForToolTipLabel(
                                                  ttl =>
                                                  {
                                                      if (!Settings.UIAnimations)   return;
                                                      ttl.Animator.TweenColorTo(Color.TransparentWhite, 0.25f);
                                                  }));
            
            //Menu pop-in
            MenuCategory.Default.MenuBox.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
            {
                // Menus and context menus pop from 50 percent scale and transparent over 0.1 in
                // and out.
                if (!Settings.UIAnimations)   return;
                widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
                // Scaling toward (0.5, 0.5) around the transform anchor means the pop grows from
                // wherever the anchor points, which the next trigger keeps in step with the box.
                widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(.5f, .5f),() => 1 - weightFunc()));
            })
            { InTime = 0.1f, OutTime = 0.1f, DontAnimateAtFull = true });
            MenuCategory.Default.MenuBox.Triggers.Add(new WidgetScreenRectChangedTrigger((w, ea) =>
            {
                if (!Settings.UIAnimations)   return;
                // Each time the screen rect changes, the transform anchor is copied from the
                // auto-size anchor, so the pop scales from the side the box is attached to.
                w.RenderSettings.TransformAnchor = w.AutoSize.Anchor;
            }));

            ContextMenu.Default.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
            {
                if (!Settings.UIAnimations)   return;
                widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
                widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(.5f, .5f),() => 1 - weightFunc()));
            })
            { InTime = 0.1f, OutTime = 0.1f, DontAnimateAtFull = true });
            ContextMenu.Default.Triggers.Add(new WidgetScreenRectChangedTrigger((w, ea) =>
            {
                if (!Settings.UIAnimations)   return;
                w.RenderSettings.TransformAnchor = w.AutoSize.Anchor;
            }));
            
            //DropButton
            DropButton.Default.Triggers.Add(new WidgetFocusedTweenTrigger(
                                                w => ((DropButton)w).FocusController,
                                                (widget, weightFunc) =>
                                                {
                                                    // Animates the drop target, not the button itself,
                                                    // from the button's focus weight. Without
                                                    // DontAnimateAtFull, it has no effect when the drop
                                                    // target is null.
                                                    if (!Settings.UIAnimations)   return;
                                                    var dropTarget = ((DropButton)widget).DropTargetController.DropTarget;
                                                    if (dropTarget != null)
                                                    {
                                                        // Anchor is set from the drop list's auto-size
                                                        // anchor on every focus change, and the list then
                                                        // scales toward (1, 0.5) so it unfolds vertically
                                                        // from that side.
                                                        dropTarget.RenderSettings.TransformAnchor = dropTarget.AutoSize.Anchor;
                                                        dropTarget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
                                                        dropTarget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(1, .5f),() => 1 - weightFunc()));
                                                    }
                                                })
                                            {InTime = 0.1f, OutTime = 0.1f});
            
            //Tab change
            TabBox.DefaultPageBox.Triggers.Add(new WidgetSelfDeactivatedTrigger((widget) =>
            {
                // Horizontal tab slide, first half: the page that deactivates records itself under
                // its parent container and fades out over 0.1.
                if (!Settings.UIAnimations)   return;
                var scrollBox = (ScrollBox)widget;
                // Assumes each page sits directly in a WidgetLayoutChildren<ScrollBox>. The cast
                // throws if a page is placed in any other parent.
                var parent = (WidgetLayoutChildren<ScrollBox>)scrollBox.Parent;
                // AddOrUpdate overwrites an older entry, so only the most recently deactivated
                // page is remembered per container.
                s_prevActiveTabs.AddOrUpdate(parent, new System.WeakReference<ScrollBox>(scrollBox));
                scrollBox.Animator.TweenColorTo(Color.TransparentWhite, 0.1f);
            }));
            TabBox.DefaultPageBox.Triggers.Add(new WidgetSelfActivatedTrigger((widget) =>
            {
                if (!Settings.UIAnimations)   return;
                var scrollBox = (ScrollBox)widget;
                var parent = (WidgetLayoutChildren<ScrollBox>)scrollBox.Parent;

                // Relies on the old page's deactivation running before the new page's activation.
                // If no live entry is found, the new page appears without any slide or fade.
                if (s_prevActiveTabs.TryGetValue(parent, out var wr) && wr.TryGetTarget(out var prevScrollBox))
                {
                    int prevIndex = parent.IndexOf(prevScrollBox);
                    int currIndex = parent.IndexOf(scrollBox);
                    // Direction comes from page order. Moving from index 1 to index 3 gives dir 1,
                    // so the old page slides 50 to the left and the new one enters from 50 on the
                    // right. Moving back reverses both. Equal indices give 0 and only the fade
                    // remains.
                    int dir = (currIndex - prevIndex).Sign();
                    prevScrollBox.Animator.TweenOffsetTo(new Vector2(-50 * dir, 0), 0.1f);
                    scrollBox.Animator.TweenColorFrom(Color.TransparentWhite, 0.1f);
                    scrollBox.Animator.TweenOffsetFrom(new Vector2(50 * dir, 0), 0.1f);
                    
                    // The entry is removed once used, so a later activation without a fresh
                    // deactivation does not reuse a stale previous page.
                    s_prevActiveTabs.Remove(parent);
                }
            }));

            //--- Custom Context Menu Setup ---
            (ContextMenu.Default.FocusController as WidgetMouseFocusController).MouseButton = new MultiInputButton(
                App.Input, ButtonCombineMode.Any,
                Inputs.General.UIClick, Inputs.General.UIAltClick);

            //--- Custom Dialog Setup ---
            ZeroButtonDialog.Default.MessageLabel.TextRenderer.XmlFormatting = true;
            
            // Button captions are localized key strings. Confirm and Cancel hotkeys are bound
            // where shown.
            OneButtonDialog.Default.Button.TextProvider = Strings.KeyString("Misc/Okay");
            OneButtonDialog.Default.Button.Hotkey = Inputs.General.Confirm;

            TwoButtonDialog.Default.Option1Button.TextProvider = Strings.KeyString("Misc/Okay");
            TwoButtonDialog.Default.Option2Button.TextProvider = Strings.KeyString("Misc/Cancel");
            TwoButtonDialog.Default.Option1Button.Hotkey = Inputs.General.Confirm;
            TwoButtonDialog.Default.Option2Button.Hotkey = Inputs.General.Cancel;

            ThreeButtonDialog.Default.Option1Button.TextProvider = Strings.KeyString("Misc/Yes");
            ThreeButtonDialog.Default.Option2Button.TextProvider = Strings.KeyString("Misc/No");
            ThreeButtonDialog.Default.Option3Button.TextProvider = Strings.KeyString("Misc/Cancel");
            // Only the third button, Cancel, gets a hotkey. Yes and No have none.
            ThreeButtonDialog.Default.Option3Button.Hotkey = Inputs.General.Cancel;

            OneButtonTextEntryDialog.Default.Button.TextProvider = Strings.KeyString("Misc/Okay");
            OneButtonTextEntryDialog.Default.Button.Hotkey = Inputs.General.Confirm;

            TwoButtonTextEntryDialog.Default.Option1Button.TextProvider = Strings.KeyString("Misc/Okay");
            TwoButtonTextEntryDialog.Default.Option2Button.TextProvider = Strings.KeyString("Misc/Cancel");
            TwoButtonTextEntryDialog.Default.Option1Button.Hotkey = Inputs.General.Confirm;
            TwoButtonTextEntryDialog.Default.Option2Button.Hotkey = Inputs.General.Cancel;

            // Every default dialog, including ExceptionDialog, gets the pop tween and open and
            // close sounds on its root widget.
            AddDialogTweens(ZeroButtonDialog.Default);
            AddDialogTweens(OneButtonDialog.Default);
            AddDialogTweens(TwoButtonDialog.Default);
            AddDialogTweens(ThreeButtonDialog.Default);
            AddDialogTweens(OneButtonTextEntryDialog.Default);
            AddDialogTweens(TwoButtonTextEntryDialog.Default);
            AddDialogTweens(ExceptionDialog.Default);

            // Blur is attached to each copy when settings are copied from these templates
            // (args.DestWidget), not to the template itself. The cast assumes every destination is
            // a StaticWidget.
            ZeroButtonDialog.Default.OuterBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            OneButtonDialog.Default.OuterBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            TwoButtonDialog.Default.OuterBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            ThreeButtonDialog.Default.OuterBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            OneButtonTextEntryDialog.Default.OuterBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            TwoButtonTextEntryDialog.Default.OuterBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            ExceptionDialog.Default.OuterBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            ToolTipLabel.Default.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            MenuCategory.Default.MenuBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            ContextMenu.Default.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
            DropList.Default.ListBox.SettingsCopied += (sender, args) => AddBlur((StaticWidget)args.DestWidget);
        }

        /// <summary>
        /// Writes one float shader constant to all nine sprites of the normal, highlighted and
        /// pressed nine-slices. ListItem also gets its selected nine-slice, and ToggledImageButton
        /// its highlighted-selected and pressed-selected ones, so the value is present whichever
        /// state is drawn.
        /// </summary>
        static void SetShaderConstant(DynamicWidget dw, ShaderConstantID id, float value)
        {
            dw.StateNormalNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateNormalNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;
            
            dw.StateHighlightedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StateHighlightedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;
            
            dw.StatePressedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
            dw.StatePressedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;

            // These two checks are independent rather than else-if, so a type matching both would
            // receive both extra sets.
            if (dw is ListItem li)
            {
                li.SelectedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
                li.SelectedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;
            }
            if (dw is ToggledImageButton toggled)
            {
                toggled.StateHighlightedSelectedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StateHighlightedSelectedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;
                
                toggled.StatePressedSelectedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
                toggled.StatePressedSelectedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;
            }
        }

        /// <summary>
        /// Runs after serialized content has been read, so it works on loaded values. It copies the
        /// window box template and sets up the tweens for CategoryBox and VerticalTabPageBox.
        /// </summary>
        private void InitializeCustom()
        {
            // Copies from this instance's WindowBox, which is WindowBox.Default after loading,
            // into QuickWindowBox.Default. This is why InitializeCustom must come after
            // ReadContent.
            QuickWindowBox.Default.CopySettingsFrom(WindowBox);

            #region Tweens

            // Anchor (0, 0) with a scale toward (1, 0) collapses the box's height toward its top
            // edge during the 0.1 in/out tween.
            CategoryBox.RenderSettings.TransformAnchor = new Vector2(0, 0);
            CategoryBox.Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
            {
                // Skips the tween when the parent is missing or inactive, so a category box that
                // becomes active along with its parent does not animate on its own.
                if (!Settings.UIAnimations || !(widget.Parent?.WidgetStatus.IsActive ?? false))	return;
                widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
                widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(1, 0), () => 1 - weightFunc()));
            })
            { InTime = 0.1f, OutTime = 0.1f, DontAnimateAtFull = true });

            // Clears whatever triggers it holds, so only the vertical slide pair below runs on it
            // and not the horizontal one from the default page box.
            VerticalTabPageBox.Triggers.Clear();
            // Same record-and-fade step as the horizontal tab pages, sharing s_prevActiveTabs and
            // its one-entry-per-container rule.
            VerticalTabPageBox.Triggers.Add(new WidgetSelfDeactivatedTrigger((widget) =>
            {
                if (!Settings.UIAnimations) return;
                var scrollBox = (ScrollBox)widget;
                var parent = (WidgetLayoutChildren<ScrollBox>)scrollBox.Parent;
                s_prevActiveTabs.AddOrUpdate(parent, new System.WeakReference<ScrollBox>(scrollBox));
                scrollBox.Animator.TweenColorTo(Color.TransparentWhite, 0.1f);
            }));
            VerticalTabPageBox.Triggers.Add(new WidgetSelfActivatedTrigger((widget) =>
            {
                if (!Settings.UIAnimations) return;
                var scrollBox = (ScrollBox)widget;
                var parent = (WidgetLayoutChildren<ScrollBox>)scrollBox.Parent;

                // Same direction rule as the horizontal version, applied on Y. Moving to a later
                // index sends the old page up by 50 and brings the new one in from 50 below.
                if (s_prevActiveTabs.TryGetValue(parent, out var wr) && wr.TryGetTarget(out var prevScrollBox))
                {
                    int prevIndex = parent.IndexOf(prevScrollBox);
                    int currIndex = parent.IndexOf(scrollBox);
                    int dir = (currIndex - prevIndex).Sign();
                    prevScrollBox.Animator.TweenOffsetTo(new Vector2(0, -50 * dir), 0.1f);
                    scrollBox.Animator.TweenColorFrom(Color.TransparentWhite, 0.1f);
                    scrollBox.Animator.TweenOffsetFrom(new Vector2(0, 50 * dir), 0.1f);

                    s_prevActiveTabs.Remove(parent);
                }
            }));

            #endregion
        }

        /// <summary>
        /// Opens Steam's floating gamepad keyboard over the text field's on-screen area. The
        /// InitializeDefaults focus triggers call it only when running on a Steam Deck.
        /// </summary>
        internal static void ShowGamepadTextInput(TextEditField tef, bool multiline)
        {
            // The field's screen rect is in UI space. The root converts it to window pixels, which
            // is the space the Steam call expects.
            var areaPx = tef.Root.TransformToPixels(tef.ScreenRect);
            // Converted to integer pixels because ShowFloatingGamepadTextInput takes integer x, y,
            // width and height.
            var rect = (IntRect)areaPx;
            // The multiline flag selects the multi-line mode. Otherwise single-line mode is used.
            var mode = multiline ? EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeMultipleLines
                                 : EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine;
            SteamUtils.ShowFloatingGamepadTextInput(mode, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}
