using System;
using System.Net.Sockets;

namespace Torvano.MasterSlave
{
    public static class SocketHelper
    {
        /// <summary>
        /// Reads four bytes, low byte first.
        /// </summary>
        public static uint BytesToUInt32(byte[] bytes, int offset)
        {
            return BitConverter.ToUInt32(bytes, offset);
        }

        /// <summary>
        /// Blocks until every byte is handed to the socket; false when the socket sends nothing.
        /// </summary>
        public static bool SendAll(Socket socket, byte[] bytes)
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                int sent = socket.Send(bytes, offset, bytes.Length - offset, SocketFlags.None);
                if (sent <= 0)
                {
                    return false;
                }
                offset += sent;
            }
            return true;
        }
    }
}
