/*
 * Pvp ruleset subclass that adds a Name, which the explicit reflective serializer picks up through
 * its Serialize mark.
 */
using Halfling.Serialization;
using MP = Garvetix.Modes.Pvp;

namespace Garvetix
{
    [ReflectiveSerialization(Explicit = true)]
    class CustomRuleset : MP.Ruleset
    {
        [Serialize] public string Name;

        public CustomRuleset (string name) => Name = name;

        private CustomRuleset ()
        {
        }
    }
}
