using Garvetix.Game.CareerModeHelpers;
using Garvetix.Game;
using Garvetix.Health.Buffs;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Data;
using Halfling.Gui;
using Halfling.Serialization.Bindings;
using Halfling.Serialization.KnowledgeConverters;
using Halfling.Serialization.Manipulators;
using System;

namespace Garvetix.Ships.Roles;

/// <summary>
/// One crew priority entry: key, display name, default value and sort position.
/// </summary>
internal class PriorityInfo
{
    public readonly PriorityKey Key;

    public readonly ITextProvider Name;

    public readonly int DefaultPriority;

    public readonly int Sort;

    public PriorityInfo(PriorityKey key, ITextProvider name, int defaultPriority, int sort)
    {
        // Only the name is checked; the key and numbers are taken as given.
        if (name == null)
        {
            throw new ArgumentNullException("name");
        }
        Key = key;
        Name = name;
        DefaultPriority = defaultPriority;
        Sort = sort;
    }
}
