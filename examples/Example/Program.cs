using System;
using System.Text;
using System.Threading;
using Slave.Structs;
using Torvano.MasterSlave;

namespace Example
{
    /// <summary>
    /// A master and a slave on a loopback port: the slave asks and the master answers, the
    /// master asks and the slave answers, the master posts one event. Usage: Example.exe PORT
    /// </summary>
    public static class Program
    {
        private const int MSG_HELLO = 1;
        private const int MSG_STATUS = 2;
        private const int MSG_NEWS = 3;
        private const int TIMEOUT = 5000;

        private static ManualResetEvent m_ClientConnected = new ManualResetEvent(false);
        private static ManualResetEvent m_EventReceived = new ManualResetEvent(false);

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Example.exe PORT");
                return 2;
            }

            IMasterServer master = MasterSlaveFactory.CreateMaster();
            ISlaveClient slave = MasterSlaveFactory.CreateSlave();

            master.ClientConnected += (transportId, ip) => m_ClientConnected.Set();
            master.MessageReceived += OnMasterRequest;
            slave.MessageReceived += OnSlaveRequest;
            slave.EventReceived += OnSlaveEvent;

            try
            {
                master.Start(port);
                if (!slave.Connect("127.0.0.1", port) || !m_ClientConnected.WaitOne(TIMEOUT))
                {
                    Console.Error.WriteLine("slave could not connect");
                    return 1;
                }
                Console.WriteLine("slave connected as transport {0}", slave.TransportID);

                ErrorCode result = ErrorCode.ERR_OK;
                byte[] reply = slave.SendMsg(MSG_HELLO, Encoding.UTF8.GetBytes("hello master"), TIMEOUT, ref result);
                Console.WriteLine("slave got answer: {0} ({1})", Text(reply), result);

                reply = master.SendMsg(slave.TransportID, MSG_STATUS, Encoding.UTF8.GetBytes("status?"), TIMEOUT, ref result);
                Console.WriteLine("master got answer: {0} ({1})", Text(reply), result);

                master.PostMsg(slave.TransportID, MSG_NEWS, Encoding.UTF8.GetBytes("news for slaves"));
                if (!m_EventReceived.WaitOne(TIMEOUT))
                {
                    Console.Error.WriteLine("no event received");
                    return 1;
                }
                return 0;
            }
            finally
            {
                slave.Disconnect();
                slave.CleanUp();
                master.Stop();
            }
        }

        private static byte[] OnMasterRequest(int transportId, int userMsg, ref int replyMsg, byte[] data)
        {
            Console.WriteLine("master received from {0}: {1}", transportId, Text(data));
            replyMsg = userMsg;
            return Encoding.UTF8.GetBytes("hello slave " + transportId);
        }

        private static byte[] OnSlaveRequest(int userMsg, ref int replyMsg, byte[] data)
        {
            Console.WriteLine("slave received: {0}", Text(data));
            replyMsg = userMsg;
            return Encoding.UTF8.GetBytes("all well");
        }

        private static void OnSlaveEvent(int userMsg, byte[] data)
        {
            Console.WriteLine("slave got event {0}: {1}", userMsg, Text(data));
            m_EventReceived.Set();
        }

        private static string Text(byte[] data)
        {
            return data == null ? "(none)" : Encoding.UTF8.GetString(data);
        }
    }
}
