/*
 * Tests the Winpcap wrapper against the Linux loopback device "lo". Capture attaches a
 * ReceivePacket handler that fills a locked list, opens lo and starts listening on it, runs a test
 * body, then closes the device. WaitFor polls that list for a packet that contains a given
 * payload. Because Core.WinPCap and its devices are shared, parallel runs are disabled for the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Threading;
using Winpcap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANProtector.Tests
{
    public class WinpcapTests
    {
        /// <summary>
        /// Reads the same resource texts the library formats, so expected messages follow whatever
        /// those resources hold.
        /// </summary>
        internal static readonly ResourceManager Texts = new ResourceManager("Winpcap.Resources.Text", typeof(Core).Assembly);

        private static IDevice Loopback
        {
            // Single throws unless exactly one device is named lo.
            get { return Core.WinPCap.Devices.Single(device => device.Name == "lo"); }
        }

        /// <summary>
        /// Holds one ReceivePacket callback's arguments.
        /// </summary>
        private class Received
        {
            public IDevice Sender;
            public IPacketHeader Header;
            public Byte[] Data;
        }

        [Fact]
        public void DevicesHoldTheirAddresses()
        {
            Assert.Equal(IPAddress.Parse("127.0.0.1"), Loopback.Address);
            Assert.Equal(IPAddress.Parse("255.0.0.0"), Loopback.Netmask);

            // Every non-loopback device with an address must report the sysfs MAC upper-cased; for
            // example, 0a:1b:2c:3d:4e:5f is expected as 0A:1B:2C:3D:4E:5F.
            var adapters = Core.WinPCap.Devices.Where(device => device.Address != null && !IPAddress.IsLoopback(device.Address)).ToList();
            Assert.NotEmpty(adapters);
            foreach (IDevice adapter in adapters)
                Assert.Equal(File.ReadAllText("/sys/class/net/" + adapter.Name + "/address").Trim().ToUpperInvariant(), adapter.MACAddress);
        }

        [Fact]
        public void ListeningReceivesDatagramsUntilClosed()
        {
            Capture(received =>
            {
                Byte[] payload = SendDatagram(47001);
                Received packet = WaitFor(received, payload);
                Assert.Same(Loopback, packet.Sender);
                // CapLength must equal the delivered byte count, so the 65536 snap length did not
                // cut this small datagram.
                Assert.Equal(packet.Data.Length, packet.Header.CapLength);
                Assert.InRange(packet.Header.TimeStamp, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                Assert.True(Loopback.IsListening);
                // Listening can stop on its own; Capture still closes the device, which the IsOpen
                // check below confirms.
                Assert.True(Loopback.StopListening(true));
                Assert.False(Loopback.IsListening);
            });
            Assert.False(Loopback.IsOpen);
        }

        [Fact]
        public void FilterLetsOnlyMatchingPacketsThrough()
        {
            Capture(received =>
            {
                Assert.True(Loopback.SetFilter("udp port 47002", true));
                Assert.Equal("udp port 47002", Loopback.AppliedFilter);
                // The 47003 datagram goes first, so once the 47002 one has arrived the other had
                // its chance and must be absent.
                Byte[] other = SendDatagram(47003);
                WaitFor(received, SendDatagram(47002));
                lock (received) Assert.DoesNotContain(received, packet => Contains(packet.Data, other));
                // An incomplete filter expression must throw rather than return false.
                Assert.Throws<WinpcapException>(() => Loopback.SetFilter("udp port", true));
            });
        }

        [Fact]
        public void SentFrameReachesTheListener()
        {
            Capture(received =>
            {
                Byte[] marker = Guid.NewGuid().ToByteArray();
                // The frame is a 14-byte Ethernet header with zeroed MAC addresses, followed by
                // the 16-byte GUID marker: 30 bytes in all.
                Byte[] frame = new Byte[14 + marker.Length];
                // Bytes 12 and 13 are the EtherType field.
                frame[12] = 0x88;
                frame[13] = 0xB5;
                marker.CopyTo(frame, 14);
                Assert.True(Loopback.SendPacket(frame));
                WaitFor(received, marker);
            });
        }

        [Fact]
        public void KernelBufferIsSetOnAnOpenDevice()
        {
            // 1 << 20 is 1,048,576 bytes.
            Capture(received => Assert.True(Loopback.SetKernelBuffer(1 << 20)));
        }

        [Fact]
        public void OpeningRaisesNotifications()
        {
            var notices = new List<Tuple<String, Boolean?>>();
            NotificationDelegate collect = (description, start) => notices.Add(Tuple.Create(description, start));
            Core.WinPCap.NotificationMessage += collect;
            try
            {
                // Only Open's notices are collected, because the handler is detached before Close
                // runs.
                Loopback.Open(65536, PCAP_OPENFLAGS.PCAP_OPENFLAG_PROMISCUOUS, 100);
            }
            finally
            {
                Core.WinPCap.NotificationMessage -= collect;
                Loopback.Close();
            }
            String opening = String.Format(Texts.GetString("OPENING_DEVICE"), Loopback.Description);
            // Expects exactly a start notice (true), then an end notice (false), both built from
            // the device Description.
            Assert.Equal(new[] { Tuple.Create(opening, (Boolean?)true), Tuple.Create(opening, (Boolean?)false) }, notices);
        }

        [Fact]
        public void ClosedDeviceRefusesToWork()
        {
            // Relies on every other test leaving lo closed.
            Assert.False(Loopback.IsOpen);
            String notOpen = String.Format(Texts.GetString("ERROR_DEVICE_IS_NOT_OPEN"), "lo");
            Assert.Equal(notOpen, Assert.Throws<WinpcapException>(() => Loopback.SendPacket(new Byte[60])).Message);
            Assert.Equal(notOpen, Assert.Throws<WinpcapException>(() => Loopback.SetKernelBuffer(1 << 20)).Message);
            Assert.Equal(notOpen, Assert.Throws<WinpcapException>(() => Loopback.StartListening()).Message);
        }

        private static void Capture(Action<List<Received>> test)
        {
            var received = new List<Received>();
            ReceivePacketDelegate collect = (sender, header, data) =>
            {
                lock (received) received.Add(new Received { Sender = sender, Header = header, Data = data });
            };
            Core.WinPCap.ReceivePacket += collect;
            try
            {
                // The finally block detaches the handler and closes lo even when the body throws,
                // so the next test finds the device closed.
                Assert.True(Loopback.Open(65536, PCAP_OPENFLAGS.PCAP_OPENFLAG_PROMISCUOUS, 100));
                Assert.True(Loopback.StartListening());
                test(received);
            }
            finally
            {
                Core.WinPCap.ReceivePacket -= collect;
                Assert.True(Loopback.Close());
            }
        }

        private static Byte[] SendDatagram(Int32 port)
        {
            // A fresh GUID makes each payload unique, so WaitFor cannot match a packet from an
            // earlier send.
            Byte[] payload = Guid.NewGuid().ToByteArray();
            using (var client = new UdpClient())
                client.Send(payload, payload.Length, new IPEndPoint(IPAddress.Loopback, port));
            return payload;
        }

        private static Received WaitFor(List<Received> received, Byte[] payload)
        {
            // Polls every 50 ms for up to 10 seconds and scans under the lock, because the capture
            // callback adds packets under the same lock.
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
                lock (received)
                    foreach (Received packet in received)
                        if (Contains(packet.Data, payload)) return packet;
            throw new TimeoutException("the packet did not arrive");
        }

        private static Boolean Contains(Byte[] data, Byte[] part)
        {
            // Sliding search: a 16-byte part in a 58-byte packet tries starts 0 through 42. An
            // empty part always matches at start 0.
            for (Int32 start = 0; start + part.Length <= data.Length; start++)
                if (data.Skip(start).Take(part.Length).SequenceEqual(part)) return true;
            return false;
        }
    }
}
