/*
 * Mod action that swaps the node at a path in the rules file for a given node, or does nothing
 * when the path is missing and IgnoreIfNotExisting is set.
 */
using Halfling;
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Mods
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("Replace")]
    class ModReplaceAction : ModAction
    {
        [Serialize]
        public string Replace;

        [Serialize]
        public OTNode With;

        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;

        public override void ApplyAction(OTFile rulesFile)
        {
            IOTNode replaceNode;
            if (IgnoreIfNotExisting)
            {
                if (!((OTNode)rulesFile).TryFindAtPath(Replace, out replaceNode, false))
                {
                    // ignore
                    return;
                }
            }
            else
            {
                replaceNode = ((OTNode)rulesFile).FindAtPath(Replace, false);
            }
            // The found node is replaced in place by With; no node is ever created for a missing
            // path.
            OTReferenceNode.Replace(replaceNode, With);
        }
    }
}
