using System.Collections.Generic;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp
{
    /// <summary>
    /// A named preset of lobby options: each option's sync name maps to its value, a drop-list
    /// index, a number or a boolean stored as 0 or 1.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    class Ruleset
    {
        [Serialize]
        public Dictionary<string, int> Options = new Dictionary<string, int>();
    }
}
