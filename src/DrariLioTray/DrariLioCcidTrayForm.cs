/*
 * Runs a borderless splash form that hides itself and keeps a tray icon whose menu opens the
 * device manager, about box, web page or exit. The constructor starts the singleton Bridge only
 * when TCP reports that a restart is needed and the driver is installed: it wires the bridge's
 * callbacks to this form's handlers, sets the device address and user-mode authentication, then
 * starts it. Shutdown always goes through the shared stopEvent: the Exit menu or StopLater sets
 * it, and a background thread started in Load wakes, stops the bridge and closes the form on the
 * UI thread. Power suspend and resume events suspend or restart the bridge.
 */
using scCcidTcpTray;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC;
using DrariLioBridge;
using DrariLioBridge.Device;
using daldaVan.Device;


namespace scCcidTray
{
    /// <summary>
    /// Serves both as the hidden splash window and as the IUserInterface object that the
    /// constructor passes to Bridge.Create.
    /// </summary>
    public class DrariLioCcidTrayForm : Form, IUserInterface
    {
        /// <summary>
        /// Loaded once in the constructor. It decides the Exit menu state, splash display, log and
        /// syslog output, exit confirmation and the authentication key.
        /// </summary>
        private scBleTray.DrariLioTrayConfig trayConfig;
        private bool userIsAdmin;

        /// <summary>
        /// This is the one shutdown signal. StopEventMonitor closes it and sets it to null once it
        /// has been signalled.
        /// </summary>
        private EventWaitHandle stopEvent;
        /// <summary>
        /// Created in the constructor but started only in Load, once the window handle exists for
        /// its Invoke call.
        /// </summary>
        private Thread stopThread;
       
        /// <summary>
        /// Balloon duration in seconds, used when NotifyUser receives a timeout of 0.
        /// </summary>
        public int DefaultNotificationTime = 5;
        public const string DefaultNotificationTitle = "VeldaNix TCP";
        /// <summary>
        /// Set up only by InitializeMyProcess and InitializeMyProcessStartInfo below.
        /// </summary>
        private Process myProcess;
        private ProcessStartInfo myProcessStartInfo;

        private IContainer components;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem miAbout;
        private ToolStripSeparator miSeparator1;
        private ToolStripMenuItem miClose;
        private NotifyIcon notifyIcon;
        private ToolStripMenuItem miOpen;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem miWebSite;
        private System.Windows.Forms.Timer timerHide;
        private ToolStripSeparator toolStripMenuItem2;
        private BindingSource bindingSource1;
        private PictureBox pictureBox1;

        public DrariLioCcidTrayForm(EventWaitHandle stopEvent)
        {
            InitializeComponent();
            this.stopEvent = stopEvent;
            stopThread = new Thread(new ThreadStart(StopEventMonitor));
            // The form and the tray icon both take the icon associated with the running
            // executable.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            trayConfig = new scBleTray.DrariLioTrayConfig(false);

            // Exit is available only if the command-line switch does not suppress it and the
            // configuration allows it.
            miClose.Enabled = ((!Program.no_exit_menu) && (trayConfig.ShowExit));
			
			Logger.Debug("Init.RESTART ...");
            // The 128-bit AES key the User mode expects, from the settings.
            byte[] authentication_key = trayConfig.AuthenticationKey;
            string device_addr;
            UInt32 device_reader_index;
            string reader_name;
            string[] aliases;

            // When either check fails, this constructor creates no bridge, which is why later code
            // tests Bridge.Instance for null before using it.
            if (TCP.IsRestartNeeded(out device_addr, out device_reader_index))
            {
                if (TCP.IsDriverInstalled(device_reader_index, out reader_name, out aliases))
                {

                    Bridge.Create(device_reader_index, this);

                    // All callbacks are assigned before Start, so events raised while the bridge
                    // starts already reach this form.
                    Bridge.Instance.OnBridgeStateChange = onSupervisorStateChange;
                    Bridge.Instance.OnDeviceStateChange = onDeviceStateChange;
                    Bridge.Instance.OnCardCommand = onCardCommand;
                    Bridge.Instance.OnCardResponse = onCardResponse;
                    Bridge.Instance.OnControlCommand = onControlCommand;
                    Bridge.Instance.OnControlResponse = onControlResponse;
                    Bridge.Instance.OnCardInsert = onCardInsert;
                    Bridge.Instance.OnCardRemove = onCardRemove;
                    Bridge.Instance.OnPowerOnCommand = onPowerOnCommand;
                    Bridge.Instance.OnPowerOffCommand = onPowerOffCommand;
                    Bridge.Instance.OnPowerOnResponse = onPowerOnResponse;

                    Bridge.Instance.SetDeviceAddr(device_addr);
                    Bridge.Instance.SetDeviceAuth(TCP.AuthMode.User, authentication_key);

                    Logger.Trace("Start Ble Bridge ...");
                    // A nonzero return code is only logged. The constructor goes on and the form
                    // still loads without a working bridge.
                    uint rc = Bridge.Instance.Start();
                    if (rc != 0)
                    {
                        Logger.Error("Fails to Start Ble Bridge Err {0}...", rc);
                    }

                }
            }
            // This subscription happens whether or not a bridge was started. SystemEvents is
            // static and keeps the form referenced, so StopEventMonitor removes the handler again.
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

		
		 /// <summary>
		 /// Resume restarts the bridge and Suspend suspends it. Any other power mode is only logged
		 /// by the trace below.
		 /// </summary>
		 private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    Logger.Warning("PowerModes.RESUME ...");
                    if (Bridge.Instance != null)
                        Bridge.Instance.Restart();
                    break;
                case Microsoft.Win32.PowerModes.Suspend:
                    Logger.Warning("PowerModes.SUSPEND ...");
                    if (Bridge.Instance != null)
                        Bridge.Instance.Suspend();
                    break;
            }
            Logger.Trace("{0}", e.Mode);
        }

        //
        //  StopEventMonitor
        //
        private void StopEventMonitor()
        {
            Logger.Debug("Background thread is now waiting for stop event...");
            // Blocks this background thread until the Exit menu, StopLater or another holder of
            // the handle sets the event.
            stopEvent.WaitOne();
            Logger.Debug("Stop event catched!");
            stopEvent.Close();
            stopEvent = null;
            Logger.Info("Closing BLE Tray");

            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;

            // The stop action of another process reaches the tray through this event alone, so the
            // bridge, whose supervisor thread would keep the process alive, is stopped here too.
            if (Bridge.Instance != null)
                Bridge.Instance.Stop(true);

            // Close must run on the UI thread, so Invoke marshals it there and waits. This relies
            // on the handle created before Load started this thread.
            Invoke(new Action(() => { this.Close(); }));
        }

        //
        //  Process myProcess events
        //
        #region myProcess initialized

        private void InitializeMyProcess()
        {
            myProcess = new Process();
            // With SynchronizingObject set to the form, the Exited handler runs on the UI thread.
            // EnableRaisingEvents is what makes Exited fire at all.
            myProcess.SynchronizingObject = this;
            myProcess.EnableRaisingEvents = true;
            myProcess.Exited += new EventHandler(myProcess_Exited);
            myProcess.ErrorDataReceived += new DataReceivedEventHandler(myProcess_ErrorDataReceived);
            myProcess.OutputDataReceived += new DataReceivedEventHandler(myProcess_OutputDataReceived);
        }

        private void InitializeMyProcessStartInfo(string app_name, string args)
        {
            myProcessStartInfo = new ProcessStartInfo(app_name, args);
            myProcessStartInfo.RedirectStandardError = true;
            myProcessStartInfo.RedirectStandardInput = true;
            myProcessStartInfo.RedirectStandardOutput = true;
            // Redirecting the standard streams requires UseShellExecute to be false.
            // CreateNoWindow keeps the child process invisible.
            myProcessStartInfo.UseShellExecute = false;
            myProcessStartInfo.CreateNoWindow = true;
        }

        private void myProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
        }

        private void myProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Error-stream lines go to the trace log, while output-stream lines are ignored by the
            // handler above.
            WriteText(e.Data);
        }

        private void myProcess_Exited(object sender, EventArgs e)
        {
        }

        private void WriteText(string text)
        {
            Logger.Trace(text);
        }
        #endregion

        public string GetMode()
        {
            return "tray";
        }

        public string GetPlatform()
        {
            return "windows";
        }

        /// <summary>
        /// Fire-and-forget: the caller returns at once, and after time_ms milliseconds the shutdown
        /// path in StopEventMonitor runs.
        /// </summary>
        private async void StopLater(int time_ms)
        {
            await Task.Delay(time_ms);
            stopEvent.Set();
        }

        /// <summary>
        /// A timeout of -1 shows a blocking message box; any other value shows a balloon tip
        /// lasting that many seconds, with 0 meaning DefaultNotificationTime (0 → 5 → 5000 ms, 3 →
        /// 3000 ms). The icon names match regardless of case, and unknown names give no icon.
        /// Neither title nor icon may be null, because ToLower is called on the icon.
        /// </summary>
        public void NotifyUser(int timeout, string title, string text, string icon)
        {
            Logger.Warning("User notification (title={0}, text={1}, icon={2}, timeout={3})", title, text, icon, timeout);

            if (string.IsNullOrEmpty(title))
                title = DefaultNotificationTitle;

            if (timeout == -1)
            {
                MessageBoxIcon messageBoxIcon;

                switch (icon.ToLower())
                {
                    case "info":
                        messageBoxIcon = MessageBoxIcon.Information;
                        break;
                    case "warning":
                        messageBoxIcon = MessageBoxIcon.Warning;
                        break;
                    case "error":
                        messageBoxIcon = MessageBoxIcon.Error;
                        break;
                    default:
                        messageBoxIcon = MessageBoxIcon.None;
                        break;
                }

                // No owner window is passed, as the ServiceNotification option requires. This box
                // shows even while the tray form is hidden.
                MessageBox.Show(text, title, MessageBoxButtons.OK, messageBoxIcon,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification, false);
            }
            else
            {
                ToolTipIcon toolTipIcon;

                switch (icon.ToLower())
                {
                    case "info":
                        toolTipIcon = ToolTipIcon.Info;
                        break;
                    case "warning":
                        toolTipIcon = ToolTipIcon.Warning;
                        break;
                    case "error":
                        toolTipIcon = ToolTipIcon.Error;
                        break;
                    default:
                        toolTipIcon = ToolTipIcon.None;
                        break;
                }

                if (timeout == 0)
                    timeout = DefaultNotificationTime;

                notifyIcon.ShowBalloonTip(1000 * timeout, title, text, toolTipIcon);
            }
        }

        public bool IsBluetoothEnabled()
        {
            // A WMI query for Plug and Play entities served by BthLEEnum; finding at least one
            // returns true.
            System.Management.ManagementObjectSearcher mos = new System.Management.ManagementObjectSearcher(new System.Management.SelectQuery("SELECT DeviceId FROM Win32_PnPEntity WHERE service='BthLEEnum'"));

            if (mos.Get().Count > 0)
                return true;

            return false;
        }

        private void scCcidBleTrayForm_Load(object sender, EventArgs e)
        {
            // Without a splash, the form is placed just off-screen above and to the left of the
            // origin, and the hide timer drops from the designer's 2000 ms to 10 ms, so nothing
            // visible flashes.
            if (Program.no_splash || (!trayConfig.ShowSplashScreen))
            {
                Top = -10 - Height;
                Left = -10 - Width;
                timerHide.Interval = 10;
            }

            if (!string.IsNullOrEmpty(trayConfig.LogFileName))
                Logger.OpenLogFile(Logger.IntToLevel(trayConfig.LogFileLevel), trayConfig.LogFileName, trayConfig.LogFileDate);

            if (!string.IsNullOrEmpty(trayConfig.SysLogServer))
                Logger.OpenSysLog(Logger.IntToLevel(trayConfig.SysLogLevel), trayConfig.SysLogServer, 514, false);

            Uac uac = new Uac();
            userIsAdmin = uac.IsRunAsAdmin();

            // Starting the monitor here, not in the constructor, ensures the handle exists before
            // the thread can call Invoke.
            stopThread.Start();
        }
        private void scCcidBleTrayForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void timerHide_Tick(object sender, EventArgs e)
        {
            // Disabling the timer first makes it one-shot, so Hide runs only once.
            timerHide.Enabled = false;
            Hide();
        }

        private void miPreferences_Click(object sender, EventArgs e)
        {
            scCcidTcpConfigurationForm.DoShowDetached(this);
        }

        private void miAbout_Click(object sender, EventArgs e)
        {
            AboutForm.DoShowDetached();
        }

        private void miClose_Click(object sender, EventArgs e)
        {
            // The question is asked unless the command-line switch or the configuration turns it
            // off. No is the default button, and answering No leaves the bridge and form running.
            if ((!Program.no_exit_confirm) && (trayConfig.ConfirmExit))
            {
                DialogResult dr = MessageBox.Show(this,
                    "Are you sure you want to exit DrariLio BlueTooth Tray?",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (dr == DialogResult.Yes)
                {
                    if (Bridge.Instance != null)
                        Bridge.Instance.Stop(true);

                    stopEvent.Set();
                }
            }
            else
            {
                // The supervisor thread is a foreground thread: without this stop it keeps the
                // process alive once the form has closed.
                if (Bridge.Instance != null)
                    Bridge.Instance.Stop(true);

                stopEvent.Set();
            }
        }

        private void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
        }

        private void miWebSite_Click(object sender, EventArgs e)
        {
            // Hands the address to the shell, which opens it with the default handler.
            Process.Start("https://www.vendor.example");
        }

        private void miOpen_Click(object sender, EventArgs e)
        {
            // Opens the same configuration form as miPreferences_Click.
            scCcidTcpConfigurationForm.DoShowDetached(this);
        }

        #region Description Bridge callbacks

        /// <summary>
        /// This callback and the other state callbacks always log. They forward to the
        /// configuration form only while its instance is open.
        /// </summary>
        public void onSupervisorStateChange(TCP.BridgeState newState)
        {
            Logger.Info("[State] \t {0}", newState);
            if (scCcidTcpConfigurationForm.instance != null)
                scCcidTcpConfigurationForm.instance.onSupervisorStateChange(newState);
        }

        public void onDeviceStateChange(TcpDevice.DeviceState newState)
        {
            Logger.Info("[State] \t {0}", newState);
            if (scCcidTcpConfigurationForm.instance != null)
                scCcidTcpConfigurationForm.instance.onDeviceStateChange(newState);
        }

        public void onDeviceBatteryStateChange(BleDevice.BatteryState newBatteryState)
        {
            Logger.Info("[Battery State] \t {0}", newBatteryState);
        }

        public void onDeviceBatteryLevelChange(uint value)
        {
            Logger.Info("[Battery Level] {0} %", value);
        }

        /// <summary>
        /// The logging callbacks all return true. Their array arguments must not be null because
        /// Length is read for the hex dump.
        /// </summary>
        public bool onCardCommand(TCP device, byte slot, byte[] capdu)
        {
            Logger.Info("[Card Command]  \t slot {0:X02} {1}",
                       slot,
                       BinConvert.ToHex(capdu, capdu.Length));
            return true;
        }

        public bool onCardResponse(TCP device, byte slot, byte[] rapdu)
        {
            // Unlike the other callbacks, this one hands the response back through
            // InjectCardResponse itself and then returns false.
            device.InjectCardResponse(slot, rapdu);
            Logger.Info("[Card Response] \t  slot {0:X02} {1}",
                          slot,
                          BinConvert.ToHex(rapdu, rapdu.Length));

            return false;
        }

        public bool onControlCommand(TCP device, byte slot, byte[] buffer)
        {
            // X2 and X02 both print at least two hex digits, so slot 1 shows as 01.
            Logger.Info("[Control Command] \t  slot {0:X2} {1}",
                   slot,
                   BinConvert.ToHex(buffer, buffer.Length));
            return true;
        }

        public bool onControlResponse(TCP device, byte slot, byte[] buffer)
        {
            Logger.Info("[Control Response] \t  slot {0:X02} {1}",
                     slot,
                     BinConvert.ToHex(buffer, buffer.Length));
            return true;
        }

        public bool onPowerOnCommand(TCP device, byte slot)
        {
            Logger.Info("[Power On Command] \t  slot {0:X02}", slot);
            return true;
        }

        public bool onPowerOffCommand(TCP device, byte slot)
        {
            Logger.Info("[Power Off Command] \t  slot {0:X02}", slot);

            return true;
        }

        public bool onPowerOnResponse(TCP device, byte slot, byte[] atr)
        {
            Logger.Info("[Power On Response] \t  slot {0:X02} {1}", slot, BinConvert.ToHex(atr, atr.Length));

            return true;
        }

        public bool onCardInsert(TCP device, byte slot)
        {
            Logger.Info("[Insert Card Slot] \t  {0:X02}", slot);

            return true;
        }

        public bool onCardRemove(TCP device, byte slot)
        {
            Logger.Info("[Remove Card Slot] \t  {0:X02}", slot);

            return true;
        }
        #endregion

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Mono's NotifyIcon(IContainer) does not add the icon to the container: it is
                // disposed here, as left to its finalizer it hangs the process at exit.
                notifyIcon.Dispose();
                // The icon is already disposed above, so this disposes the remaining container
                // members: the menu strip, timer and binding source.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The hide timer starts enabled with a 2000 ms interval, so the 400 by 400 splash shows
        /// for two seconds unless Load shortens the interval. The context menu is attached to the
        /// tray icon, which is visible from creation.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.miAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.miWebSite = new System.Windows.Forms.ToolStripMenuItem();
            this.miSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.miClose = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.timerHide = new System.Windows.Forms.Timer(this.components);
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.bindingSource1 = new System.Windows.Forms.BindingSource(this.components);
            this.contextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).BeginInit();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miOpen,
            this.toolStripMenuItem1,
            this.miAbout,
            this.miWebSite,
            this.miSeparator1,
            this.toolStripMenuItem2,
            this.miClose});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(181, 132);
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // miOpen
            // 
            this.miOpen.Name = "miOpen";
            this.miOpen.Size = new System.Drawing.Size(180, 22);
            this.miOpen.Text = "&Device Manager";
            this.miOpen.Click += new System.EventHandler(this.miOpen_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(177, 6);
            // 
            // miAbout
            // 
            this.miAbout.Name = "miAbout";
            this.miAbout.Size = new System.Drawing.Size(180, 22);
            this.miAbout.Text = "&About";
            this.miAbout.Click += new System.EventHandler(this.miAbout_Click);
            // 
            // miWebSite
            // 
            this.miWebSite.Name = "miWebSite";
            this.miWebSite.Size = new System.Drawing.Size(180, 22);
            this.miWebSite.Text = "&Web site";
            this.miWebSite.Click += new System.EventHandler(this.miWebSite_Click);
            // 
            // miSeparator1
            // 
            this.miSeparator1.Name = "miSeparator1";
            this.miSeparator1.Size = new System.Drawing.Size(177, 6);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(177, 6);
            // 
            // miClose
            // 
            this.miClose.Name = "miClose";
            this.miClose.Size = new System.Drawing.Size(180, 22);
            this.miClose.Text = "Exit";
            this.miClose.Click += new System.EventHandler(this.miClose_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon.BalloonTipTitle = "VeldaNix Bluetooth";
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            this.notifyIcon.Text = "VeldaNix Bluetooth";
            this.notifyIcon.Visible = true;
            // 
            // timerHide
            // 
            this.timerHide.Enabled = true;
            this.timerHide.Interval = 2000;
            this.timerHide.Tick += new System.EventHandler(this.timerHide_Tick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox1.Image = scBleTray.Properties.Resources.splash;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(400, 400);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // DrariLioCcidTrayForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(400, 400);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DrariLioCcidTrayForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SprinCoreBle Tray";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.scCcidBleTrayForm_FormClosing);
            this.Load += new System.EventHandler(this.scCcidBleTrayForm_Load);
            this.contextMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

    }
}
