/*
 * Adds a configured signed amount to one resource storage of the part each time a chosen trigger
 * component on the same part fires.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceChange")]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceChangeRules : PartComponentRules
{
    [Serialize, PortableHash] public ID<PartComponentRules> ResourceStorage;
    [Serialize, PortableHash] public ID<PartComponentRules> Trigger;
    [Serialize, PortableHash] public BuffableInt Amount;


    public override PartComponent CreateComponent()
    {
        return new ResourceChange(this);
    }
}

internal class ResourceChange : PartComponent
{
    IResourceStorage _resourceStorage;
    IPartComponentTrigger _trigger;


    public ResourceChangeRules Rules { get; }


    public ResourceChange(ResourceChangeRules rules) : base(rules)
    {
        Rules = rules;
    }


    /// <summary>
    /// Both IDs are resolved when the component joins a part, and the handler stays subscribed
    /// until the component leaves.
    /// </summary>
    protected override sealed void OnAddedToPart(Part part)
    {
        _resourceStorage = part.GetComponent<IResourceStorage>(Rules.ResourceStorage);
        _trigger = part.GetComponent<IPartComponentTrigger>(Rules.Trigger);

        _trigger.Triggered += OnTriggered;
    }

    protected override sealed void OnRemovedFromPart(Part part)
    {
        _resourceStorage = null;

        _trigger.Triggered -= OnTriggered;
        _trigger = null;
    }


    /// <summary>
    /// The amount is evaluated against the owning part on every trigger, so buffs in effect at that
    /// moment apply. The signed value is handed to AddResources.
    /// </summary>
    void OnTriggered(object sender, EventArgs e)
    {
        _resourceStorage.AddResources(Rules.Amount.GetValue(Part));
    }
}
