using Garvetix.Input;
using Xunit;

namespace Garvetix.Tests
{
    public class InputContextsTests
    {
        [Fact]
        public void ContextsConflictAlongTheHierarchyOnly()
        {
            // A child conflicts with its ancestors, in both directions, and with itself.
            Assert.True(InputContexts.DOOR_TOOL.ConflictsWith(InputContexts.SIM));
            Assert.True(InputContexts.GLOBAL.ConflictsWith(InputContexts.RTS_CONTROL));
            Assert.True(InputContexts.CHAT.ConflictsWith(InputContexts.CHAT));
            // The toolbox has two parents and reaches the selection state through the second.
            Assert.True(InputContexts.CREW.ConflictsWith(InputContexts.SELECTION_STATE));
            // Siblings and cousins don't conflict: the map branches from GAME, not SIM.
            Assert.False(InputContexts.EDIT_NODE_TOOL.ConflictsWith(InputContexts.SIM));
            Assert.False(InputContexts.DIALOG.ConflictsWith(InputContexts.CHAT));
        }
    }
}
