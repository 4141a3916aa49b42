using System;

namespace Winpcap
{
    /// <summary>
    /// Values are distinct bits so they can be combined with |; the combined value is passed to
    /// pcap_open as an Int32.
    /// </summary>
    [Flags]
    public enum PCAP_OPENFLAGS : int
    {
        PCAP_OPENFLAG_PROMISCUOUS = 1,        // Put the interface in promiscuous mode.

        PCAP_OPENFLAG_DATATX_UDP = 2,

        PCAP_OPENFLAG_NOCAPTURE_RPCAP = 4,

        PCAP_OPENFLAG_NOCAPTURE_LOCAL = 8,

        PCAP_OPENFLAG_MAX_RESPONSIVENESS = 16,   //  Configure the driver in such a way to capture the packets
                                                 //  in the shortest time possible, disabling all the
                                                 //  optimizations that are made to reduce the CPU usage
                                                 //  (e.g. the packet buffer timeout is set to zero)
    }

    public delegate void ReceivePacketDelegate(IDevice senderDevice, IPacketHeader packetHeader, Byte[] packetData);

    /// <summary>
    /// start is true before a device operation, false after it completes, and null for an error
    /// reported from the listen loop.
    /// </summary>
    public delegate void NotificationDelegate(String description, Boolean? start);

    public static class Core
    {
        #region Private members

        private static IWinpcap winpcap;

        #endregion

        #region Constructors

        static Core()
        {
        }

        #endregion

        #region Public properties

        public static IWinpcap WinPCap
        {
            get
            {
                // Created on first access; every later call returns that same instance, which
                // Device also uses to raise notifications.
                if (winpcap == null) winpcap = new Winpcap();
                return winpcap;
            }
        }

        #endregion
    }
}
