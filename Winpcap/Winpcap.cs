/*
 * Enumerates capture adapters by walking the native pcap_if linked list from pcap_findalldevs,
 * building a Device for each with its first IPv4 address, netmask and a MAC looked up through WMI
 * by matching that address. The list loads lazily on the first Devices access, and a reload
 * disposes the old devices first. Each device's OnReceivePacket is forwarded to ReceivePacket, and
 * devices raise notifications through InvokeNotificationMessage.
 */
using System;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Management;
using Winpcap.Resources;

namespace Winpcap
{
    internal class Winpcap : IWinpcap
    {
        #region Events

        public event NotificationDelegate NotificationMessage;
        public event ReceivePacketDelegate ReceivePacket;

        #endregion

        #region Private structures

        /// <summary>
        /// Node of a native address list; addr and netmask point at sockaddr records, next at the
        /// following node or zero.
        /// </summary>
        private struct pcap_addr
        {
            public IntPtr next;
            public IntPtr addr;
            public IntPtr netmask;
            public IntPtr broadaddr;
            public IntPtr dstaddr;
        }

        /// <summary>
        /// Node of the native device list; the ANSI strings are copied into managed strings during
        /// marshaling, and field order must match the native record.
        /// </summary>
        private struct pcap_if
        {
            public IntPtr next;
            [MarshalAs(UnmanagedType.LPStr)]
            public String name;
            [MarshalAs(UnmanagedType.LPStr)]
            public String description;
            public IntPtr addresses;
            public UInt32 flags;
        }

        /// <summary>
        /// 16-byte IPv4 socket address layout; for AF_INET, addr holds the four address bytes in
        /// network order.
        /// </summary>
        private struct sockaddr
        {
            public Int16 family;
            public UInt16 port;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Byte[] addr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] zero;
        }

        #endregion

        #region Constructors

        internal Winpcap()
        {
            // Created once and queried on every GetMacFromIP call.
            wmiNetwork = new ManagementClass("Win32_NetworkAdapterConfiguration");
        }

        #endregion

        #region DLL imports

        internal const Int16 AF_UNSPEC = 0;   // unspecified
        internal const Int16 AF_UNIX = 1;   // local to host (pipes, portals)
        internal const Int16 AF_INET = 2;   // internetwork: UDP, TCP, etc.
        internal const Int16 AF_AX25 = 3;   // amateur radio AX.25
        internal const Int16 AF_IPX = 4;   // IPX - Novell protocols
        internal const Int16 AF_APPLETALK = 5;   // Appletalk DD
        internal const Int16 AF_NETROM = 6;   // Amateur radio NetROM
        internal const Int16 AF_BRIDGE = 7;   // Multiprotocol bridge
        internal const Int16 AF_AAL5 = 8;   // Reserved for Werner's ATM
        internal const Int16 AF_X25 = 9;   // Reserved for X.25 project
        internal const Int16 AF_INET6 = 10;   // IP version 6
        internal const Int16 AF_MAX = 12;   // Maximum value

        /// <summary>
        /// Returns -1 on failure with the reason written to errbuf; otherwise devicelist points at
        /// the list head, which must be released with pcap_freealldevs.
        /// </summary>
        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern Int32 pcap_findalldevs(ref IntPtr devicelist, StringBuilder errbuf);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern void pcap_freealldevs(IntPtr devicelist);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern Int32 pcap_setbuff(IntPtr p, Int32 kernelbufferbytes);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern IntPtr pcap_open(string source, Int32 snaplen, Int32 flags, Int32 read_timeout, IntPtr auth, StringBuilder errbuf);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern void pcap_close(IntPtr p);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern Int32 pcap_next_ex(IntPtr p, ref IntPtr pkt_header, ref IntPtr packetdata);
        

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern Int32 pcap_sendpacket(IntPtr p, Byte[] buff, Int32 size);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern Int32 pcap_compile(IntPtr ph, IntPtr fp, String str, Int32 optimize, UInt32 netmask);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern Int32 pcap_setfilter(IntPtr ph, IntPtr fp);

        [DllImport("wpcap.dll", CharSet = CharSet.Ansi)]
        internal static extern void pcap_freecode(IntPtr f);

        #endregion

        #region Private members

        private ManagementClass wmiNetwork;
        private Boolean disposed = false;
        /// <summary>
        /// Stays null until the first ReloadDevices, which the Devices getter triggers.
        /// </summary>
        private IList<IDevice> devices = null;

        #endregion

        #region Public properties

        public IList<IDevice> Devices
        {
            get
            {
                if(devices == null) ReloadDevices();
                return devices;
            }
        }

        #endregion

        #region IDisposable methods

        public void Dispose()
        {
            if (disposed) return;
            ClearDevices();
            disposed = true;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Old devices are disposed first, closing their handles and joining listen threads, before
        /// the native list is walked; any failure is wrapped in WinpcapException.
        /// </summary>
        public Boolean ReloadDevices()
        {
            InvokeNotificationMessage(Text.LOADING_DEVICES, true);

            try
            {
                ClearDevices();
                if(this.devices == null) this.devices = new List<IDevice>();
                pcap_if pcapDevice = new pcap_if();

                pcapDevice.addresses = IntPtr.Zero;
                pcapDevice.description = new StringBuilder().ToString();
                pcapDevice.flags = 0;
                pcapDevice.name = new StringBuilder().ToString();
                pcapDevice.next = IntPtr.Zero;

                IntPtr allDevPointer = IntPtr.Zero;
                StringBuilder errbuff = new StringBuilder(256);
                IntPtr hDevices = IntPtr.Zero;

                if (pcap_findalldevs(ref allDevPointer, errbuff) == -1)
                    throw new WinpcapException(Text.ERROR_LOADING_DEVICES, errbuff);
                // The head is kept because allDevPointer advances, and pcap_freealldevs needs the
                // start of the list.
                hDevices = allDevPointer;
                while (allDevPointer != IntPtr.Zero)
                {
                    pcapDevice = (pcap_if)Marshal.PtrToStructure(allDevPointer, typeof(pcap_if));
                    
                    Device device = new Device();
                    devices.Add(device);
                    device.OnReceivePacket += new ReceivePacketDelegate(Device_OnReceivePacket);
                    device.Name = pcapDevice.name;
                    device.Description = pcapDevice.description;
                    // Walks the address list and stops at the first AF_INET entry; a device with
                    // none keeps Address, Netmask and MACAddress null, which makes its SetFilter
                    // fail.
                    if (pcapDevice.addresses != IntPtr.Zero)
                    {
                        var deviceAddress = (pcap_addr)Marshal.PtrToStructure(pcapDevice.addresses, typeof(pcap_addr));
                        while (true)
                        {
                            if (deviceAddress.addr != IntPtr.Zero)
                            {
                                var sockAddr = (sockaddr)Marshal.PtrToStructure(deviceAddress.addr, typeof(sockaddr));
                                if (sockAddr.family == Winpcap.AF_INET)
                                {
                                    device.Address = SockaddrToIPAddress(sockAddr);
                                    // Null when no WMI adapter configuration lists this address.
                                    device.MACAddress = GetMacFromIP(device.Address.ToString());
                                    if (deviceAddress.netmask != IntPtr.Zero)
                                    {
                                        var netmaskSockAddr = (sockaddr)Marshal.PtrToStructure(deviceAddress.netmask, typeof(sockaddr));
                                        device.Netmask = SockaddrToIPAddress(netmaskSockAddr);
                                    }
                                    break;
                                }
                            }
                            if (deviceAddress.next == IntPtr.Zero)
                                break;
                            deviceAddress = (pcap_addr)Marshal.PtrToStructure(deviceAddress.next, typeof(pcap_addr));
                        }
                    }
                    allDevPointer = pcapDevice.next;
                }
                // Device names and descriptions are already managed strings, so the Device objects
                // do not point into the freed list.
                pcap_freealldevs(hDevices);
            }
            catch (Exception ex)
            {
                throw new WinpcapException(Text.ERROR_LOADING_DEVICES, ex);
            }

            InvokeNotificationMessage(Text.LOADING_DEVICES, false);
            return true;
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Called by this class and by every Device: start is true before an operation, false after
        /// it, and null for errors on the listen thread.
        /// </summary>
        internal void InvokeNotificationMessage(String description, Boolean? start)
        {
            if(NotificationMessage != null) NotificationMessage(description, start);
        }

        #endregion

        #region Private methods

        private IPAddress SockaddrToIPAddress(sockaddr address)
        {
            String addr = String.Format("{0}.{1}.{2}.{3}", address.addr[0].ToString(), address.addr[1].ToString(), address.addr[2].ToString(), address.addr[3].ToString());
            return IPAddress.Parse(addr);
        }

        /// <summary>
        /// Queries every adapter configuration on each call and returns the MAC of the first one
        /// whose IPAddress array has an exact string match.
        /// </summary>
        private String GetMacFromIP(String ipAddress)
        {
            foreach (ManagementObject wmiReturn in wmiNetwork.GetInstances())
            {
                String macAddress = null;
                String[] ipAddresses = null;
                if (wmiReturn["MacAddress"] != null)
                    macAddress = wmiReturn["MacAddress"].ToString();
                if (wmiReturn["IPAddress"] != null)
                    ipAddresses = (String[])wmiReturn["IPAddress"];
                if (macAddress != null && ipAddresses != null)
                    foreach (String ip in ipAddresses)
                        if (ip == ipAddress) 
                            return macAddress;
            }
            return null;
        }

        /// <summary>
        /// Removing with a new delegate works because delegates compare equal by target and method;
        /// disposing closes each device and waits for its listen thread.
        /// </summary>
        private void ClearDevices()
        {
            if (devices != null && devices.Count > 0)
            {
                foreach (IDevice device in devices)
                {
                    device.OnReceivePacket -= new ReceivePacketDelegate(Device_OnReceivePacket);
                    ((Device)device).Dispose();
                }
                devices.Clear();
            }
        }

        /// <summary>
        /// Runs on the sending device's listen thread.
        /// </summary>
        private void Device_OnReceivePacket(IDevice senderDevice, IPacketHeader packetHeader, Byte[] packetData)
        {
            if(ReceivePacket != null) ReceivePacket(senderDevice, packetHeader, packetData);
        }

        #endregion
    }
}
