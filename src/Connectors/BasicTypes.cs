namespace IPChanger.Connectors
{
    /// <summary>
    /// Types of connector
    /// </summary>
    public enum CONNECTORTYPE
    {
        /// <summary>
        /// The order gives IP = 0 and USB = 1, which is what crosses the native boundary; do not
        /// reorder.
        /// </summary>
        IP, //ip connection through ethernet
        USB, //usb connection
    }

    /// <summary>
    /// Read/Write selection
    /// </summary>
    public enum REGOP
    {
        /// <summary>
        /// Read and write map to 0 and 1 at the native boundary.
        /// </summary>
        READ,
        WRITE,
    };

    /// <summary>
    /// Config on the way to create instance
    /// </summary>
    public struct instanceparams
    {
        /// <summary>
        /// only care when type==usb
        /// </summary>
        public CONNECTORTYPE type;

        /// <summary>
        /// the serial number of product
        /// </summary>
        public int pid_vid;

        /// <summary>
        /// a instance value
        /// </summary>
        public int instance;
    }
}
