namespace Garvetix.Game.Multiplayer
{
    internal abstract partial class BaseMPManager
    {
        /// <summary>
        /// Type bytes of the records of a recording, as LoadReplayedInputs reads them.
        /// </summary>
        protected enum Opcode : byte
        {
            /// <summary>Our integrity hash that differed from the host's, followed by the values
            /// that went into it.</summary>
            IntegrityHashesMissmatch = RECORDING_TYPE_OUT_OF_SYNC,
        }
    }
}
