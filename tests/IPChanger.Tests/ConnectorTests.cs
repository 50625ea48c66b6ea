/*
 * Tests both connectors against a native library that takes its instruments from a file. The
 * constructor rewrites that file before every test, so writes made in one test never reach the
 * next. One test finds a USB instrument, reads and changes it, and reconnects to confirm the
 * change. Another connects over ethernet and shows which IP write moves the connect address. The
 * last checks register and bootloader storage and that both fail after Disconnect.
 */
using System;
using System.IO;
using IPChanger.Connectors;
using Xunit;

// The tests share the stand-in's devices.txt, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPChanger.Tests
{
    /// <summary>
    /// Runs the connectors against the stand-in in stubs/, whose instruments are the lines of
    /// devices.txt in the current folder.
    /// </summary>
    public class ConnectorTests
    {
        public ConnectorTests()
        {
            // Each line holds a leading number, then the IP, mask, gateway, MAC and board id.
            File.WriteAllLines("devices.txt", new[]
            {
                "1 127.0.0.2 255.0.0.0 127.0.0.1 00-1A-2B-3C-4D-5E 4039",
                "6 127.0.0.3 255.255.0.0 127.0.0.1 00-1A-2B-3C-4D-5F 4054",
            });
        }

        [Fact]
        public void USBConnectorListsReadsAndChangesTheInstrument()
        {
            // There is one counter per DEVICES member. Two kinds are counted once each and a third
            // is absent.
            int[] devices = new int[Enum.GetValues(typeof(DEVICES)).Length];
            Assert.True(USBConnector.GetterMlDevices(devices));
            Assert.Equal(1, devices[(int)DEVICES.MLBERT]);
            Assert.Equal(1, devices[(int)DEVICES.AT4039E]);
            Assert.Equal(0, devices[(int)DEVICES.ML4054]);

            uint ip = 0, mask = 0, gateway = 0;
            ulong mac = 0;
            ushort bid = 0;
            using (USBConnector usb = new USBConnector((int)DEVICES.AT4039E, 0))
            {
                Assert.True(usb.Connect(""));
                Assert.True(usb.ReadIP(ref ip) && usb.ReadMask(ref mask) && usb.ReadGateway(ref gateway));
                Assert.True(usb.ReadMACAddress(ref mac) && usb.ReadBoardId(ref bid));
                Assert.Equal(new uint[] { 0x0300007F, 0x0000FFFF, 0x0100007F }, new[] { ip, mask, gateway });
                Assert.Equal(0x5F4D3C2B1A00UL, mac);
                Assert.Equal(4054, bid);

                Assert.True(usb.WriteIP(0x0900007F) && usb.WriteMask(0x00FFFFFF) && usb.WriteGateway(0x0800007F));
                // USB reports compatible-mode reads by throwing rather than by returning false.
                Assert.Throws<NotSupportedException>(() => usb.ReadIpCompatibleMode(ref ip));
            }

            // A fresh connector sees the values written above, so they outlast the first
            // connector's Dispose.
            using (USBConnector usb = new USBConnector((int)DEVICES.AT4039E, 0))
            {
                Assert.True(usb.Connect(""));
                Assert.True(usb.ReadIP(ref ip) && usb.ReadMask(ref mask) && usb.ReadGateway(ref gateway));
                Assert.Equal(new uint[] { 0x0900007F, 0x00FFFFFF, 0x0800007F }, new[] { ip, mask, gateway });
            }

            // Only one instrument of this kind was counted, so instance 1 does not connect.
            using (USBConnector usb = new USBConnector((int)DEVICES.AT4039E, 1))
                Assert.False(usb.Connect(""));
        }

        [Fact]
        public void IPConnectorConnectsAtTheInstrumentsAddress()
        {
            uint ip = 0;
            using (IPConnector eth = new IPConnector())
            {
                Assert.False(eth.Connect("127.0.0.9"));
                Assert.True(eth.Connect("127.0.0.2"));
                Assert.True(eth.ReadIP(ref ip));
                Assert.Equal(0x0200007FU, ip);

                Assert.True(eth.WriteIpCompatibleMode(0x0400007F));
                Assert.True(eth.ReadIpCompatibleMode(ref ip));
                Assert.Equal(0x0400007FU, ip);

                Assert.True(eth.WriteIP(0x0500007F));
            }

            using (IPConnector eth = new IPConnector())
            {
                Assert.False(eth.Connect("127.0.0.4"));
                Assert.True(eth.Connect("127.0.0.5"));
            }
        }

        [Fact]
        public void RegistersReadBackUntilDisconnected()
        {
            using (IPConnector eth = new IPConnector())
            {
                Assert.True(eth.Connect("127.0.0.3"));
                ushort data = 0x1234;
                Assert.True(eth.AccessRegister(REGOP.WRITE, 2, 0x10, ref data));
                data = 0x5678;
                // The same index and register hold separate values for the register and bootloader
                // paths, and each path reads back only its own value.
                Assert.True(eth.Startbootloader(1, 2, 0x10, ref data));

                data = 0;
                Assert.True(eth.AccessRegister(REGOP.READ, 2, 0x10, ref data));
                Assert.Equal(0x1234, data);
                Assert.True(eth.Startbootloader(0, 2, 0x10, ref data));
                Assert.Equal(0x5678, data);

                // After Disconnect both paths return false instead of throwing.
                Assert.True(eth.Disconnect());
                Assert.False(eth.AccessRegister(REGOP.READ, 2, 0x10, ref data));
                Assert.False(eth.Startbootloader(0, 2, 0x10, ref data));
            }
        }
    }
}
