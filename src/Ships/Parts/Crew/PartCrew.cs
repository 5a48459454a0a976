/*
 * Makes a part's operation depend on crew by owning one PartCrewJob for it. The job is created
 * when the component joins a part and is put on the ship's job list while the part is operational.
 * With AbandonWhenOnFire set, it is also pulled while the part burns and put back when the fire
 * goes out. The toggle counts as on once arrived crew reach Rules.Crew, and as anticipated once
 * assigned crew do; ToggleChanged fires when the job gains or loses its minimum crew. Other toggle
 * components on the same part can be listed as prerequisites. The rules' constructor builds the
 * priority key and registers a priority entry for it.
 */
using Garvetix.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Crew;

internal class PartCrew : OperationalPartComponent, IPartComponentToggle
{
    //
    // Public API.
    //

    public PartCrewRules Rules { get; }



    public event EventHandler<EventArgs>? ToggleChanged;

    /// <summary>
    /// With Crew = 2, two assigned and one arrived, IsToggleOn is false while IsToggleOnAnticipated
    /// is true.
    /// </summary>
    public bool IsToggleOn     => _crewJob != null && _crewJob.ArrivedCrew.Count >= Rules.Crew;
    public bool IsToggleOnAnticipated => _crewJob != null && _crewJob.AssignedCrew.Count >= Rules.Crew;
    
    /// <summary>
    /// With no prerequisites this is true. While this part's crew is anticipated, each prerequisite
    /// needs only its own anticipated state; otherwise each must actually be on.
    /// </summary>
    public bool IsPrerequisiteBeforeCrewingMet
    {
        get
        {
            if (_prerequisitesBeforeCrewing == null)
            {
                return true;
            }
            if (IsToggleOnAnticipated)
            {
                for (int i = 0; i < _prerequisitesBeforeCrewing.Length; ++i)
                {
                    if (!_prerequisitesBeforeCrewing[i].IsToggleOnAnticipated)
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < _prerequisitesBeforeCrewing.Length; ++i)
                {
                    if (!_prerequisitesBeforeCrewing[i].IsToggleOn)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Same check as IsPrerequisiteBeforeCrewingMet, applied to the high-priority list.
    /// </summary>
    public bool IsHighPriorityPrerequisiteMet
    {
        get
        {
            if (_highPriorityPrerequisites == null)
            {
                return true;
            }
            if (IsToggleOnAnticipated)
            {
                for (int i = 0; i < _highPriorityPrerequisites.Length; ++i)
                {
                    if (!_highPriorityPrerequisites[i].IsToggleOnAnticipated)
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < _highPriorityPrerequisites.Length; ++i)
                {
                    if (!_highPriorityPrerequisites[i].IsToggleOn)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }


    public override bool HasSaveState => true;



    public PartCrew(PartCrewRules rules) : base(rules)
    {
        Rules = rules;
    }

    /// <summary>
    /// Job state goes under "CrewJob"; nothing is written or read while the component has no job,
    /// which is the case when it is not on a part.
    /// </summary>
    public override void WriteTo(GenericSerialWriter writer)
    {
        base.WriteTo(writer);
        _crewJob?.WriteTo(writer.GetWriterAtPath("CrewJob"));
    }

    public override void ReadFrom(GenericSerialReader reader)
    {
        base.ReadFrom(reader);
        _crewJob?.ReadFrom(reader.GetReaderAtPath("CrewJob"));
    }


    /// <summary>
    /// Outside a simulation, a job that is not yet on a ship is first added so that crew can be
    /// assigned to it; returns the result of AssignCrewToJob.
    /// </summary>
    public bool AssignInitialCrew()
    {
        if (Sim == null && _crewJob.Ship == null)
        {
            Ship.Jobs.AddJob(_crewJob);
        }

        return Ship.Jobs.AssignCrewToJob(_crewJob);
    }

    /// <summary>
    /// Moves each assigned crew member straight to the job's specific destination. Outside a
    /// simulation the job of a part not operational is then removed again, undoing the add made in
    /// AssignInitialCrew; an operational part's job is its own, added in OnOperational.
    /// </summary>
    public void TeleportAssignedCrew()
    {
        foreach (CrewSoul cs in _crewJob.AssignedCrew)
        {
            // Only destinations with a specific point move anyone, and crew without a ShipCrew are
            // skipped.
            if (_crewJob.GetDestination(cs).SpecificPoint is Vector2 p)
            {
                cs.ShipCrew?.SetLocation(p, setVelocity: false, keepStatus: true, debugThrow: true);
            }
        }

        if (Sim == null && !IsOperational)
        {
            Ship.Jobs.RemoveJob(_crewJob, false);
        }
    }


    /// <summary>
    /// Yields at most one job, the crew job, once the component is on a part.
    /// </summary>
    public override IEnumerable<Job> GetJobs()
    {
        if (_crewJob != null)
        {
            yield return _crewJob;
        }
    }


    //
    // Unexposed protected API.
    //

    public override void DoExpandedDebugGui(QuickGui gui)
    {
        gui.Label($"<white>Prerequisites Met:</white> {IsPrerequisiteBeforeCrewingMet}");
        if (_prerequisitesBeforeCrewing != null)
        {
            for (int i = 0; i < _prerequisitesBeforeCrewing.Length; ++i)
            {
                // Prerequisites are toggle interfaces, so they are cast back to PartComponent to
                // get the debugger's expandable view.
                PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_prerequisitesBeforeCrewing[i], $"#{i}");
            }
        }

        gui.Label($"<white>High-Priority Prerequisites Met:</white> {IsHighPriorityPrerequisiteMet}");
        if (_highPriorityPrerequisites != null)
        {
            for (int i = 0; i < _highPriorityPrerequisites.Length; ++i)
            {
                PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_highPriorityPrerequisites[i], $"#{i}");
            }
        }
    }


    /// <summary>
    /// Turns the rule IDs into toggle components found on the same part, keeping their order. An
    /// empty or absent list leaves the array null, which the prerequisite checks read as met. The
    /// job is then created and its min-crew events are hooked.
    /// </summary>
    protected sealed override void OnAddedToPart2(Part part)
    {
        Data.ID<PartComponentRules>[]? prerequisites = Rules.PrerequisitesBeforeCrewing;
        if (prerequisites != null && prerequisites.Length > 0)
        {
            _prerequisitesBeforeCrewing = new IPartComponentToggle[Rules.PrerequisitesBeforeCrewing!.Length];
            for (int i = 0; i < _prerequisitesBeforeCrewing.Length; ++i)
            {
                _prerequisitesBeforeCrewing[i] = part.GetComponent<IPartComponentToggle>(
                    Rules.PrerequisitesBeforeCrewing![i]);
            }
        }

        prerequisites = Rules.HighPriorityPrerequisites;
        if (prerequisites != null && prerequisites.Length > 0)
        {
            _highPriorityPrerequisites = new IPartComponentToggle[Rules.HighPriorityPrerequisites!.Length];
            for (int i = 0; i < _highPriorityPrerequisites.Length; ++i)
            {
                _highPriorityPrerequisites[i] = part.GetComponent<IPartComponentToggle>(
                    Rules.HighPriorityPrerequisites![i]);
            }
        }


        _crewJob = new PartCrewJob(this);
        _crewJob.GainedMinCrew += OnGainedMinCrew;
        _crewJob.LostMinCrew   += OnLostMinCrew;
        return;
    }

    /// <summary>
    /// Mirrors OnAddedToPart2: unhooks the job's events and drops the job and both prerequisite
    /// arrays.
    /// </summary>
    protected sealed override void OnRemovedFromPart2(Part part)
    {
        _prerequisitesBeforeCrewing   = null;
        _highPriorityPrerequisites = null;

        _crewJob.GainedMinCrew -= OnGainedMinCrew;
        _crewJob.LostMinCrew   -= OnLostMinCrew;
        _crewJob =  null;
        return;
    }


    /// <summary>
    /// Fire events are hooked only when AbandonWhenOnFire is set. The job is added unless the part
    /// is already burning under that rule, in which case OnPartFireExtinguished adds it later.
    /// </summary>
    protected sealed override void OnOperational()
    {
        if (_crewJob != null)
        {
            if (Rules.AbandonWhenOnFire)
            {
                Part.FireIgnited += OnPartFireIgnited;
                Part.FireExtinguished += OnPartFireExtinguished;
            }

            if (!Part.IsOnFire || !Rules.AbandonWhenOnFire)
            {
                Ship.Jobs.AddJob(_crewJob);
            }
        }
        return;
    }

    protected sealed override void OnNonOperational()
    {
        if (_crewJob != null)
        {
            if (Rules.AbandonWhenOnFire)
            {
                Part.FireIgnited -= OnPartFireIgnited;
                Part.FireExtinguished -= OnPartFireExtinguished;
            }

            // Uses the same condition as OnOperational, because a job abandoned to fire was
            // already removed by OnPartFireIgnited or never added.
            if (!Part.IsOnFire || !Rules.AbandonWhenOnFire)
            {
                Ship.Jobs.RemoveJob(_crewJob, false);
            }
        }
        return;
    }


    private void OnPartFireIgnited(object? sender, EventArgs e)
    {
        Ship.Jobs.RemoveJob(_crewJob, true);
    }
    private void OnPartFireExtinguished(object? sender, EventArgs e)
    {
        Ship.Jobs.AddJob(_crewJob);
    }


    /// <summary>
    /// Both min-crew events raise ToggleChanged, and listeners re-read IsToggleOn.
    /// </summary>
    private void OnGainedMinCrew(object? sender, EventArgs e)
    {
        ToggleChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnLostMinCrew(object? sender, EventArgs e)
    {
        ToggleChanged?.Invoke(this, EventArgs.Empty);
    }


    // Job related.

    private PartCrewJob? _crewJob = null;
    private IPartComponentToggle[]? _prerequisitesBeforeCrewing = null;
    private IPartComponentToggle[]? _highPriorityPrerequisites = null;
}


//
// Rules.
//

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "PartCrew")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartCrewRules : OperationalPartComponentRules
{
    /// <summary>
    /// Crew needed for the toggle to count as on, compared with the job's arrived and assigned
    /// counts.
    /// </summary>
    [Serialize]
    [PortableHash]
    public int Crew;


    [Serialize]
    [PortableHash]
    public int DefaultPriority;

    /// <summary>
    /// Overrides for the part and component IDs that make up PriorityKey; when unset, this rule's
    /// own PartRules.ID and ID are used.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public Data.ID<PartRules>? OverridePriorityPart;

    [Serialize(Optional = true)]
    [PortableHash]
    public Data.ID<PartComponentRules>? OverridePriorityKey;

    [Serialize(Optional = true)]
    public Localization.KeyString? OverridePriorityName;



    [Serialize(Optional = true)]
    [PortableHash]
    public Data.ID<PartComponentRules>[]? PrerequisitesBeforeCrewing;

    [Serialize(Optional = true)]
    [PortableHash]
    public Data.ID<PartComponentRules>[]? HighPriorityPrerequisites;

    /// <summary>
    /// Defaults to 1.5 when absent from the data.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public Halfling.Timing.Time PrerequisitesUnmetAbandonDelay = (Halfling.Timing.Time)1.5;




    [Serialize(Optional = true)]
    [PortableHash]
    public Vector2[]? CrewDestinations;

    [Serialize(Optional = true)]
    [PortableHash]
    public Data.ID<PartComponentRules>[]? CrewLocations;
    
    [Serialize(Optional = true)]
    [PortableHash]
    public Range<Halfling.Timing.Time>? SwitchLocationInterval;


    [Serialize(Optional = true)]
    [PortableHash]
    public bool AbandonWhenOnFire;



    /// <summary>
    /// Builds PriorityKey after ReflectiveRead, because it depends on the overrides that were read.
    /// With no overrides the key is (PartRules.ID, ID).
    /// </summary>
    [GenericConstructor]
    public PartCrewRules(GenericSerialReader reader)
    {
        DisableWhenDeconstructing = true;
        reader.ReflectiveRead(this);
        Data.ID<PartRules> part =
            OverridePriorityPart is { } opp ? opp : PartRules.ID;
        Data.ID<PartComponentRules> key =
            OverridePriorityKey is { } opk ? opk : ID;
        PriorityKey = new Roles.PriorityKey(part, key);

        // A priority entry is added only when the key is not borrowed from another part and no
        // entry with this key exists yet, so components sharing a key register once; the name
        // falls back to the "JobNames/PartCrew" string.
        if (!OverridePriorityPart.HasValue && PartRules.PriorityInfos.All(pi => pi.Key != PriorityKey))
        {
            PartRules.PriorityInfos.Add(new Roles.PriorityInfo(
                PriorityKey, OverridePriorityName ?? Localization.Strings.KeyString("JobNames/PartCrew"), DefaultPriority, 0));
        }
    }


    /// <summary>
    /// Allows CrewSource.OnPartAttached to restore this part as a saved crew-source target.
    /// </summary>
    public override bool CanBeCrewSourceTarget => true;

    public readonly Roles.PriorityKey PriorityKey;


    public override PartComponent CreateComponent() => new PartCrew(this);
}
