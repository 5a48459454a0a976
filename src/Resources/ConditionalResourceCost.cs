using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts;

namespace Garvetix.Resources;

/// <summary>
/// A part's cost for stored resources that applies only in some blueprint toggle modes (such as
/// the components of a toggled group): it adds its share to cost when the modes that
/// getToggleMode reports for the part turn it on. Several are chained with +=.
/// </summary>
internal delegate void ConditionalResourceCost(PartRules partRules, Func<ID<PartToggleGuiRules>, int?> getToggleMode, ref int cost);
