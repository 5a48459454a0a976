using Garvetix.Ships.Commands;

namespace Garvetix.Ships.Parts.Commands;

/// <summary>
/// Makes a part use command points: while the part is operational it takes its points from the
/// ship's CommandManager, and the ship can execute commands only while its command parts provide
/// at least the points all such parts use.
/// </summary>
internal class CommandConsumer : OperationalPartComponent
{
    /// <summary>
    /// The ship's command manager, told when consumers' points start or stop counting.
    /// </summary>
    public interface ICommandManagerMembers
    {
        void OnCommandConsumerOperational(int commandPoints);
        void OnCommandConsumerNonOperational(int commandPoints);
    }

    /// <summary>
    /// The manager the points were taken from, kept so they are given back to the same ship even
    /// when the part is already leaving it.
    /// </summary>
    private ICommandManagerMembers? _pointsTakenFrom;

    public new CommandConsumerRules Rules { get; }

    public CommandConsumer(CommandConsumerRules rules) : base(rules)
    {
        Rules = rules;
    }

    protected override void OnOperational()
    {
        _pointsTakenFrom = Ship.Commands;
        _pointsTakenFrom.OnCommandConsumerOperational(Rules.CommandPoints);
    }

    protected override void OnNonOperational()
    {
        _pointsTakenFrom?.OnCommandConsumerNonOperational(Rules.CommandPoints);
        _pointsTakenFrom = null;
    }
}
