using System;
using System.Net;

namespace Winpcap
{
    /// <summary>
    /// In Device, Dispose calls Close, which also stops listening.
    /// </summary>
    public interface IDevice : IDisposable
    {
        #region Events

        /// <summary>
        /// Raised on the listening thread for each captured packet; packetData holds CapLength
        /// bytes.
        /// </summary>
        event ReceivePacketDelegate OnReceivePacket;

        #endregion

        #region Properties

        String Name { get; }
        String Description { get; }
        IPAddress Address { get; }
        IPAddress Netmask { get; }
        String MACAddress { get; }
        Boolean IsListening { get; }
        Boolean IsOpen { get; }
        String AppliedFilter { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Opens the device for read and write.
        /// </summary>
        /// <param name="snaplen">Defines the maximum amount of data that will be captured per packet.</param>
        /// <param name="flags">Defines the behavior of captured packets.</param>
        /// <param name="read_timeout">Defines the number of milliseconds that the driver waits until the returned data is sent to the caller.</param>
        Boolean Open(Int32 snaplen, PCAP_OPENFLAGS flags, Int32 read_timeout);
        /// <summary>
        /// Stops listening and waits for the thread before closing.
        /// </summary>
        Boolean Close();
        Boolean StartListening();
        /// <summary>
        /// With true, blocks until the listening thread has ended.
        /// </summary>
        Boolean StopListening(Boolean waitForThread);
        Boolean SendPacket(Byte[] packetData);
        Boolean SetKernelBuffer(Int32 bytes);
        /// <summary>
        /// The filter is compiled against Netmask; optimize enables the compiler's optimizer.
        /// </summary>
        Boolean SetFilter(String filter, Boolean optimize);

        #endregion
    }
}
