using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Mods
{
    /// <summary>
    /// One edit that a mod makes to the rules file before the rules are read (ModInfo.Actions).
    /// Each kind of edit derives from it, named by its SerialDerivedType.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true, ValueFieldName = "")]
    abstract class ModAction
    {
        public abstract void ApplyAction(OTFile rulesFile);
    }
}
