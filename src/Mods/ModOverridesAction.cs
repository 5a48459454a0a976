/*
 * Mod action that sets named children of a group node in the rules file. It finds the group by
 * path, and can create it when it is missing or quietly skip. Each entry then either replaces the
 * existing child with that key or adds a new child under that key.
 */
using Halfling;
using Halfling.ObjectText;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Mods
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("Overrides")]
    class ModOverridesAction : ModAction
    {
        [Serialize]
        public string OverrideIn;

        [Serialize]
        public Dictionary<string, OTNode?> Overrides;

        [Serialize(Optional = true)]
        public bool CreateIfNotExisting;

        [Serialize(Optional = true)]
        public bool IgnoreIfNotExisting;

        public override void ApplyAction(OTFile rulesFile)
        {
            IOTNode? node;
            // CreateIfNotExisting wins over IgnoreIfNotExisting when both are set.
            if (CreateIfNotExisting)
            {
                if (!((OTNode)rulesFile).TryFindAtPath(OverrideIn, out node, true))
                {
                    // A missing path is created and then turned into a group node, so the type
                    // check below passes.
                    node = ((OTNode)rulesFile).MakeAtPath(OverrideIn);
#pragma warning disable CS8604 // Possible null reference argument.
                    node = OTGroupNode.Replace(node);
#pragma warning restore CS8604 // Possible null reference argument.
                }
            }
            else if (IgnoreIfNotExisting)
            {
                if (!((OTNode)rulesFile).TryFindAtPath(OverrideIn, out node, true))
                {
                    // ignore mod action
                    return;
                }
            }
            else
            {
                node = ((OTNode)rulesFile).FindAtPath(OverrideIn, true);
            }

            if (node is not OTGroupNode group)
            {
                throw new InvalidOperationException($"The node at path '{node}' " +
                    $"must be a {{}} \"group\" node or file to use an Overrides action on it.");
            }

            foreach (var (key, value) in Overrides)
            {
                // Keys are matched only against the group's direct children.
                if (group.LocalChildren.TryGetNode(key, out var existing))
                {
                    OTReferenceNode.Replace(existing, value);
                }
                else
                {
                    // A new child named by the key is added as a placeholder and then replaced by
                    // the entry's value.
                    var newChild = group.LocalChildren.Add(key + ";")[0];
                    OTReferenceNode.Replace(newChild, value);
                }
            }
        }
    }
}
