/*
 * Declares the fixed input contexts as a tree, each built from the context it sits under, down
 * from GLOBAL. Static readonly fields initialize in textual order. Every parent therefore has to
 * be declared above its children, or it would still be null when the child is built. Each
 * CustomInput requires one of these contexts.
 */
namespace Garvetix.Input
{
    //Hierarchy of input contextes, from least important to most important.
    //Is actually a bit more of a rough sketch than a rigorous list.
    internal static class InputContexts
    {
        /// <summary>
        /// The only context constructed without a parent.
        /// </summary>
        public static readonly InputContext GLOBAL = new InputContext();

        public static readonly InputContext DIALOG = new InputContext(GLOBAL);
        public static readonly InputContext CHAT = new InputContext(GLOBAL);

        public static readonly InputContext GAME = new InputContext(GLOBAL);

        //SIM stands for 'Simulated'
        public static readonly InputContext SIM = new InputContext(GAME);

        public static readonly InputContext SELECTION_STATE = new InputContext(SIM);
        public static readonly InputContext COMMAND = new InputContext(SIM);
        /// <summary>
        /// Specific command contexts nest under SHIP_CONTROL, while PARTS_CONTROL sits beside it
        /// directly under COMMAND.
        /// </summary>
        public static readonly InputContext SHIP_CONTROL = new InputContext(COMMAND);
        public static readonly InputContext RTS_CONTROL = new InputContext(SHIP_CONTROL);
        public static readonly InputContext DIRECT_CONTROL = new InputContext(SHIP_CONTROL);
        public static readonly InputContext PARTS_CONTROL = new InputContext(COMMAND);
        public static readonly InputContext ATTACK_COMMAND = new InputContext(SHIP_CONTROL);
        public static readonly InputContext FOLLOW_COMMAND = new InputContext(SHIP_CONTROL);
        public static readonly InputContext SALVAGE_COLLECT = new InputContext(SHIP_CONTROL);

        /// <summary>
        /// The only context built from two others. SELECTION_STATE is itself already beneath SIM.
        /// </summary>
        public static readonly InputContext TOOLBOX = new InputContext(SIM, SELECTION_STATE);
        public static readonly InputContext DESIGN = new InputContext(TOOLBOX);
        public static readonly InputContext SELECT_TOOL = new InputContext(DESIGN);
        public static readonly InputContext PART_TOOL = new InputContext(DESIGN);
        public static readonly InputContext DOOR_TOOL = new InputContext(DESIGN);
        public static readonly InputContext CREW = new InputContext(TOOLBOX);
        public static readonly InputContext RESOURCES = new InputContext(TOOLBOX);
        public static readonly InputContext SET_RESOURCE_TYPE_TOOL = new InputContext(RESOURCES);
        public static readonly InputContext MOVE_RESOURCES_TOOL = new InputContext(RESOURCES);
        public static readonly InputContext TRANSFER = new InputContext(TOOLBOX);

        public static readonly InputContext PLACE_SHIP = new InputContext(SIM);
        public static readonly InputContext PLACE_FTL_GATE = new InputContext(PLACE_SHIP);
        public static readonly InputContext PLACE_PLANET = new InputContext(SIM);

        public static readonly InputContext MAP = new InputContext(GAME);
        public static readonly InputContext EDIT_NODE_TOOL = new InputContext(MAP);
    }
}
