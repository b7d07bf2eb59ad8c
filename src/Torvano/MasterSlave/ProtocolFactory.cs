using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Torvano.MasterSlave
{
    /// <summary>
    /// Holds one instance of each IProtocol type found in this assembly, created when the class is
    /// first used.
    /// </summary>
    public static class ProtocolFactory
    {
        private const string DEFAULT_PROTOCOL_ID = "v2";

        private static List<IProtocol> m_Protocols;

        static ProtocolFactory()
        {
            m_Protocols = new List<IProtocol>();

            Type[] allTypes = Assembly.GetExecutingAssembly().GetTypes();

            foreach (Type t in allTypes)
            {
                // Each matching type needs a public parameterless constructor, or the static
                // constructor throws while it runs.
                if (typeof(IProtocol).IsAssignableFrom(t) && typeof(IProtocol) != t)
                {
                    IProtocol protocol = (IProtocol)Activator.CreateInstance(t);
                    m_Protocols.Add(protocol);
                }
            }
        }

        public static IProtocol[] Protocols
        {
            get { return m_Protocols.ToArray(); }
        }

        public static IProtocol GetProtocol()
        {
            foreach (IProtocol prot in m_Protocols)
            {
                if(prot.ProtocolID == DEFAULT_PROTOCOL_ID)
                {
                    return prot;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the exact match if found, otherwise falls back to the "v2" protocol, and returns
        /// null if neither exists.
        /// </summary>
        public static IProtocol GetProtocol(string protocolId)
        {
            IProtocol retVal = null;

            foreach (IProtocol prot in m_Protocols)
            {
                if (prot.ProtocolID == DEFAULT_PROTOCOL_ID)
                {
                    retVal = prot;
                }

                if(prot.ProtocolID == protocolId)
                {
                    return prot;
                }
            }

            return retVal;
        }
    }
}
