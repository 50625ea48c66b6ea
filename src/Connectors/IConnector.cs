namespace IPChanger.Connectors
{
    /// <summary>
    /// Shared contract for connectors. Every operation returns false on failure rather than
    /// throwing, except where an implementation rejects it outright.
    /// </summary>
    public interface IConnector
    {
        /// <summary>
        /// Connecter for certain connector
        /// </summary>
        bool Connect(string address);

        /// <summary>
        /// Disconnect certain connector
        /// </summary>
        bool Disconnect();

        /// <summary>
        /// Access regiter depend on which operation.
        /// </summary>
        bool AccessRegister(REGOP op, byte index, ushort reg, ref ushort data);

        /// <summary>
        /// Read IP address from instrument
        /// </summary>
        bool ReadIP(ref uint IP);

        /// <summary>
        /// Read subnet mask from instrument
        /// </summary>
        bool ReadMask(ref uint mask);

        /// <summary>
        /// Read gateway IP from instrument
        /// </summary>
        bool ReadGateway(ref uint gateIp);

        /// <summary>
        /// Read Board ID from instrument
        /// </summary>
        bool ReadBoardId(ref ushort bid);

        /// <summary>
        /// Change IP address
        /// </summary>
        bool WriteIP(uint IP);

        /// <summary>
        /// Change subnet mask
        /// </summary>
        bool WriteMask(uint mask);

        /// <summary>
        /// Change gateway IP
        /// </summary>
        bool WriteGateway(uint gateIp);

        /// <summary>
        /// Read MAC Address from instrument
        /// </summary>
        bool ReadMACAddress(ref ulong MACAddr);

        /// <summary>
        /// When the IP changed to new ip compatiple with the network, the instrument is nolonger accessable through the old IP
        /// Should use special way on usb connection
        /// </summary>
        bool ReadIpCompatibleMode(ref uint IP);

        /// <summary>
        /// When the IP changed to new ip compatiple with the network, the instrument is nolonger accessable through the old IP
        /// Should use special way on usb connection
        /// </summary>
        bool WriteIpCompatibleMode(uint IP);

        /// <summary>
        /// Raw bootloader register access; read_write and the index, register and data meanings
        /// belong to the device firmware.
        /// </summary>
        bool Startbootloader(byte read_write, byte index, ushort reg, ref ushort data);
    }
}
