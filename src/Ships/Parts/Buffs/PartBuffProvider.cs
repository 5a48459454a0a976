/*
 * Runtime component that registers itself with the ship's buff manager for Rules.BuffType while
 * operational, and removes itself when it stops. The manager calls back through the explicit
 * IBuffProvider members to ask which receivers qualify, which is delegated to the rules, and what
 * value each gets. It also reports receivers added and removed, which are re-raised as events. A
 * change to the part's own buff of BuffAmount's type, or to the multiplier component, raises
 * BuffValueChanged so the manager can recompute.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts.Buffs;

internal class PartBuffProvider
    : OperationalPartComponent, IBuffProvider<PartBuffProvider, Part>
{
    /// <summary>
    /// Blocks re-entry when a BuffValueChanged handler causes another buff change on this part
    /// while the event is being raised.
    /// </summary>
    private bool _isUpdatingBuffValue;
    /// <summary>
    /// Set only while operational and Rules.BuffMultiplier is given; null counts as a factor of 1.
    /// </summary>
    private IPartComponentValue? _buffMultiplier;

    public PartBuffProvider(BasePartBuffProviderRules rules) : base(rules)
    {
        Rules = rules;
    }

    public event EventHandler<EventArgs>? BuffValueChanged;
    public event Action<Part>? BuffReceiverAdded;
    public event Action<Part>? BuffReceiverRemoved;

    public BasePartBuffProviderRules Rules { get; }

    IntRect IBuffProvider<PartBuffProvider, Part>.ApproximateArea => Rules.GetApproximateArea(Part);

    PartInfo IBuffProvider<PartBuffProvider, Part>.PartInfo => Part;

    /// <summary>
    /// Fills the list only while operational; otherwise it is left as passed.
    /// </summary>
    public void GetBuffReceivers(IList<(Part Receiver, float BuffValue)> receivers)
    {
        if (IsOperational)
        {
            Ship.Parts.GetBuffManager(Rules.BuffType).GetBuffReceivers(this, receivers);
        }
    }

    public bool IsBuffing(Part part)
    {
        // Throws on a null part even when the provider is not operational.
        if (part == null) throw new ArgumentNullException(nameof(part));

        return IsOperational && Ship.Parts.GetBuffManager(Rules.BuffType).IsBuffedBy(part, this);
    }

    public bool CanBuffCell(IntVector2 cell) => IsOperational && Rules.CanBuffCell(Part, cell);

    public float GetProvidedValueFor(Part receiver) =>
        ((IBuffProvider<PartBuffProvider, Part>)this).GetBuffValue(receiver);

    public override void DoExpandedDebugGui(QuickGui gui)
    {
        base.DoExpandedDebugGui(gui);
        using var list = TempList<(Part Receiver, float BuffValue)>.Alloc();
        GetBuffReceivers(list);
        gui.Label($"Buffed parts ({list.Count}):");
        foreach (var (part, _) in list)
        {
            gui.Label($"  <white>{part}:</white> {GetProvidedValueFor(part):0.0#}");
        }
    }

    bool IBuffProvider<PartBuffProvider, Part>.ShouldBuff(PartInfo receiver) =>
        Rules.ShouldBuff(Part, receiver);

    /// <summary>
    /// The value is BuffAmount for this part, times the rules' receiver factor, times the
    /// multiplier; for example, amount 2, factor 1 and multiplier 1.5 give 3.
    /// </summary>
    float IBuffProvider<PartBuffProvider, Part>.GetBuffValue(PartInfo receiver) =>
        Rules.BuffAmount.GetValue(Part) *
        Rules.GetBuffValueFactor(Part, receiver) *
        (_buffMultiplier?.Value ?? 1);

    void IBuffProvider<PartBuffProvider, Part>.OnBuffReceiverAdded(Part receiver) => BuffReceiverAdded?.Invoke(receiver);

    void IBuffProvider<PartBuffProvider, Part>.OnBuffReceiverRemoved(Part receiver) =>
        BuffReceiverRemoved?.Invoke(receiver);

    protected sealed override void OnOperational()
    {
        Ship.Parts.GetBuffManager(Rules.BuffType).AddBuffProvider(this);

        // Only a buffable amount can change with the part's own buffs, so the part's buff events
        // are watched only in that case.
        if (Rules.BuffAmount.IsBuffable)
        {
            Part.BuffAdded += OnPartBuffsChanged;
            Part.BuffUpdated += OnPartBuffsChanged;
            Part.BuffRemoved += OnPartBuffsChanged;
        }

        if (Rules.BuffMultiplier is { } buffMultiplierID)
        {
            // The multiplier must be a component on this same part; the immediate call raises
            // BuffValueChanged so listeners pick up its current value.
            _buffMultiplier = Part.GetComponent<IPartComponentValue>(buffMultiplierID);
            _buffMultiplier.ValueChanged += OnPartsMultiplierChanged;
            OnPartsMultiplierChanged(this, EventArgs.Empty);
        }
    }

    protected sealed override void OnNonOperational()
    {
        if (Rules.BuffAmount.IsBuffable)
        {
            Part.BuffAdded -= OnPartBuffsChanged;
            Part.BuffUpdated -= OnPartBuffsChanged;
            Part.BuffRemoved -= OnPartBuffsChanged;
        }

        // Clearing the field restores the factor of 1 until the component is operational again.
        if (_buffMultiplier is not null)
        {
            _buffMultiplier.ValueChanged -= OnPartsMultiplierChanged;
            _buffMultiplier = null;
        }

        Ship.Parts.GetBuffManager(Rules.BuffType).RemoveBuffProvider(this);
    }

    /// <summary>
    /// A multiplier change is reported as a change of BuffAmount's own buff type so it passes the
    /// type filter below; the value argument is unused.
    /// </summary>
    private void OnPartsMultiplierChanged(object? o, EventArgs e) => OnPartBuffsChanged(Rules.BuffAmount.BuffType, 0);

    private void OnPartBuffsChanged(BuffType buffType, float buffValue)
    {
        // Changes to other buff types, and changes while not operational, are ignored.
        if (IsOperational && buffType == Rules.BuffAmount.BuffType && !_isUpdatingBuffValue)
        {
            _isUpdatingBuffValue = true;
            BuffValueChanged?.Invoke(this, EventArgs.Empty);
            _isUpdatingBuffValue = false;
        }
    }
}
