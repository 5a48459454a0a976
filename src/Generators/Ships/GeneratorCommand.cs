/*
 * Ship generation is modelled as command objects that only carry data and use double dispatch:
 * Execute hands the command to the matching ICommandExecutor overload, and that overload edits the
 * ship. The private constructor means only the nested classes can derive from GeneratorCommand.
 * Multiple groups commands. GetAllCommands flattens nested groups into single leaf commands,
 * unless a group is set to execute as one; then the group is yielded whole and runs its children
 * in order.
 */
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Garvetix.Data;

namespace Garvetix.Generators.Ships;

abstract class GeneratorCommand
{
    private GeneratorCommand() { }

    public abstract void Execute(ICommandExecutor executor);

    /// <summary>
    /// A leaf command yields only itself, so each leaf becomes exactly one step when
    /// GeneratorProgress pulls commands.
    /// </summary>
    public virtual IEnumerable<GeneratorCommand> GetAllCommands()
    {
        yield return this;
    }

    public class Multiple : GeneratorCommand
    {
        /// <summary>
        /// The given enumerable is stored as is and enumerated again on each walk, so a lazy source
        /// produces its items anew for GetAllCommands and again for Execute.
        /// </summary>
        private readonly IEnumerable<GeneratorCommand> _commands;
        private readonly bool _executeAsOne;

        public Multiple(IEnumerable<GeneratorCommand> commands, bool executeAsOne = false)
        {
            _commands = commands;
            _executeAsOne = executeAsOne;
        }

        public override IEnumerable<GeneratorCommand> GetAllCommands()
        {
            // Yielding the group itself makes all of its children run inside a single step of
            // GeneratorProgress.Generate.
            if (_executeAsOne)
            {
                yield return this;
                yield break;
            }

            // Recurses into nested groups, so the leaves of an inner Multiple are yielded one by
            // one unless that inner group executes as one.
            foreach (var a in _commands)
            {
                foreach (var b in a.GetAllCommands())
                {
                    yield return b;
                }
            }
        }

        /// <summary>
        /// Runs children in order, and nested Multiples run all of theirs through Execute whatever
        /// their own executeAsOne flag says.
        /// </summary>
        public override void Execute(ICommandExecutor executor)
        {
            foreach (var command in _commands)
            {
                command.Execute(executor);
            }
        }
    }

    /// <summary>
    /// The executor uses a direct blueprint insert only when NoError is set and both
    /// ReplaceExisting and AutoDoors are off; any other combination goes through the fuller add
    /// path.
    /// </summary>
    public class AddPart : GeneratorCommand
    {
        public readonly ID<PartRules> Part;
        public readonly IntVector2 Location;
        public readonly int Rotation;
        public readonly bool FlipX;
        public readonly bool NoError;
        public readonly bool ReplaceExisting;
        public readonly bool AutoDoors;

        public AddPart(ID<PartRules> part, IntVector2 location, int rotation, bool flipX, bool noError, bool replaceExisting, bool autoDoors = true)
        {
            Part = part;
            Location = location;
            Rotation = rotation;
            FlipX = flipX;
            NoError = noError;
            ReplaceExisting = replaceExisting;
            AutoDoors = autoDoors;
        }

        public override void Execute(ICommandExecutor executor)
        {
            ArgumentNullException.ThrowIfNull(executor);
            executor.ExecuteCommand(this);
        }
    }

    public class RemovePart : GeneratorCommand
    {
        public readonly IntVector2 PartLoc;

        /// <summary>
        /// Only the part's location is kept, so the executor removes whatever part occupies that
        /// spot when the command runs, not this object.
        /// </summary>
        public RemovePart(CommonBasePart part)
        {
            ArgumentNullException.ThrowIfNull(part);

            PartLoc = part.Location;
        }

        public override void Execute(ICommandExecutor executor)
        {
            ArgumentNullException.ThrowIfNull(executor);
            executor.ExecuteCommand(this);
        }
    }

    public class AddDoor : GeneratorCommand
    {
        public readonly ID<DoorRules> Door;
        public readonly DoorLocation DoorLoc;

        public AddDoor(ID<DoorRules> door, DoorLocation doorLoc)
        {
            Door = door;
            DoorLoc = doorLoc;
        }

        public override void Execute(ICommandExecutor executor)
        {
            ArgumentNullException.ThrowIfNull(executor);
            executor.ExecuteCommand(this);
        }
    }

    public class RemoveDoor : GeneratorCommand
    {
        public readonly DoorLocation DoorLoc;

        public RemoveDoor(DoorLocation doorLoc)
        {
            DoorLoc = doorLoc;
        }

        public override void Execute(ICommandExecutor executor)
        {
            ArgumentNullException.ThrowIfNull(executor);
            executor.ExecuteCommand(this);
        }
    }

    /// <summary>
    /// There is one overload per concrete command type, so a new command type needs a new overload
    /// here and in every implementer.
    /// </summary>
    public interface ICommandExecutor
    {
        void ExecuteCommand(AddPart cmd);
        void ExecuteCommand(RemovePart cmd);
        void ExecuteCommand(AddDoor cmd);
        void ExecuteCommand(RemoveDoor cmd);
    }
}
