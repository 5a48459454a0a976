/*
 * Runs a ship generator step by step against an empty ship. The constructor builds a lazy stream
 * of leaf commands from the enabled stages and primes it, and each Generate call executes up to a
 * given number of them through a private executor that edits the ship's blueprints. Each command
 * runs before the next is pulled, so a later stage's Generate is called only after every command
 * of earlier stages has run. After each batch the physical ship can be synced to the blueprints;
 * once the stream is exhausted, the ship can be initialized to max.
 */
using Garvetix.Modes;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Halfling.Random;
using Garvetix.Ships.Parts;

namespace Garvetix.Generators.Ships;

class GeneratorProgress
{
    private readonly IEnumerator<GeneratorCommand> _commands;
    private readonly CommandExecutor _executor;
    private readonly bool _createPhysical, _initToMax, _builtByPlayer;
    /// <summary>
    /// Holds the result of the last MoveNext, so _commands.Current is valid exactly while this is
    /// true.
    /// </summary>
    private bool _hasMoreCommands;
    public Ship Ship { get; }
    public int StepsPerformed { get; private set; }
    public bool IsFinished => !_hasMoreCommands;

    public GeneratorProgress(ShipGenerator generator, Ship ship, Rand rand, bool createPhysical = true, bool initializeToMax = false, bool builtByPlayer = false)
    {
        ArgumentNullException.ThrowIfNull(generator);
        ArgumentNullException.ThrowIfNull(ship);
        ArgumentNullException.ThrowIfNull(rand);

        // Generation assumes a blank ship, so any existing part or door is rejected.
        if (ship.Parts.Count > 0 || ship.Doors.Count > 0)
        {
            throw new ArgumentException("Can only generate a ship from an empty Ship object.", nameof(ship));
        }

        Ship = ship;
        _createPhysical = createPhysical;
        _initToMax = initializeToMax;
        _builtByPlayer = builtByPlayer;
        _commands = GetCommands(generator, ship, rand);
        // Primes the enumerator so IsFinished is correct before the first Generate; this also runs
        // stage code up to the first command.
        _hasMoreCommands = _commands.MoveNext();
        _executor = new CommandExecutor(ship, builtByPlayer);
    }

    /// <summary>
    /// Runs at most steps commands and returns whether any remain; for example, Generate(10) with 4
    /// left runs 4 and returns false. A zero or negative count runs none.
    /// </summary>
    public bool Generate(int steps)
    {
        for (int i = 0; i < steps && _hasMoreCommands; i++)
        {
            if (_commands.Current is null)
            {
                throw new Exception($"A null {nameof(GeneratorCommand)} was returned.");
            }
            _commands.Current.Execute(_executor);
            StepsPerformed++;
            _hasMoreCommands = _commands.MoveNext();
        }

        // The physical sync runs after every call, even one that executed nothing. InitializeToMax
        // runs on any call made once the stream is exhausted.
        if (_createPhysical)
        {
            Ship.MatchPhysicalToBlueprints(true, _builtByPlayer);
            if (!_hasMoreCommands && _initToMax)
            {
                Ship.InitializeToMax(true, true);
            }
        }

        return _hasMoreCommands;
    }

    public void GenerateToFinish()
    {
        // int.MaxValue as the step count means the loop stops only when the stream runs out.
        Generate(int.MaxValue);
    }

    /// <summary>
    /// Stages are visited in list order with disabled ones skipped, and every command is flattened
    /// so that each yielded item is one executable step.
    /// </summary>
    private static IEnumerator<GeneratorCommand> GetCommands(ShipGenerator generator, Ship ship, Rand rand)
    {
        foreach (var stage in generator.Stages.Where(s => s.IsEnabled))
        {
            foreach (var cmd in stage.Generate(ship, rand))
            {
                foreach (var c in cmd.GetAllCommands())
                {
                    yield return c;
                }
            }
        }
    }

    class CommandExecutor : GeneratorCommand.ICommandExecutor
    {
        private readonly Ship _ship;
        private readonly bool _builtByPlayer;

        public CommandExecutor(Ship ship, bool builtByPlayer)
        {
            _ship = ship;
            _builtByPlayer = builtByPlayer;
        }

        public void ExecuteCommand(GeneratorCommand.AddPart cmd)
        {
            var part = _ship.Rules.PartsByID[cmd.Part];
            // The direct path creates the blueprint part as is. Every other combination uses a
            // ShipUpdateInfo, where replacement, automatic doors and error handling are dealt
            // with; changes are applied only when TryAddBlueprintPart reports success.
            if (cmd.NoError && !cmd.ReplaceExisting && !cmd.AutoDoors)
            {
                _ship.BlueprintParts.CreateBlueprintPart(part, cmd.Location, cmd.Rotation, cmd.FlipX);
            }
            else
            {
                using var updateInfo = ShipUpdateInfo.Alloc(_ship);
                if (updateInfo.TryAddBlueprintPart(part, cmd.Location, cmd.Rotation, cmd.FlipX, false, cmd.ReplaceExisting, cmd.AutoDoors, false, out _, cmd.NoError))
                {
                    // Changes are applied with the instant free construction mode, passing along
                    // whether the ship is built by the player.
                    updateInfo.Apply(ConstructionMode.InstantFree, false, _builtByPlayer, false, false, false, null, null);
                }
            }
        }

        public void ExecuteCommand(GeneratorCommand.RemovePart cmd)
        {
            // Finds the part by its normal rect at the stored location, so the removed part is
            // whichever one covers that spot now.
            var part = _ship.BlueprintParts[cmd.PartLoc, PartRectType.Normal];
            _ship.BlueprintParts.RemoveBlueprintPart(part, true);
        }

        public void ExecuteCommand(GeneratorCommand.AddDoor cmd)
        {
            var door = _ship.Rules.DoorsByID[cmd.Door];
            _ship.BlueprintDoors.CreateBlueprintDoor(door, cmd.DoorLoc, false);
        }

        public void ExecuteCommand(GeneratorCommand.RemoveDoor cmd)
        {
            var doorLoc = _ship.BlueprintDoors[cmd.DoorLoc];
            _ship.BlueprintDoors.RemoveBlueprintDoor(doorLoc);
        }
    }
}
