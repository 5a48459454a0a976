/*
 * A window that edits a ship generator's list of stages and replaces the selected ships with
 * freshly generated ones. The title bar holds a Generate button, enabled only while ships are
 * selected, and an options menu for seed, step display and saving. Each GUI pass draws every stage
 * with a context menu, and deletes or moves are applied only after the loop. Generating reseeds a
 * shared random source and builds each replacement either at once or step by step across
 * simulation updates while the sim is paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Ships.Editor;

internal class ShipGeneratorEditor : QuickWindowBox
{
	/// <summary>
	/// Pace of step-by-step generation: each step uses 1/50 s, that is 0.02 s, of real frame time.
	/// </summary>
	private const float STEPS_PER_SECOND = 50;

	private readonly ShipGenerator  _generator;
	private readonly EditorFactory  _editorFactory = new();
	/// <summary>
	/// Reseeded once per Generate click, so every ship replaced in one click draws from a single
	/// continuing sequence.
	/// </summary>
	private readonly FastRand        _rand         = new();

	private ulong _seed;
	private bool  _incrementSeed = true;
	private bool _showGenerationSteps;

	public GameRoot Game { get; }

	public Garvetix.Simulation.SimRoot Sim => Game.Sim;

	public ShipGeneratorEditor(GameRoot game, ShipGenerator generator, Halfling.Gui.Components.Text.ITextProvider titleText)
		: base((QuickGuiCallback) null)
	{
		if (game == null)
			throw new ArgumentNullException(nameof(game));
		if (generator == null)
			throw new ArgumentNullException(nameof(generator));

		Game       = game;
		_generator = generator;

		Size              = new(500, 500);
		TitleTextProvider = titleText;
		BoundsProvider    = game.Gui.RootWidget;

		Button generateButton = new()
		{
			Text = " GENERATE! ",
			DockMode = DockMode.Right,
			AutoSize =
			{
				AutoWidthMode = AutoSizeMode.ToContent,
			},
			ToolTips =
			{
				InputDisabledText = "Must select one or more ships to replace with a generated ship.",
			},
		};
		generateButton.Clicked += OnGenerateClicked;
		TitleBox.DockedChildren.Add(generateButton);
		// Re-evaluated every frame, so the button tracks the current selection.
		generateButton.BeforeFrameInput += (a, b) => generateButton.SelfInputActive = Sim.PlayerInput.SelectedShips.Count > 0;

		var optionsMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenuDown)
		{
			DockMode = DockMode.Right,
		};
		TitleBox.DockedChildren.Add(optionsMenu);
		optionsMenu.MenuBox.Components.Add(new QuickWidgetManager(OnOptionsMenuGui, optionsMenu.MenuBox));

		QuickWidgetManager.Callback += OnEditorGui;
	}

	private void OnOptionsMenuGui(QuickGui gui)
	{
		gui.MenuToggleItem("Show Steps", ref _showGenerationSteps);
		gui.MenuToggleItem("Auto Increment Seed", ref _incrementSeed);
		using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(150), QuickWidgetModifiers.MaxAutoWidth(150)))
		{
			gui.Label(" Seed: ", QuickWidgetModifiers.PercentileWidth(40), QuickWidgetModifiers.TextAlignLeft);
			gui.UInt64EditField(ref _seed, QuickWidgetModifiers.Dock(DockMode.Right), QuickWidgetModifiers.PercentileWidth(60));
		}
		gui.MenuSeparator();
		if (gui.MenuItem("Save"))
			_generator.Save();
	}

	private void OnEditorGui(QuickGui gui)
	{
		// The ship rules stay on the data stack for the whole editor pass and are popped when it
		// returns.
		using var _ = DataStack.PushStackFrame(_generator.ShipRules);

		gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

		// List edits are deferred so Stages is not changed while being iterated; if both are
		// requested in one frame, the removal wins and the move is dropped.
		int? stageToRemove = null;
		(int fromPos, int toPos)? toMove = null;

		for (int a = 0; a < _generator.Stages.Count; a++)
		{
			GeneratorStage stage = _generator.Stages[a];
			ContextMenuRef menu = null;
			using (gui.ContextMenu(out menu))
			{
				stage.IsEnabled = gui.MenuToggleItem("Enabled", stage.IsEnabled);
				gui.MenuSeparator();
				if (gui.MenuItem("Delete"))
					stageToRemove = a;
				if (a > 0 && gui.MenuItem("Move Up"))
					toMove = (a, a - 1);
				if (a < _generator.Stages.Count - 1 && gui.MenuItem("Move Down"))
					toMove = (a, a + 1);
			}

			// The stage's hash code keys its expanded flag and also serves as the editor path for
			// its fields.
			string hashCode = stage.GetHashCode().ToString();
			QuickVar<bool> expanded = gui.GetVariable(hashCode + ".expanded", false);

			using (gui.LayoutRegion(null, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight))
			{
				string text = $"<b>{stage.Name}</b> <gray>({stage.GetType().Name})</gray>";
				gui.Label(text, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.XmlFormatting, QuickWidgetModifiers.TextAlignLeft, menu,
						  EditorHelpers.ContextMenuTooltip, stage.IsEnabled ? null : QuickWidgetModifiers.ColorScale(new(1, 1, 1, 0.5f)));
				if (gui.Button(expanded ? "-" : "+", QuickWidgetModifiers.Width(28), QuickWidgetModifiers.Dock(DockMode.Right)))
					expanded.Value = !expanded;
			}

			if (expanded)
			{
				// The stage is edited inside a serialization operation that carries the generator
				// as the custom object.
				using var wrapper = SerialState.BeginOperation();
				wrapper.SetCustomObject(_generator);
				_editorFactory.OnEditorGui(gui, null, stage, hashCode, EditorFlags.None, false);
			}
			gui.HorizontalDivider();
		}

		using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28)))
		{
			var  subclasses  = new List<Type>(EditorHelpers.GetInstantiatableSubclassesOf(typeof(GeneratorStage)));
			var  typeNames   = new List<string>(subclasses.Select(static subclass => subclass.Name));
			QuickVar<string> newStageType = gui.GetVariable("newStageType", typeNames[0]);
			// The chosen type is kept by name across frames; a null or unknown name becomes -1.
			int selectedTypeIndex = newStageType.Value != null ? typeNames.IndexOf(newStageType.Value) : -1;
			if (gui.Button(" New ", QuickWidgetModifiers.AutoWidth))
			{
				using var wrapper = SerialState.BeginOperation();
				wrapper.SetCustomObject(_generator);
				_generator.Stages.Add((GeneratorStage) EditorHelpers.CreateNewInstanceOf(subclasses[selectedTypeIndex]));
			}
			gui.DropList(typeNames, ref selectedTypeIndex, QuickWidgetModifiers.Width(300));
			newStageType.Value = selectedTypeIndex >= 0 ? typeNames[selectedTypeIndex] : null;
		}

		if (stageToRemove != null)
		{
			_generator.Stages.RemoveAt(stageToRemove.Value);
		}
		else if (toMove != null)
		{
			int from = toMove.Value.fromPos;
			int to = toMove.Value.toPos;
			(
				_generator.Stages[from],
				_generator.Stages[to])
			= (
				_generator.Stages[to],
				_generator.Stages[from]);
		}
	}

	private void OnGenerateClicked(object sender, EventArgs eventArgs)
	{
		// An invalid generator ends here, before the seed is touched, so nothing changes.
		if (!_generator.IsValid)
			return;

		// The increment comes before reseeding, so with a seed of 5 the first click generates from
		// 6.
		if (_incrementSeed)
			_seed++;
		_rand.Reseed(_seed);

		// The loop walks a copy, because deselecting and selecting below change the live
		// selection.
		foreach (Ship ship in new List<Ship>(Sim.PlayerInput.SelectedShips))
		{
			// The old center is captured before removal so that instant generation can put the new
			// ship back at the same center.
			Vector2 center          = ship.WorldCenter;
			Sim.Ships.Remove(ship);
			Sim.PlayerInput.DeselectShip(ship);
			Ship    replacementShip = new(_generator.ShipRules, Localization.Strings.GetText("Misc/DefaultShipName"), GetShipPlayerIndex(), null)
			{
				Location = ship.Location,
			};
			// The async method returns at its first await, so the ship is added and selected right
			// away while its generation continues over later updates.
			if (_showGenerationSteps)
				GenerateShipOverTime(replacementShip);
			else
			{
				_generator.GenerateShipInstantly(replacementShip, _rand);
				replacementShip.WorldCenter = center;
			}
			Sim.Ships.Add(replacementShip);
			Sim.PlayerInput.SelectShip(replacementShip);
		}
	}

	/// <summary>
	/// Window input is turned off and the sim paused for the whole run; the earlier pause state is
	/// restored at the end. After each step 0.02 s is taken from the time budget, and while the
	/// budget is not positive the method waits one update and adds that frame's DeltaTime. With
	/// DeltaTime 1/60, the budget goes 0 → -0.02 → -0.0033 → 0.0133, giving about 50 steps per
	/// second; a 0.1 s frame leaves 0.08, so four more steps run before the next wait.
	/// </summary>
	private async void GenerateShipOverTime(Ship ship)
	{
		SelfInputActive = false;
		bool wasPaused = Sim.IsPaused.Displayed;
		Sim.IsPaused = new(true);
		Halfling.Timing.Time curTimeAvailable = 0.0f;
		Halfling.Timing.Time timePerPart = 1.0f / STEPS_PER_SECOND;
		GeneratorProgress progress = _generator.GenerateShipInSteps(ship, _rand);
		while (!progress.IsFinished)
		{
			progress.Generate(1);
			curTimeAvailable -= timePerPart;
			while (curTimeAvailable <= 0)
			{
				await Sim.UntilUpdate();
				curTimeAvailable += App.Clock.DeltaTime;
			}
		}
		Sim.IsPaused = new(wasPaused);
		SelfInputActive = true;
	}

	/// <summary>
	/// A negative local player index falls back to player 0.
	/// </summary>
	protected int GetShipPlayerIndex()
	{
		int index = Game.LocalPlayerIndex;
		if (index < 0)
			return 0;
		return index;
	}
}
