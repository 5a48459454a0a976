/*
 * Mod action that deletes the nodes at several paths from the rules file, one path at a time in
 * array order.
 */
using Halfling;
using Halfling.ObjectText;
using Halfling.Serialization;
using System;

namespace Garvetix.Mods
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("RemoveMany")]
    class RemoveManyAction : ModAction
    {
        [Serialize]
        public string[] RemoveMany;

        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;

        public override void ApplyAction(OTFile rulesFile)
        {
            // Removals are not undone, so an error on a later path leaves the earlier removals
            // applied.
            foreach (var removeMany in RemoveMany)
            {
                IOTNode removeNode;
                if (IgnoreIfNotExisting)
                {
                    // Only the missing path is skipped; the remaining paths are still processed.
                    if (!((OTNode)rulesFile).TryFindAtPath(removeMany, out removeNode))
                    {
                        // ignore
                        continue;
                    }
                }
                else
                {
                    removeNode = ((OTNode)rulesFile).FindAtPath(removeMany);
                }

                // A file root cannot be removed, and this throws even when IgnoreIfNotExisting is
                // set.
                if (removeNode.Parent is null)
                {
                    throw new Exception("Attempting to remove node at path " +
                        removeMany + " but that node is the root of a file.");
                }

                removeNode.Parent.LocalChildren.Remove(removeNode);
            }
        }
    }
}
