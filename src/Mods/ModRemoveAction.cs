/*
 * Mod action that deletes the node at one path from its parent in the rules file, or does nothing
 * when the path is missing and IgnoreIfNotExisting is set.
 */
using Halfling;
using Halfling.ObjectText;
using Halfling.Serialization;
using System;

namespace Garvetix.Mods
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("Remove")]
    class ModRemoveAction : ModAction
    {
        [Serialize]
        public string Remove;

        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;

        public override void ApplyAction(OTFile rulesFile)
        {
            IOTNode removeNode;
            if (IgnoreIfNotExisting)
            {
                if (!((OTNode)rulesFile).TryFindAtPath(Remove, out removeNode))
                {
                    // ignore
                    return;
                }
            }
            else
            {
                removeNode = ((OTNode)rulesFile).FindAtPath(Remove);
            }

            // A node with no parent is a file root and cannot be removed; this throws even when
            // IgnoreIfNotExisting is set.
            if (removeNode.Parent is null)
            {
                throw new Exception("Attempting to remove node at path " +
                    Remove + " but that node is the root of a file.");
            }

            removeNode.Parent.LocalChildren.Remove(removeNode);
        }
    }
}
