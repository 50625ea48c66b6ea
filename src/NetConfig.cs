/*
 * Holds one device's network settings and MAC address as text.
 */
namespace IPChanger
{
    struct NetConfig
    {
        public string IP;
        public string NetMask;
        public string Gateway;
        public string MacAddress;
    }
}
