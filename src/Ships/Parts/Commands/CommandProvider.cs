using Garvetix.Ships.Commands;

namespace Garvetix.Ships.Parts.Commands;

/// <summary>
/// Makes a part a command part: while the part is on a ship the ship has command parts, and
/// while the part is operational it gives the ship's CommandManager its command points. The ship
/// can execute commands while the points provided cover the points used.
/// </summary>
internal class CommandProvider : OperationalPartComponent
{
    /// <summary>
    /// The ship's command manager, told when providers come and go and when their points change.
    /// </summary>
    public interface ICommandManagerMembers
    {
        void OnCommandProviderAdded();
        void OnCommandProviderRemoved();
        void OnCommandProviderOperational(int commandPoints);
        void OnCommandProviderNonOperational(int commandPoints);
    }

    /// <summary>
    /// The manager the points were given to, kept so they are taken back from the same ship even
    /// when the part is already leaving it.
    /// </summary>
    private ICommandManagerMembers? _pointsGivenTo;

    public new CommandProviderRules Rules { get; }

    public CommandProvider(CommandProviderRules rules) : base(rules)
    {
        Rules = rules;
    }

    protected override void OnPartAttaching(Ship ship)
    {
        ((ICommandManagerMembers)ship.Commands).OnCommandProviderAdded();
    }

    protected override void OnPartDetached(Ship ship)
    {
        ((ICommandManagerMembers)ship.Commands).OnCommandProviderRemoved();
    }

    protected override void OnOperational()
    {
        _pointsGivenTo = Ship.Commands;
        _pointsGivenTo.OnCommandProviderOperational(Rules.CommandPoints);
    }

    protected override void OnNonOperational()
    {
        _pointsGivenTo?.OnCommandProviderNonOperational(Rules.CommandPoints);
        _pointsGivenTo = null;
    }
}
