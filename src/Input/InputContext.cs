/*
 * Models input contexts linked to any number of parent contexts, and treats two contexts as
 * conflicting when one is reachable from the other through parent links.
 */
using System;

namespace Garvetix.Input
{
    class InputContext
    {
        public InputContext[] Parents { get; }

        public InputContext(params InputContext[] parents)
        {
            if (parents == null)
                throw new ArgumentNullException(nameof(parents));

            Parents = parents;
        }

        public bool ConflictsWith(InputContext other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            // Checks both directions, so the result is the same whichever context is the receiver.
            return IsDescendantOf(other) || other.IsDescendantOf(this);
        }

        private bool IsDescendantOf(InputContext other)
        {
            // A context counts as its own descendant, so a context conflicts with itself.
            if (ReferenceEquals(other, this))
                return true;

            // Searches depth-first through every ancestor path.
            for (int i = 0; i < Parents.Length; ++i)
            {
                if (Parents[i].IsDescendantOf(other))
                    return true;
            }

            return false;
        }
    }
}
