/*
 * Mod action that appends or inserts a sequence of rule nodes into a list node of the rules file.
 * It finds the target list by path, and can create it when it is missing or quietly skip. Each
 * node is then added as a placeholder child, which is immediately replaced by that node.
 */
using Halfling;
using Halfling.ObjectText;
using Halfling.Serialization;
using System;

namespace Garvetix.Mods
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("AddMany")]
    class ModAddManyAction : ModAction
    {
        [Serialize]
        public string AddTo;

        [Serialize]
        OTNode[] ManyToAdd;

        [Serialize(Optional = true)]
        public int? Index;

        [Serialize(Optional = true)]
        public bool CreateIfNotExisting;

        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;

        public override void ApplyAction(OTFile rulesFile)
        {
            IOTNode? addToNode;
            // CreateIfNotExisting is checked first, so when both flags are set a missing path is
            // created rather than ignored.
            if (CreateIfNotExisting)
            {
                if (!((OTNode)rulesFile).TryFindAtPath(AddTo, out addToNode, true))
                {
                    // A missing path is created and then turned into a list node, so the type
                    // check below passes.
                    addToNode = ((OTNode)rulesFile).MakeAtPath(AddTo);
#pragma warning disable CS8604 // Possible null reference argument.
                    addToNode = OTListNode.Replace(addToNode, 0);
#pragma warning restore CS8604 // Possible null reference argument.
                }
            }
            else if (IgnoreIfNotExisting)
            {
                if (!((OTNode)rulesFile).TryFindAtPath(AddTo, out addToNode, true))
                {
                    // ignore mod action
                    return;
                }
            }
            else
            {
                addToNode = ((OTNode)rulesFile).FindAtPath(AddTo, true);
            }

            // Any target that is not a list node, including an existing group or value, is
            // rejected.
            if (addToNode is not OTListNode listToAddTo)
            {
                throw new InvalidOperationException($"The node at path '{addToNode}' " +
                    $"must be a `[]` \"list\" node to use an {nameof(ModAddManyAction)} on it.");
            }

            // With Index set, node i goes to position Index + i, which keeps the array order:
            // Index 2 with three nodes puts them at 2, 3 and 4.
            if (Index is not null)
            {
                for (int i = 0; i < ManyToAdd.Length; i++)
                {
                    var node = ManyToAdd[i];
                    // A placeholder child is inserted first and then replaced by the mod's node.
                    var newChild = listToAddTo.LocalChildren.Insert(Index.Value + i, "?")[0];
                    OTReferenceNode.Replace(newChild, node);
                }
            }
            else
            {
                // Without Index, the nodes are appended to the end of the list in array order.
                for (int i = 0; i < ManyToAdd.Length; i++)
                {
                    var node = ManyToAdd[i];
                    var newChild = listToAddTo.LocalChildren.Add("?")[0];
                    OTReferenceNode.Replace(newChild, node);
                }
            }
        }
    }
}
