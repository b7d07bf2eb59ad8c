using System;
using Slave.Structs;

namespace MasterSlave.Protocols
{
    public static class ProtocolHelper
    {
        /// <summary>
        /// Checks stop at the first problem found, so the result carries either Type or Flags,
        /// never both.
        /// </summary>
        public static InvalidMessageParts CheckMsgHeader(MsgHeader header)
        {
            InvalidMessageParts retVal = InvalidMessageParts.None;

            // Valid message types run from 1 to 10 inclusive.
            if (header.Type < 1 || header.Type > 10)
            {
                retVal |= InvalidMessageParts.Type;
                return retVal;
            }

            // Only the low three flag bits may be set; for example 0x07 passes and 0x08 fails.
            if ((header.Flags & 0xF8) != 0)
            {
                retVal |= InvalidMessageParts.Flags;
                return retVal;
            }

            return retVal;
        }
    }
}
