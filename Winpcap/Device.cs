/*
 * Wraps one capture adapter around a native pcap handle kept in pcap_t, and IsOpen simply tests
 * that handle for non-zero. StartListening runs ReadNextLoop on a background thread that keeps
 * calling pcap_next_ex while isListening is set, raising OnReceivePacket for every captured
 * packet. Close stops listening and waits for that thread before releasing the handle. Operations
 * report start and end notifications through the shared Core.WinPCap instance, and failures
 * surface as WinpcapException with the device description formatted into the message.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Winpcap.Resources;

namespace Winpcap
{
    /// <summary>
    /// Mirrors the native per-packet header read by Marshal.PtrToStructure in ReadNextInternal; C#
    /// structs default to sequential layout, so field order must match; caplen is the bytes
    /// actually captured, len the length on the wire.
    /// </summary>
    internal struct pcap_pkthdr
    {
        public timeval ts;
        public UInt32 caplen;
        public UInt32 len;
    }

    /// <summary>
    /// Seconds and microseconds since the Unix epoch, as 32-bit fields; PacketHeader turns these
    /// into a DateTime.
    /// </summary>
    internal struct timeval
    {
        public UInt32 tv_sec;
        public UInt32 tv_usec;
    }

    /// <summary>
    /// Used only to size and zero-initialise the unmanaged block that pcap_compile fills and
    /// pcap_setfilter reads.
    /// </summary>
    internal struct bpf_program
    {
        public Int32 bf_len;
        public IntPtr bf_insns;
    }

    /// <summary>
    /// Return codes of pcap_next_ex: only SUCCESS means hdr and data point at a packet, TIMEOUT
    /// means read_timeout passed with nothing captured, ERROR is turned into an exception, and EOF
    /// is handed back unchanged.
    /// </summary>
    internal enum PCAP_NEXT_EX_STATE : int
    {
        SUCCESS = 1,
        TIMEOUT = 0,
        ERROR = -1,
        EOF = -2,
    }

    internal class Device : IDevice
    {
        #region Events

        /// <summary>
        /// Raised on the listen thread, not on the thread that called StartListening; Winpcap
        /// subscribes to forward it.
        /// </summary>
        public event ReceivePacketDelegate OnReceivePacket;

        #endregion

        #region Public properties

        public String Name
        {
            get { return name; }
            internal set { name = value; }
        }

        public String Description
        {
            get { return description; }
            internal set { description = value; }
        }

        public IPAddress Address
        {
            get { return address; }
            internal set { address = value; }
        }

        public IPAddress Netmask
        {
            get { return netmask; }
            internal set { netmask = value; }
        }

        public String MACAddress
        {
            get { return macAddress; }
            internal set { macAddress = value; }
        }

        public Boolean IsListening
        {
            get { return isListening; }
        }

        public Boolean IsOpen
        {
            get { return pcap_t != IntPtr.Zero; }
        }

        /// <summary>
        /// Set only after SetFilter fully succeeds, so it keeps the previous filter when a new one
        /// fails.
        /// </summary>
        public String AppliedFilter
        {
            get { return appliedFilter; }
        }

        #endregion

        #region Private members

        private Boolean disposed = false;
        private String name;
        private String description;
        private IPAddress address;
        private IPAddress netmask;
        private String macAddress;
        /// <summary>
        /// Written by the caller's thread and polled by the listen thread to decide when to exit.
        /// </summary>
        private Boolean isListening = false;
        private String appliedFilter;
        private IntPtr pcap_t = IntPtr.Zero;
        private Thread listenThread;

        #endregion

        #region Constructors

        internal Device()
        {
        }

        #endregion

        #region IDisposable methods

        /// <summary>
        /// Exceptions from Close propagate before disposed is set, so a later Dispose retries.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            Close();
            disposed = true;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns true at once if already open, without applying the new arguments; a null handle
        /// throws inside the try and is rewrapped by the catch, so the caller sees the error buffer
        /// text as the inner exception.
        /// </summary>
        public Boolean Open(Int32 snaplen, PCAP_OPENFLAGS flags, Int32 read_timeout)
        {
            if (IsOpen) return true;
            OnNotificationMessage(Text.OPENING_DEVICE, true);
            try
            {
                StringBuilder errorBuff = new StringBuilder(256);
                pcap_t = Winpcap.pcap_open(name, snaplen, (Int32)flags, read_timeout, IntPtr.Zero, errorBuff);
                if (!IsOpen) throw new WinpcapException(GetDeviceMessage(Text.ERROR_OPENING_DEVICE), errorBuff);
            }
            catch (Exception ex)
            {
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_OPENING_DEVICE), ex);
            }
            OnNotificationMessage(Text.OPENING_DEVICE, false);
            return true;
        }

        /// <summary>
        /// Listening is stopped and the thread joined before pcap_close, so the loop cannot call
        /// pcap_next_ex on a released handle.
        /// </summary>
        public Boolean Close()
        {
            if (!IsOpen) return true;
            OnNotificationMessage(Text.CLOSING_DEVICE, true);
            try
            {
                if (StopListening(true))
                {
                    Winpcap.pcap_close(pcap_t);
                    pcap_t = IntPtr.Zero;
                }
                else return false;
            }
            catch (Exception ex)
            {
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_CLOSING_DEVICE), ex);
            }
            OnNotificationMessage(Text.CLOSING_DEVICE, false);
            return true;
        }

        /// <summary>
        /// TestDeviceOpen throws on a closed device, so listening cannot start without an open
        /// handle. The flag is set before the thread starts so ReadNextLoop does not exit at once.
        /// </summary>
        public Boolean StartListening()
        {
            if (TestDeviceOpen() && isListening) return true;
            OnNotificationMessage(Text.BEGIN_LISTENING, true);
            try
            {
                isListening = true;
                listenThread = new Thread(ReadNextLoop);
                listenThread.Start();
            }
            catch (Exception ex)
            {
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_BEGIN_LISTENING), ex);
            }
            OnNotificationMessage(Text.BEGIN_LISTENING, false);
            return true;
        }

        /// <summary>
        /// Clearing the flag ends ReadNextLoop after its current pcap_next_ex returns. The listen
        /// thread passes false because joining itself would block forever.
        /// </summary>
        public Boolean StopListening(Boolean waitForThread)
        {
            if (!isListening) return true;
            OnNotificationMessage(Text.END_LISTENING, true);
            isListening = false;
            if (waitForThread)
            {
                    try
                    {
                        if (listenThread.IsAlive)
                            listenThread.Join();
                        listenThread = null;
                    }
                    catch (Exception ex)
                    {
                        throw new WinpcapException(GetDeviceMessage(Text.ERROR_END_LISTENING), ex);
                    }
            }
            OnNotificationMessage(Text.END_LISTENING, false);
            return true;
        }

        /// <summary>
        /// Exceptions stop listening without waiting and report through a notification with start
        /// null; the cleared flag then ends the loop.
        /// </summary>
        private void ReadNextLoop()
        {
            while (isListening)
            {
                try
                {
                    IPacketHeader ph = null;
                    Byte[] data = null;
                    var next = ReadNextInternal(out ph, out data);
                    if (next == PCAP_NEXT_EX_STATE.SUCCESS && OnReceivePacket != null) OnReceivePacket(this, ph, data);
                }
                catch (Exception ex)
                {
                    StopListening(false);
                    OnNotificationMessage(string.Format("{0}{1}", Text.ERROR_LISTENING, ex.Message), null);
                }
            }
        }

        /// <summary>
        /// Outputs stay null unless SUCCESS; on SUCCESS caplen bytes are copied from the native
        /// buffer into a new managed array the handler receives.
        /// </summary>
        private PCAP_NEXT_EX_STATE ReadNextInternal(out IPacketHeader packetHeader, out Byte[] packetData)
        {
            var hdr = IntPtr.Zero;
            var data = IntPtr.Zero;
            packetHeader = null;
            packetData = null;
            try
            {
                TestDeviceOpen();
            }
            catch (WinpcapException ex)
            {
                // The device was closed while listening, so the loop is told to end before the
                // error propagates.
                StopListening(false);
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_READING_PACKET), ex);
            }
            Int32 next = 0;
            try
            {
                next = Winpcap.pcap_next_ex(pcap_t, ref hdr, ref data);
                if (next == (Int32)PCAP_NEXT_EX_STATE.SUCCESS)
                {
                    pcap_pkthdr pkt_header = (pcap_pkthdr)Marshal.PtrToStructure(hdr, typeof(pcap_pkthdr));
                    packetHeader = new PacketHeader(pkt_header.ts, (Int32)pkt_header.caplen, (Int32)pkt_header.len);
                    packetData = new Byte[packetHeader.CapLength];
                    Marshal.Copy(data, packetData, 0, packetHeader.CapLength);
                }
            }
            catch (Exception ex)
            {
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_READING_PACKET), ex);
            }
            // ERROR is raised here, while TIMEOUT and EOF are returned for the loop to ignore.
            if (next == (Int32)PCAP_NEXT_EX_STATE.ERROR) throw new WinpcapException(GetDeviceMessage(Text.ERROR_READING_PACKET));
            return (PCAP_NEXT_EX_STATE)next;
        }

        /// <summary>
        /// pcap_sendpacket returns 0 on success; any other value throws, and a null array fails on
        /// Length inside the try and is wrapped.
        /// </summary>
        public Boolean SendPacket(Byte[] packetData)
        {
            TestDeviceOpen();
            Int32 sent = 0;
            try
            {
                sent = Winpcap.pcap_sendpacket(pcap_t, packetData, packetData.Length);
            }
            catch (Exception ex)
            {
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_SENDING_PACKET), ex);
            }
            if (sent != 0) throw new WinpcapException(GetDeviceMessage(Text.ERROR_SENDING_PACKET));
            return true;
        }

        /// <summary>
        /// Requests a driver buffer of the given byte count; a non-zero result throws.
        /// </summary>
        public Boolean SetKernelBuffer(Int32 bytes)
        {
            TestDeviceOpen();
            Int32 result = 0;
            try
            {
                result = Winpcap.pcap_setbuff(pcap_t, bytes);
            }
            catch (Exception ex)
            {
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_SET_KERNEL_BUFFER), ex);
            }
            if (result != 0)
                throw new WinpcapException(GetDeviceMessage(Text.ERROR_SET_KERNEL_BUFFER));
            return true;
        }

        /// <summary>
        /// Compiles into the unmanaged block, applies it only if compilation returned 0, then frees
        /// the compiled code either way. A null Netmask fails inside the try and is wrapped. These
        /// messages are not formatted with the device description.
        /// </summary>
        public Boolean SetFilter(String filter, Boolean optimize)
        {
            OnNotificationMessage(Text.SETTING_FILTER, true);
            Int32 result = 0;
            try
            {
                bpf_program bp = new bpf_program();
                IntPtr bpptr = Marshal.AllocHGlobal(Marshal.SizeOf(bp));
                Marshal.StructureToPtr(bp, bpptr, false);
                uint netmask = BitConverter.ToUInt32(this.netmask.GetAddressBytes(), 0);
                int optimizeval = optimize ? 1 : 0;
                result = Winpcap.pcap_compile(pcap_t, bpptr, filter, optimizeval, netmask);
                if (result == 0) result = Winpcap.pcap_setfilter(pcap_t, bpptr);
                Winpcap.pcap_freecode(bpptr);
            }
            catch (Exception ex)
            {
                throw new WinpcapException(Text.ERROR_SETTING_FILTER, ex);
            }
            if (result != 0)
                throw new WinpcapException(Text.ERROR_SETTING_FILTER);
            this.appliedFilter = filter;
            OnNotificationMessage(Text.SETTING_FILTER, false);
            return true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Fills the {0} placeholder of the resource text with the device description.
        /// </summary>
        private String GetDeviceMessage(String baseMessage)
        {
            return String.Format(baseMessage, description);
        }

        /// <summary>
        /// Casts the singleton to its concrete class to reach the internal raiser, so subscribers
        /// of IWinpcap.NotificationMessage receive device events.
        /// </summary>
        private void OnNotificationMessage(String message, Boolean? start)
        {
            ((Winpcap)Core.WinPCap).InvokeNotificationMessage(GetDeviceMessage(message), start);
        }

        /// <summary>
        /// Returns true or throws; never returns false.
        /// </summary>
        private Boolean TestDeviceOpen()
        {
            if (IsOpen) return true;
            throw new WinpcapException(GetDeviceMessage(Text.ERROR_DEVICE_IS_NOT_OPEN));
        }

        #endregion
    }
}
