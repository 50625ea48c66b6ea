namespace IPChanger
{
  using System;
  using System.Windows;

  using Connectors;

  /// <summary>
  /// Starts the network configuration dialog on a connected instrument.
  /// </summary>
  static class Program
  {
    /// <summary>
    /// Connects over ethernet at the IP address given as the argument, else over USB to the first
    /// instrument found, and runs the dialog on that connection.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      IConnector conn;
      if (args.Length > 0)
        conn = new IPConnector();
      else
      {
        int[] devices = new int[Enum.GetValues(typeof(DEVICES)).Length];
        USBConnector.GetterMlDevices(devices);
        conn = new USBConnector(Array.FindIndex(devices, count => count > 0), 0);
      }

      using ((IDisposable)conn)
      {
        if (!conn.Connect(args.Length > 0 ? args[0] : ""))
        {
          MessageBox.Show("Failed to connect", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }

        bool restart = false;
        IPConfiguration ipConfig = new IPConfiguration(conn, ref restart);
        // The dialog raises this when the connection is lost, or to disconnect for the reboot.
        ipConfig.OnNetConfigError += (config) => conn.Disconnect();
        new Application().Run(ipConfig);
      }
    }
  }
}
