/*
 * Implements the ethernet side of IConnector by wrapping one native connector instance. The
 * constructor marks the parameters as IP type and creates the instance. Each public method passes
 * that handle and its own arguments to the matching exported function and returns that function's
 * one-byte flag unchanged. Callers open a connection at an address before reading or writing, may
 * close it, and finish with Dispose, which destroys the handle. Values cross the boundary as
 * integers, except the address string given to Connect.
 */
using System;
using System.Runtime.InteropServices;

namespace IPChanger.Connectors
{
    /// <summary>
    /// Ethernet implementation of IConnector that forwards every call to one native connector
    /// instance, reached at the instrument's IP address. Dispose releases that instance.
    /// </summary>
    class IPConnector : IConnector, IDisposable
    {
        #region Dll
        /// <summary>
        /// Every import names this library, which the runtime loads at the first extern call. That
        /// call is createInstance in the constructor, so a missing library shows up as an exception
        /// there.
        /// </summary>
        private const string DLLPATH = "ConnectorAPI.dll";

        [DllImport(DLLPATH, EntryPoint = "mlconnector_createInstance", CallingConvention = CallingConvention.StdCall)]
        protected static extern IntPtr createInstance(instanceparams param);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_destroyInstance", CallingConvention = CallingConvention.StdCall)]
        protected static extern void destroyInstance(IntPtr instance);

        /// <summary>
        /// The address is marshalled with the default ANSI character set. The I1 attribute reads
        /// the native result as one byte, whereas default bool marshalling would read four.
        /// </summary>
        [DllImport(DLLPATH, EntryPoint = "mlconnector_openConnection", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool openConnection(IntPtr instance, string address);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_closeConnection", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool closeConnection(IntPtr instance);

        /// <summary>
        /// data goes both ways: a write takes its value and a read fills it. The register test
        /// writes 0x1234 and reads it back into a zeroed variable.
        /// </summary>
        [DllImport(DLLPATH, EntryPoint = "mlconnector_accessRegister", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool accessRegister(IntPtr instance, REGOP op, byte index, ushort reg, ref ushort data);

        /// <summary>
        /// The readers store their result in the caller's variable through ref, while the changers
        /// below take the new value by value.
        /// </summary>
        [DllImport(DLLPATH, EntryPoint = "mlconnector_ipReader", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool ipReader(IntPtr instance, ref uint IP);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_maskReader", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool maskReader(IntPtr instance, ref uint mask);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_gatewayReader", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool gatewayReader(IntPtr instance, ref uint gateIp);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_boardIdReader", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool boardIdReader(IntPtr instance, ref ushort bid);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_ipChanger", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool ipChanger(IntPtr instance, uint IP);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_maskChanger", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool maskChanger(IntPtr instance, uint mask);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_gatewayChanger", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool gatewayChanger(IntPtr instance, uint gateIp);

        /// <summary>
        /// The MAC comes back packed in one 64-bit value, and the tests expect the address's first
        /// byte in its lowest byte.
        /// </summary>
        [DllImport(DLLPATH, EntryPoint = "mlconnector_MACAddrReader", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool MACAddrReader(IntPtr instance, ref UInt64 macAddr);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_ipReaderCompatibleMode", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool ipReaderCompatibleMode(IntPtr instance, ref uint IP);

        [DllImport(DLLPATH, EntryPoint = "mlconnector_ipChangerCompatibleMode", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool ipChangerCompatibleMode(IntPtr instance, uint IP);

        /// <summary>
        /// The direction is a plain byte: the tests pass 1 to store a value and 0 to read it back
        /// through data.
        /// </summary>
        [DllImport(DLLPATH, EntryPoint = "mlconnector_bootLoader", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        protected static extern bool bootLoader(IntPtr instance, byte read_write, byte index, ushort reg, ref ushort data);
        #endregion

        /// <summary>
        /// Handle owned by this object; IntPtr.Zero after Dispose.
        /// </summary>
        protected IntPtr instance;

        /// <summary>
        /// Only createInstance in the constructor reads this, so assigning to it later does not
        /// affect the existing native instance.
        /// </summary>
        public instanceparams param;

        public IPConnector()
        {
            // pid_vid and instance matter for USB only.
            param.type = CONNECTORTYPE.IP;
            // The handle is made once per object rather than per Connect, so the same object can
            // retry Connect after a failed attempt.
            instance = createInstance(param);
        }

        public bool AccessRegister(REGOP op, byte index, ushort reg, ref ushort data)
        {
            return accessRegister(this.instance, op, index, reg, ref data);
        }

        /// <summary>
        /// Opens the connection at the instrument's IP address.
        /// </summary>
        public bool Connect(string address)
        {
            // This returns false when nothing answers at the address, and the handle stays usable
            // for another try.
            return openConnection(this.instance, address);
        }

        public bool Disconnect()
        {
            // This closes the link but keeps the handle. Afterwards the tests see register and
            // bootloader calls return false.
            return closeConnection(this.instance);
        }

        public void Dispose()
        {
            // Zeroing the handle after destroying it turns a second Dispose into a no-op.
            if (this.instance != IntPtr.Zero)
            {
                destroyInstance(this.instance);
                instance = IntPtr.Zero;
            }
        }

        public bool ReadIP(ref uint ip)
        {
            return ipReader(this.instance, ref ip);
        }

        public bool ReadMask(ref uint mask)
        {
            return maskReader(this.instance, ref mask);
        }

        public bool ReadGateway(ref uint gateIp)
        {
            return gatewayReader(this.instance, ref gateIp);
        }

        public bool ReadBoardId(ref ushort bid)
        {
            return boardIdReader(this.instance, ref bid);
        }

        public bool WriteIP(uint IP)
        {
            return ipChanger(this.instance, IP);
        }

        public bool WriteMask(uint mask)
        {
            return maskChanger(this.instance, mask);
        }

        public bool WriteGateway(uint gateIp)
        {
            return gatewayChanger(this.instance, gateIp);
        }

        public bool ReadMACAddress(ref UInt64 MACAddr)
        {
            return MACAddrReader(this.instance, ref MACAddr);
        }

        public bool ReadIpCompatibleMode(ref uint IP)
        {
            return ipReaderCompatibleMode(this.instance, ref IP);
        }

        public bool WriteIpCompatibleMode(uint IP)
        {
            return ipChangerCompatibleMode(this.instance, IP);
        }

        public bool Startbootloader(byte read_write, byte index, ushort reg, ref ushort data)
        {
            return bootLoader(this.instance, read_write, index, reg, ref data);
        }
    }
}
