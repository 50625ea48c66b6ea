/*
 * Reads and writes a device's IP address, network mask and gateway, and reads its MAC address,
 * through the IConnector given to the constructor. Each button handler disables the controls,
 * checks the text with ConnectionUtil.validateIP, then awaits a private operation. That operation
 * runs the blocking connector call on the thread pool and converts between dotted text and the
 * 32-bit value the connector uses. Failures travel as exceptions of the NetConfigError family,
 * which handlers turn into message boxes and, for gateway, change-all and full-read failures, into
 * an OnNetConfigError event. A successful write sets restart and closeIPConf, so closing the
 * window offers to disconnect for a reboot.
 */
namespace IPChanger
{
  using System;
  using System.ComponentModel;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;

  using Connectors;

  /// <summary>
  /// Interação lógica para IPConfiguration.xam
  /// </summary>
  public partial class IPConfiguration : Window
  {
    BERT bert;

    /// <summary>
    /// Set to true after any write succeeds, and never reset, so one success is enough for
    /// Window_Closed to ask about disconnecting even if later writes fail.
    /// </summary>
    bool closeIPConf = false;

    bool textChanged = false;

    /// <summary>
    /// Event for when one of this window actions fails.
    /// </summary>
    public event NetConfigErrorEventHandler OnNetConfigError;

    /// <summary>
    /// Property changed event.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Helper method for OnPropertyChanged
    /// </summary>
    /// <param name="propName"></param>
    private void OnPropertyChanged(string propName)
    {
      // Raises only when a handler is subscribed; with none the delegate is null and invoking it
      // would throw.
      if (this.PropertyChanged != null)
        this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
    }

    /// <summary>
    /// Backing field for restart: seeded from the caller in the constructor and set to true by
    /// GUIState_AfterChange after a successful write. Nothing here sets it back to false.
    /// </summary>
    private bool restart_;
    /// <summary>
    /// Determines if device must be restarted after a change.
    /// </summary>
    public bool restart { get { return restart_; } }


    private bool isCompatible = false;
    /// <summary>
    /// Property for IPChanger compatibility.
    /// </summary>
    public bool IsCompatible
    {
      get { return this.isCompatible; }
      // Every assignment raises PropertyChanged, even when the new value equals the old one.
      set
      {
        this.isCompatible = value;
        this.OnPropertyChanged("IsCompatible");
      }
    }

    /// <summary>
    /// Used for every device read and write. Its runtime type also changes behaviour:
    /// compatibility-mode IP calls only run on an IPConnector, and the compatibility check box is
    /// hidden for a USBConnector.
    /// </summary>
    IConnector conn;

    public IPConfiguration(IConnector connector, ref bool Restart)
    {
      InitializeComponent();
      conn = connector;
      // This copies the caller's value once at construction. Later changes to the caller's
      // variable are not seen here; a change sets restart for the caller to read.
      restart_ = Restart;
    }

    /// <summary>
    /// Changes IP Address.
    /// </summary>
    private async void bt_ChangeIP_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Controls stay disabled until the finally block, which re-enables them whether the
        // operation succeeded or threw. The other handlers follow the same pattern.
        this.SetGUIEnabled(false);
        string newIP = this.tb_IP.Text;
        if (!ConnectionUtil.validateIP(newIP))
          throw new WrongIP();

        // Validation ran first, so only text that passed validateIP reaches ipComponents.
        // changeIPAsync reports a failed write by throwing IPError itself, and that lands in the
        // same catch as the throw here.
        if (!(await this.changeIPAsync(newIP, this.cb_compatibilityMode.IsChecked.Value)))
          throw new IPError();

        this.GUIState_AfterChange();
        this.closeIPConf = true;
      }
      catch (WrongIP err)
      {
        MessageBox.Show("Invalid IP", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      catch (IPError err)
      {
        MessageBox.Show("Failed to change IP Address", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    /// <summary>
    /// Reads the IP address.
    /// </summary>
    private async void bt_ReadIP_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.SetGUIEnabled(false);
        // The check box is read on the UI thread before the await; the device read then runs on
        // the thread pool inside getIPAsync.
        this.tb_IP.Text = await this.getIPAsync(this.cb_compatibilityMode.IsChecked.Value);
      }
      catch (IPError err)
      {
        MessageBox.Show("Failed to read IP Address", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    /// <summary>
    /// Changes net mask.
    /// </summary>
    private async void bt_ChangeMask_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.SetGUIEnabled(false);
        string newMask = this.tb_Mask.Text;
        if (!ConnectionUtil.validateIP(newMask))
          throw new WrongNetMask();

        if (!(await this.changeNetMaskAsync(newMask)))
          throw new NetMaskError();

        this.GUIState_AfterChange();
        this.closeIPConf = true;
      }
      catch (WrongNetMask err)
      {
        MessageBox.Show("Invalid network mask", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      catch (NetMaskError err)
      {
        // A failed mask write only shows a message; unlike the gateway handlers, it does not raise
        // OnNetConfigError.
        MessageBox.Show("Failed to change network mask", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    /// <summary>
    /// Reads the net mask.
    /// </summary>
    private async void bt_readMask_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.SetGUIEnabled(false);
        this.tb_Mask.Text = await this.getNetMaskAsync();
      }
      catch (NetMaskError err)
      {
        MessageBox.Show("Failed to read network mask", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    /// <summary>
    /// Changes gateway IP.
    /// </summary>
    private async void bt_ChangeGatw_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.SetGUIEnabled(false);
        string newGW = this.tb_Gatew.Text;
        if (!ConnectionUtil.validateIP(newGW))
          throw new WrongGateway();

        if (!(await this.changeGWAsync(newGW)))
          throw new GatewayError();

        this.GUIState_AfterChange();
        this.closeIPConf = true;
      }
      catch (WrongGateway err)
      {
        MessageBox.Show("Invalid Gateway IP", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      catch (GatewayError err)
      {
        MessageBox.Show("Failed to change gateway address", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

        // Forcing unlock since there is no connection anymore
        if (this.OnNetConfigError != null)
          this.OnNetConfigError(this);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    /// <summary>
    /// Reads the gateway IP.
    /// </summary>
    private async void bt_readGatw_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.SetGUIEnabled(false);
        this.tb_Gatew.Text = await this.getGWAsync();
      }
      catch (GatewayError err)
      {
        MessageBox.Show("Failed to read gateway address", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

        // Forcing unlock since there is no connection anymore
        if (this.OnNetConfigError != null)
          this.OnNetConfigError(this);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    private async void bt_ReadMACAddr_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.SetGUIEnabled(false);
        // There is no MAC write; a failed read only shows a message and does not raise
        // OnNetConfigError.
        this.tb_MACAddr.Text = await this.getMACAddrAsync();
      }
      catch (MacError err)
      {
        MessageBox.Show("Failed to read MAC Address", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    /// <summary>
    /// All three fields are checked before any device call, so a bad mask or gateway stops the
    /// whole change before the IP is written.
    /// </summary>
    private async void bt_ChangeAll_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.SetGUIEnabled(false);
        if (!ConnectionUtil.validateIP(this.tb_IP.Text))
          throw new WrongIP();
        if (!ConnectionUtil.validateIP(this.tb_Mask.Text))
          throw new WrongNetMask();
        if (!ConnectionUtil.validateIP(this.tb_Gatew.Text))
          throw new WrongGateway();

        NetConfig newConfig = new NetConfig()
        {
          IP = this.tb_IP.Text,
          NetMask = this.tb_Mask.Text,
          Gateway = this.tb_Gatew.Text
        };

        // setNetConfigAsync either returns true or throws, so this branch runs whenever all three
        // writes succeed.
        if (await this.setNetConfigAsync(newConfig))
        {
          this.GUIState_AfterChange();
          this.closeIPConf = true;
        }
      }
      catch (WrongIP err)
      {
        MessageBox.Show("Invalid IP", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      catch (WrongNetMask err)
      {
        MessageBox.Show("Invalid network mask", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      catch (WrongGateway err)
      {
        MessageBox.Show("Invalid Gateway IP", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      catch (NetConfigError err)
      {
        // Takes the IPError, NetMaskError or GatewayError that setNetConfigAsync lets through:
        // each derives from NetConfigError and none matches the Wrong catches above. Writes made
        // before the failing one stay applied.
        MessageBox.Show("Failed to change configuration", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

        // Forcing unlock since there is no connection anymore
        if (this.OnNetConfigError != null)
          this.OnNetConfigError(this);
      }
      finally
      {
        this.SetGUIEnabled(true);
      }
    }

    private async void bt_ReadAll_Click(object sender, RoutedEventArgs e)
    {
      this.SetGUIEnabled(false);
      // Awaiting this trivial task gives control back to the dispatcher before the read starts.
      await Task.Run(() => { return false; });
      // LoadNetConfig catches NetConfigError itself and shows the message, so this handler has no
      // catch for it.
      await this.LoadNetConfig();
      this.SetGUIEnabled(true);
    }

    #region Resource converters
    private string getIPString(ushort IP_LSB, ushort IP_MSB)
    {
      byte[] ipOctetsLSB = BitConverter.GetBytes(IP_LSB);
      byte[] ipOctetsMSB = BitConverter.GetBytes(IP_MSB);

      return string.Format("{0}.{1}.{2}.{3}", ipOctetsLSB[0], ipOctetsLSB[1], ipOctetsMSB[0], ipOctetsMSB[1]);
    }

    /// <summary>
    /// Prints the low byte of LSB first and the high byte of HSB last. Example: HSB 0x5544, MSB
    /// 0x3322, LSB 0x1100 give "00-11-22-33-44-55".
    /// </summary>
    private string getMACString(ushort MAC_HSB, ushort MAC_MSB, ushort MAC_LSB)
    {
      byte[] MACOctetsHSB = BitConverter.GetBytes(MAC_HSB);
      byte[] MACOctetsMSB = BitConverter.GetBytes(MAC_MSB);
      byte[] MACOctetsLSB = BitConverter.GetBytes(MAC_LSB);

      return string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", MACOctetsLSB[0], MACOctetsLSB[1], MACOctetsMSB[0], MACOctetsMSB[1], MACOctetsHSB[0], MACOctetsHSB[1]);
    }
    #endregion

    #region Operations
    /// <summary>
    /// In compatibility mode the read only happens when conn is an IPConnector; for any other
    /// connector ret stays false and IPError is thrown without a device call.
    /// </summary>
    private async Task<string> getIPAsync(bool compatibilityMode = false)
    {
      bool ret = false;
      uint ip_ = 0;
      if (compatibilityMode)
      {
        if (this.conn is IPConnector)
          ret = await Task.Run(() => { return this.conn.ReadIpCompatibleMode(ref ip_); });
      }
      else
        ret = await Task.Run(() => { return this.conn.ReadIP(ref ip_); });

      if (!ret)
        throw new IPError();

      ushort msb = (ushort)((ip_ >> 16) & 0xFFFF);
      ushort lsb = (ushort)((ip_) & 0xFFFF);

      return this.getIPString(lsb, msb);
    }

    /// <summary>
    /// Same split and formatting as getIPAsync, with no compatibility path.
    /// </summary>
    private async Task<string> getNetMaskAsync()
    {
      uint mask_ = 0;
      if (!(await Task.Run(() => { return this.conn.ReadMask(ref mask_); })))
        throw new NetMaskError();

      ushort msb = (ushort)((mask_ >> 16) & 0xFFFF);
      ushort lsb = (ushort)((mask_) & 0xFFFF);

      return this.getIPString(lsb, msb);
    }

    private async Task<string> getGWAsync()
    {
      uint gateIP_ = 0;
      if (!(await Task.Run(() => { return this.conn.ReadGateway(ref gateIP_); })))
        throw new GatewayError();

      ushort msb = (ushort)((gateIP_ >> 16) & 0xFFFF);
      ushort lsb = (ushort)((gateIP_) & 0xFFFF);

      return this.getIPString(lsb, msb);
    }

    private async Task<string> getMACAddrAsync()
    {
      ulong MACAddr_ = 0;
      if (!(await Task.Run(() => { return this.conn.ReadMACAddress(ref MACAddr_); })))
        throw new MacError();

      // Only the low 48 bits are used, as three 16-bit slices: bits 32 to 47, 16 to 31 and 0 to
      // 15. Higher bits of MACAddr_ are dropped.
      ushort HSB = (ushort)((MACAddr_ >> 32) & 0x00FFFF);
      ushort MSB = (ushort)((MACAddr_ >> 16) & 0x00FFFF);
      ushort LSB = (ushort)((MACAddr_) & 0x00FFFF);

      return this.getMACString(HSB, MSB, LSB);
    }

    private async Task<bool> setNetConfigAsync(NetConfig conf)
    {
      // The && chain writes IP, then mask, then gateway. Each change method throws on failure
      // instead of returning false, so a failed write ends the chain by exception and leaves the
      // earlier writes in place.
      bool ret = await this.changeIPAsync(conf.IP, this.cb_compatibilityMode.IsChecked.Value) && await this.changeNetMaskAsync(conf.NetMask) && await this.changeGWAsync(conf.Gateway);
      if (!ret)
        throw new NetConfigError();

      return ret;
    }

    /// <summary>
    /// Reads run one after another, always without compatibility mode; the first failing read
    /// throws and the remaining reads are skipped.
    /// </summary>
    private async Task<NetConfig> getNetConfig()
    {
      NetConfig conf = new NetConfig();
      conf.IP = await this.getIPAsync();
      conf.NetMask = await this.getNetMaskAsync();
      conf.Gateway = await this.getGWAsync();
      conf.MacAddress = await this.getMACAddrAsync();

      return conf;
    }

    private void ipComponents(string ip, ref ushort IPMSB, ref ushort IPLSB)
    {
      string[] ip_separated = ip.Split('.');

      IPMSB = (ushort)((Convert.ToUInt16(ip_separated[3]) << 8) | Convert.ToUInt16(ip_separated[2]));
      IPLSB = (ushort)((Convert.ToUInt16(ip_separated[1]) << 8) | Convert.ToUInt16(ip_separated[0]));
    }

    private async Task<bool> changeIPAsync(string ip, bool compatibleMode = false)
    {
      bool ret = false;
      ushort IPMSB = 0x00;
      ushort IPLSB = 0x00;
      this.ipComponents(ip, ref IPMSB, ref IPLSB);
      uint address = (((uint)IPMSB << 16) | IPLSB);

      // As in the read, compatibility mode only writes through an IPConnector; otherwise ret stays
      // false and IPError is thrown without a device call.
      if (compatibleMode)
      {
        if (this.conn is IPConnector)
          ret = await Task.Run(() => { return this.conn.WriteIpCompatibleMode(address); });
      }
      else
        ret = await Task.Run(() => { return this.conn.WriteIP(address); });

      if (!ret)
        throw new IPError();

      return ret;
    }

    private async Task<bool> changeNetMaskAsync(string mask)
    {
      ushort maskMSB = 0x00;
      ushort maskLSB = 0x00;
      this.ipComponents(mask, ref maskMSB, ref maskLSB);
      // Same packing as changeIPAsync; a false result from WriteMask becomes NetMaskError.
      uint address = (((uint)maskMSB << 16) | maskLSB);

      bool ret = await Task.Run(() => { return this.conn.WriteMask(address); });
      if (!ret)
        throw new NetMaskError();

      return ret;
    }

    private async Task<bool> changeGWAsync(string gw)
    {
      ushort IPMSB = 0x00;
      ushort IPLSB = 0x00;
      this.ipComponents(gw, ref IPMSB, ref IPLSB);
      // Same packing again; a false result from WriteGateway becomes GatewayError.
      uint address = ((uint)IPMSB << 16) | IPLSB;

      bool ret = await Task.Run(() => { return this.conn.WriteGateway(address); });
      if (!ret)
        throw new GatewayError();

      return ret;
    }
    #endregion

    private async Task LoadNetConfig()
    {
      try
      {
        // The token only matters if it is cancelled before Task.Run starts the work; it does not
        // stop a read that is already running.
        CancellationToken token = new CancellationTokenSource(30000).Token;

        // Task.Run unwraps the Task<NetConfig> returned by getNetConfig, so netConfig completes
        // when all four reads have finished or one has thrown.
        Task<NetConfig> netConfig = Task.Run(() =>
        {
          return this.getNetConfig();
        },
        token);

        Task timeout = Task.Delay(5000);

        // Awaits for the first Task to finish or timeout and sets one to finishedTask
        Task finishedTask = await Task.WhenAny(timeout, netConfig);

        // If it timeouts, the read fails. A read that hangs in the device call can't be aborted, so
        // it is left to end on its own.
        if (finishedTask != timeout && netConfig.Status == TaskStatus.RanToCompletion)
        {
          // The await resumes on the window's dispatcher context, so the text boxes can be set
          // here.
          this.tb_IP.Text = netConfig.Result.IP;
          this.tb_Mask.Text = netConfig.Result.NetMask;
          this.tb_Gatew.Text = netConfig.Result.Gateway;
          this.tb_MACAddr.Text = netConfig.Result.MacAddress;
          return;
        }

        // Reached on the 5000 ms timeout and also when getNetConfig faulted, for example with
        // IPError from one read, so both cases end in the same message and event.
        throw new NetConfigError();
      }
      catch (NetConfigError err)
      {
        MessageBox.Show("Failed to read configuration", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

        if (this.OnNetConfigError != null)
          this.OnNetConfigError(this);
      }
    }

    /// <summary>
    /// LoadNetConfig is started without awaiting, so loading finishes while the read runs, and its
    /// errors are handled inside it. The controls stay enabled during this first read, unlike in
    /// bt_ReadAll_Click.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Getting network data from device
      if (this.conn is USBConnector)
        this.cb_compatibilityMode.Visibility = Visibility.Collapsed;

      this.LoadNetConfig();
    }

    /// <summary>
    /// Disconnection is asked for by raising OnNetConfigError, the same event raised after failed
    /// reads and writes. Pressing Cancel, or closing with no successful write, leaves the
    /// connection alone.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
      // After changes were made we can force disconnection in order to reboot device.
      if (this.closeIPConf && MessageBox.Show("Changes have been made and the devices must be rebooted to apply them. Press 'OK' to disconnect or 'CANCEL' to stay connected.", "Disconnect", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
      {
        if (this.OnNetConfigError != null)
          this.OnNetConfigError(this);
      }
    }

    /// <summary>
    /// The compatibility check box is not included, so it can still be toggled while an operation
    /// runs; the wait cursor marks the busy state.
    /// </summary>
    private void SetGUIEnabled(bool isEnabled)
    {
      this.bt_ReadIP.IsEnabled = isEnabled;
      this.bt_readMask.IsEnabled = isEnabled;
      this.bt_readGatw.IsEnabled = isEnabled;
      this.bt_readAll.IsEnabled = isEnabled;
      this.bt_readMACAddr.IsEnabled = isEnabled;

      this.bt_ChangeIP.IsEnabled = isEnabled;
      this.bt_ChangeMask.IsEnabled = isEnabled;
      this.bt_ChangeGatw.IsEnabled = isEnabled;
      this.bt_ChangeAll.IsEnabled = isEnabled;

      this.tb_IP.IsEnabled = isEnabled;
      this.tb_Mask.IsEnabled = isEnabled;
      this.tb_Gatew.IsEnabled = isEnabled;
      this.tb_MACAddr.IsEnabled = isEnabled;

      this.Cursor = (!isEnabled ? Cursors.Wait : Cursors.Arrow);
    }

    /// <summary>
    /// Called only after a successful write; it sets restart so the owner can read it once the
    /// window closes.
    /// </summary>
    private void GUIState_AfterChange()
    {
      this.restart_ = true;
      MessageBox.Show("Please reboot the device to apply changes.", "Changes have been detected.", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void cb_compatibilityMode_Checked(object sender, RoutedEventArgs e)
    {
      // The IP and MAC fields and their buttons stay visible in both states. Only mask, gateway
      // and the read-all and change-all controls are toggled, because only the IP operations have
      // a compatibility-mode path.
      if (this.cb_compatibilityMode.IsChecked.Value)
      {
        // Hides Changes, and other Net. Config fields in Compatibility Mode.
        this.lbl_Mask.Visibility = Visibility.Collapsed;
        this.lbl_Gatew.Visibility = Visibility.Collapsed;
        this.bt_readMask.Visibility = Visibility.Collapsed;
        this.bt_readGatw.Visibility = Visibility.Collapsed;
        this.bt_readAll.Visibility = Visibility.Collapsed;
        this.bt_ChangeMask.Visibility = Visibility.Collapsed;
        this.bt_ChangeGatw.Visibility = Visibility.Collapsed;
        this.bt_ChangeAll.Visibility = Visibility.Collapsed;
        this.tb_Mask.Visibility = Visibility.Collapsed;
        this.tb_Gatew.Visibility = Visibility.Collapsed;
      }
      else
      {
        // Shows Changes, and other Net. Config fields when not in Compatibility Mode.
        this.lbl_Mask.Visibility = Visibility.Visible;
        this.lbl_Gatew.Visibility = Visibility.Visible;
        this.bt_readMask.Visibility = Visibility.Visible;
        this.bt_readGatw.Visibility = Visibility.Visible;
        this.bt_readAll.Visibility = Visibility.Visible;
        this.bt_ChangeMask.Visibility = Visibility.Visible;
        this.bt_ChangeGatw.Visibility = Visibility.Visible;
        this.bt_ChangeAll.Visibility = Visibility.Visible;
        this.tb_Mask.Visibility = Visibility.Visible;
        this.tb_Gatew.Visibility = Visibility.Visible;
      }
    }


    #region Errors
    /// <summary>
    /// Each error below derives from NetConfigError, so a catch of NetConfigError also takes any of
    /// them. Handlers therefore list the specific types first.
    /// </summary>
    class NetConfigError : Exception { }

    class WrongIP : NetConfigError { }

    class WrongNetMask : NetConfigError { }

    class WrongGateway : NetConfigError { }

    class IPError : NetConfigError { }

    class NetMaskError : NetConfigError { }

    class GatewayError : NetConfigError { }

    class MacError : NetConfigError { }
    #endregion
  }
}
