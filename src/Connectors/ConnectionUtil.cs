using System.Globalization;

namespace IPChanger.Connectors
{
    /// <summary>
    /// Checks on the addresses typed in before they are sent to a connector.
    /// </summary>
    static class ConnectionUtil
    {
        /// <summary>
        /// True only for four dot-separated decimal numbers of 0 to 255, the form that
        /// IPConfiguration splits into the bytes of an address.
        /// </summary>
        public static bool validateIP(string ip)
        {
            string[] octets = ip.Split('.');
            if (octets.Length != 4)
                return false;

            foreach (string octet in octets)
            {
                byte value;
                if (!byte.TryParse(octet, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                    return false;
            }

            return true;
        }
    }
}
