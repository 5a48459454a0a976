/*
 * Holds a fixed description of one priority setting: its key, a provider for its display name, the
 * priority it starts at, and a sort value. The constructor rejects a null name.
 */
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling.Gui.Components.Text;
using Halfling.Gui;
using System;

namespace Garvetix.Ships.Roles;

internal class PriorityInfo
{
    public readonly PriorityKey Key;

    public readonly ITextProvider Name;

    public readonly int DefaultPriority;

    public readonly int Sort;

    public PriorityInfo(PriorityKey key, ITextProvider name, int defaultPriority, int sort)
    {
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
