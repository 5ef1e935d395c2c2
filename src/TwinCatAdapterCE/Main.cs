/*
 * Runs the adapter's tray-style main window: it shows connection status, edits AdapterSettings and
 * owns the running Adapter. The constructor builds the controls, loads the settings into the
 * fields and starts the adapter, retrying until the start succeeds. Closing the window only hides
 * it; the notify icon shows it again, and the Exit button is the way to stop the adapter and end
 * the application. A one-second timer refreshes the status labels while the window is visible, and
 * Apply saves the settings and restarts the adapter with them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Awesome;
using Awesome.Communication.Client;

namespace TwinCatAdapterCE
{
    /// <summary>
    /// Hauptformular der TwinCAT Adapter Anwendung.
    /// </summary>
    public class Main : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tbMain;
        private System.Windows.Forms.TabPage tabStatus;
        private System.Windows.Forms.TabPage tabConfig;
        private System.Windows.Forms.TabPage tbDebug;
        private Awesome.Controls.DebugOutput debugOutput;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.CheckBox chkFilterSymbols;
        private System.Windows.Forms.TextBox txtMac;
        private System.Windows.Forms.Button btnApplyConfig;
        private System.Windows.Forms.Label lblPasswordOK;
        private System.Windows.Forms.Label lblInternetOK;
        private System.Windows.Forms.Label lblTwinCatOK;
        private System.Windows.Forms.Label lblNumberOfTags;
        private System.Windows.Forms.Label lblAnyVizOK;
        private System.Windows.Forms.Timer statusUpdateTimer;
        private System.Windows.Forms.Label lblAuthentificationOK;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.Label lblCurrentTraffic;
        private Awesome.NotifyIcon notifyIcon;
        private Awesome.Adapter adapter;
        private System.Windows.Forms.TextBox txtDirectory;
        private System.Windows.Forms.Button btnBrowseDirectory;
        private System.Windows.Forms.Label lblMemory;
        private System.Windows.Forms.TextBox txtLocalVisuUrl;
        private System.Windows.Forms.TextBox txtProjectId;
        private System.Windows.Forms.NumericUpDown txtPort;
        private System.Windows.Forms.TextBox txtNetId;

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.Label label1, label2, label3, label4, label5, label6, label7, label8, label9, label10, label11, label12, label13, label14, label15;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.tbMain = new System.Windows.Forms.TabControl();
            this.tabStatus = new System.Windows.Forms.TabPage();
            this.lblMemory = new System.Windows.Forms.Label();
            label12 = new System.Windows.Forms.Label();
            this.lblCurrentTraffic = new System.Windows.Forms.Label();
            label13 = new System.Windows.Forms.Label();
            this.btnExit = new System.Windows.Forms.Button();
            this.lblAuthentificationOK = new System.Windows.Forms.Label();
            label11 = new System.Windows.Forms.Label();
            this.lblNumberOfTags = new System.Windows.Forms.Label();
            this.lblAnyVizOK = new System.Windows.Forms.Label();
            this.lblTwinCatOK = new System.Windows.Forms.Label();
            this.lblPasswordOK = new System.Windows.Forms.Label();
            this.lblInternetOK = new System.Windows.Forms.Label();
            label9 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            label6 = new System.Windows.Forms.Label();
            label7 = new System.Windows.Forms.Label();
            label8 = new System.Windows.Forms.Label();
            this.tabConfig = new System.Windows.Forms.TabPage();
            this.txtPort = new System.Windows.Forms.NumericUpDown();
            this.txtNetId = new System.Windows.Forms.TextBox();
            label15 = new System.Windows.Forms.Label();
            this.txtProjectId = new System.Windows.Forms.TextBox();
            label14 = new System.Windows.Forms.Label();
            this.txtLocalVisuUrl = new System.Windows.Forms.TextBox();
            this.btnBrowseDirectory = new System.Windows.Forms.Button();
            label10 = new System.Windows.Forms.Label();
            this.txtDirectory = new System.Windows.Forms.TextBox();
            this.btnApplyConfig = new System.Windows.Forms.Button();
            label4 = new System.Windows.Forms.Label();
            this.txtMac = new System.Windows.Forms.TextBox();
            this.chkFilterSymbols = new System.Windows.Forms.CheckBox();
            label3 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            this.tbDebug = new System.Windows.Forms.TabPage();
            this.debugOutput = new Awesome.Controls.DebugOutput();
            this.statusUpdateTimer = new System.Windows.Forms.Timer();
            this.tbMain.SuspendLayout();
            this.tabStatus.SuspendLayout();
            this.tabConfig.SuspendLayout();
            this.tbDebug.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            label1.Location = new System.Drawing.Point(3, 6);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(230, 20);
            label1.Text = "Customer project ID";
            label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label2
            // 
            label2.Location = new System.Drawing.Point(3, 35);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(230, 20);
            label2.Text = "Adapter password";
            label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label3
            // 
            label3.Location = new System.Drawing.Point(3, 90);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(230, 20);
            label3.Text = "Use only labeled symbols";
            label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label4
            // 
            label4.Location = new System.Drawing.Point(3, 119);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(230, 20);
            label4.Text = "MAC address";
            label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label5
            // 
            label5.Location = new System.Drawing.Point(3, 86);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(230, 20);
            label5.Text = "Connection to AnyViz:";
            label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label6
            // 
            label6.Location = new System.Drawing.Point(3, 62);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(230, 20);
            label6.Text = "Connection to TwinCAT:";
            label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label7
            // 
            label7.Location = new System.Drawing.Point(3, 38);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(230, 20);
            label7.Text = "Password supplied:";
            label7.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label8
            // 
            label8.Location = new System.Drawing.Point(3, 14);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(230, 20);
            label8.Text = "Internet connection status:";
            label8.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label9
            // 
            label9.Location = new System.Drawing.Point(3, 134);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(230, 20);
            label9.Text = "Number of connected symbols:";
            label9.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label11
            // 
            label11.Location = new System.Drawing.Point(3, 110);
            label11.Name = "label11";
            label11.Size = new System.Drawing.Size(230, 20);
            label11.Text = "AnyViz authentification success:";
            label11.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label13
            // 
            label13.Location = new System.Drawing.Point(3, 158);
            label13.Name = "label13";
            label13.Size = new System.Drawing.Size(230, 20);
            label13.Text = "Current traffic:";
            label13.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label10
            // 
            label10.Location = new System.Drawing.Point(3, 148);
            label10.Name = "label10";
            label10.Size = new System.Drawing.Size(230, 20);
            label10.Text = "Custom data storage directory";
            label10.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label12
            // 
            label12.Location = new System.Drawing.Point(3, 182);
            label12.Name = "label12";
            label12.Size = new System.Drawing.Size(230, 20);
            label12.Text = "Allocated Memory:";
            label12.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label14
            // 
            label14.Location = new System.Drawing.Point(3, 177);
            label14.Name = "label14";
            label14.Size = new System.Drawing.Size(230, 20);
            label14.Text = "URL for http pass-through";
            label14.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // tbMain
            // 
            this.tbMain.Controls.Add(this.tabStatus);
            this.tbMain.Controls.Add(this.tabConfig);
            this.tbMain.Controls.Add(this.tbDebug);
            this.tbMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbMain.Location = new System.Drawing.Point(0, 0);
            this.tbMain.Name = "tbMain";
            this.tbMain.SelectedIndex = 0;
            this.tbMain.Size = new System.Drawing.Size(478, 259);
            this.tbMain.TabIndex = 0;
            // 
            // tabStatus
            // 
            this.tabStatus.Controls.Add(this.lblMemory);
            this.tabStatus.Controls.Add(label12);
            this.tabStatus.Controls.Add(this.lblCurrentTraffic);
            this.tabStatus.Controls.Add(label13);
            this.tabStatus.Controls.Add(this.btnExit);
            this.tabStatus.Controls.Add(this.lblAuthentificationOK);
            this.tabStatus.Controls.Add(label11);
            this.tabStatus.Controls.Add(this.lblNumberOfTags);
            this.tabStatus.Controls.Add(this.lblAnyVizOK);
            this.tabStatus.Controls.Add(this.lblTwinCatOK);
            this.tabStatus.Controls.Add(this.lblPasswordOK);
            this.tabStatus.Controls.Add(this.lblInternetOK);
            this.tabStatus.Controls.Add(label9);
            this.tabStatus.Controls.Add(label5);
            this.tabStatus.Controls.Add(label6);
            this.tabStatus.Controls.Add(label7);
            this.tabStatus.Controls.Add(label8);
            this.tabStatus.Location = new System.Drawing.Point(4, 25);
            this.tabStatus.Name = "tabStatus";
            this.tabStatus.Size = new System.Drawing.Size(470, 230);
            this.tabStatus.Text = "Status";
            // 
            // lblMemory
            // 
            this.lblMemory.Location = new System.Drawing.Point(239, 182);
            this.lblMemory.Name = "lblMemory";
            this.lblMemory.Size = new System.Drawing.Size(228, 20);
            this.lblMemory.Text = "...";
            // 
            // lblCurrentTraffic
            // 
            this.lblCurrentTraffic.Location = new System.Drawing.Point(239, 158);
            this.lblCurrentTraffic.Name = "lblCurrentTraffic";
            this.lblCurrentTraffic.Size = new System.Drawing.Size(228, 20);
            this.lblCurrentTraffic.Text = "...";
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(239, 203);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(100, 20);
            this.btnExit.TabIndex = 27;
            this.btnExit.Text = "Exit";
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // lblAuthentificationOK
            // 
            this.lblAuthentificationOK.Location = new System.Drawing.Point(239, 110);
            this.lblAuthentificationOK.Name = "lblAuthentificationOK";
            this.lblAuthentificationOK.Size = new System.Drawing.Size(228, 20);
            this.lblAuthentificationOK.Text = "...";
            // 
            // lblNumberOfTags
            // 
            this.lblNumberOfTags.Location = new System.Drawing.Point(239, 134);
            this.lblNumberOfTags.Name = "lblNumberOfTags";
            this.lblNumberOfTags.Size = new System.Drawing.Size(228, 20);
            this.lblNumberOfTags.Text = "...";
            // 
            // lblAnyVizOK
            // 
            this.lblAnyVizOK.Location = new System.Drawing.Point(239, 86);
            this.lblAnyVizOK.Name = "lblAnyVizOK";
            this.lblAnyVizOK.Size = new System.Drawing.Size(228, 20);
            this.lblAnyVizOK.Text = "...";
            // 
            // lblTwinCatOK
            // 
            this.lblTwinCatOK.Location = new System.Drawing.Point(239, 62);
            this.lblTwinCatOK.Name = "lblTwinCatOK";
            this.lblTwinCatOK.Size = new System.Drawing.Size(228, 20);
            this.lblTwinCatOK.Text = "...";
            // 
            // lblPasswordOK
            // 
            this.lblPasswordOK.Location = new System.Drawing.Point(239, 38);
            this.lblPasswordOK.Name = "lblPasswordOK";
            this.lblPasswordOK.Size = new System.Drawing.Size(228, 20);
            this.lblPasswordOK.Text = "...";
            // 
            // lblInternetOK
            // 
            this.lblInternetOK.Location = new System.Drawing.Point(239, 14);
            this.lblInternetOK.Name = "lblInternetOK";
            this.lblInternetOK.Size = new System.Drawing.Size(228, 20);
            this.lblInternetOK.Text = "...";
            // 
            // tabConfig
            // 
            this.tabConfig.Controls.Add(this.txtPort);
            this.tabConfig.Controls.Add(this.txtNetId);
            this.tabConfig.Controls.Add(label15);
            this.tabConfig.Controls.Add(this.txtProjectId);
            this.tabConfig.Controls.Add(label14);
            this.tabConfig.Controls.Add(this.txtLocalVisuUrl);
            this.tabConfig.Controls.Add(this.btnBrowseDirectory);
            this.tabConfig.Controls.Add(label10);
            this.tabConfig.Controls.Add(this.txtDirectory);
            this.tabConfig.Controls.Add(this.btnApplyConfig);
            this.tabConfig.Controls.Add(label4);
            this.tabConfig.Controls.Add(this.txtMac);
            this.tabConfig.Controls.Add(this.chkFilterSymbols);
            this.tabConfig.Controls.Add(label3);
            this.tabConfig.Controls.Add(label2);
            this.tabConfig.Controls.Add(this.txtPassword);
            this.tabConfig.Controls.Add(label1);
            this.tabConfig.Location = new System.Drawing.Point(4, 25);
            this.tabConfig.Name = "tabConfig";
            this.tabConfig.Size = new System.Drawing.Size(470, 230);
            this.tabConfig.Text = "Configuration";
            // 
            // txtProjectId
            // 
            this.txtProjectId.Location = new System.Drawing.Point(239, 3);
            this.txtProjectId.Name = "txtProjectId";
            this.txtProjectId.Size = new System.Drawing.Size(228, 23);
            this.txtProjectId.TabIndex = 1;
            // 
            // txtLocalVisuUrl
            // 
            this.txtLocalVisuUrl.Location = new System.Drawing.Point(239, 174);
            this.txtLocalVisuUrl.Name = "txtLocalVisuUrl";
            this.txtLocalVisuUrl.Size = new System.Drawing.Size(228, 23);
            this.txtLocalVisuUrl.TabIndex = 9;
            // 
            // btnBrowseDirectory
            // 
            this.btnBrowseDirectory.Location = new System.Drawing.Point(439, 145);
            this.btnBrowseDirectory.Name = "btnBrowseDirectory";
            this.btnBrowseDirectory.Size = new System.Drawing.Size(28, 23);
            this.btnBrowseDirectory.TabIndex = 8;
            this.btnBrowseDirectory.Text = "...";
            this.btnBrowseDirectory.Click += new System.EventHandler(this.btnBrowseDirectory_Click);
            // 
            // txtDirectory
            // 
            this.txtDirectory.Location = new System.Drawing.Point(239, 145);
            this.txtDirectory.Name = "txtDirectory";
            this.txtDirectory.ReadOnly = true;
            this.txtDirectory.Size = new System.Drawing.Size(203, 23);
            this.txtDirectory.TabIndex = 7;
            // 
            // btnApplyConfig
            // 
            this.btnApplyConfig.Location = new System.Drawing.Point(239, 203);
            this.btnApplyConfig.Name = "btnApplyConfig";
            this.btnApplyConfig.Size = new System.Drawing.Size(100, 20);
            this.btnApplyConfig.TabIndex = 10;
            this.btnApplyConfig.Text = "Apply";
            this.btnApplyConfig.Click += new System.EventHandler(this.btnApplyConfig_Click);
            // 
            // txtMac
            // 
            this.txtMac.Location = new System.Drawing.Point(239, 116);
            this.txtMac.Name = "txtMac";
            this.txtMac.ReadOnly = true;
            this.txtMac.Size = new System.Drawing.Size(228, 23);
            this.txtMac.TabIndex = 6;
            // 
            // chkFilterSymbols
            // 
            this.chkFilterSymbols.Location = new System.Drawing.Point(239, 90);
            this.chkFilterSymbols.Name = "chkFilterSymbols";
            this.chkFilterSymbols.Size = new System.Drawing.Size(100, 20);
            this.chkFilterSymbols.TabIndex = 5;
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(239, 32);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(228, 23);
            this.txtPassword.TabIndex = 2;
            // 
            // tbDebug
            // 
            this.tbDebug.Controls.Add(this.debugOutput);
            this.tbDebug.Location = new System.Drawing.Point(4, 25);
            this.tbDebug.Name = "tbDebug";
            this.tbDebug.Size = new System.Drawing.Size(470, 230);
            this.tbDebug.Text = "Debug";
            // 
            // debugOutput
            // 
            this.debugOutput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.debugOutput.Location = new System.Drawing.Point(0, 0);
            this.debugOutput.Multiline = true;
            this.debugOutput.Name = "debugOutput";
            this.debugOutput.ReadOnly = true;
            this.debugOutput.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.debugOutput.Size = new System.Drawing.Size(470, 230);
            this.debugOutput.TabIndex = 0;
            this.debugOutput.WordWrap = false;
            // 
            // statusUpdateTimer
            // 
            this.statusUpdateTimer.Enabled = true;
            this.statusUpdateTimer.Interval = 1000;
            this.statusUpdateTimer.Tick += new System.EventHandler(this.statusUpdateTimer_Tick);
            // 
            // label15
            // 
            label15.Location = new System.Drawing.Point(3, 64);
            label15.Name = "label15";
            label15.Size = new System.Drawing.Size(230, 20);
            label15.Text = "AmsNetId / Port";
            label15.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtNetId
            // 
            this.txtNetId.Location = new System.Drawing.Point(239, 61);
            this.txtNetId.MaxLength = 24;
            this.txtNetId.Name = "txtNetId";
            this.txtNetId.Size = new System.Drawing.Size(153, 23);
            this.txtNetId.TabIndex = 3;
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(398, 60);
            this.txtPort.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(69, 24);
            this.txtPort.TabIndex = 4;
            this.txtPort.Value = new decimal(new int[] {
            801,
            0,
            0,
            0});
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(478, 259);
            this.Controls.Add(this.tbMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Main";
            this.Text = "AnyViz Cloud Adapter";
            this.tbMain.ResumeLayout(false);
            this.tabStatus.ResumeLayout(false);
            this.tabConfig.ResumeLayout(false);
            this.tbDebug.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Erstellt eine neue Instanz dieser Klasse.
        /// </summary>
        public Main()
        {
            InitializeComponent();

            // The tabs are added as Status, Configuration, Debug, so index 2 removes the Debug
            // tab.
            this.tbMain.TabPages.RemoveAt(2);

            this.tbMain.SelectedIndex = 0;

            ReadConfig();

            // This blocks the constructor until an adapter has started, so the window cannot
            // appear before a connection attempt succeeds.
            StartConnection();

            notifyIcon = new Awesome.NotifyIcon();
            notifyIcon.Add(this.Icon.Handle);
            notifyIcon.Click += new System.EventHandler(this.notifyIcon_Click);
        }
        
        private void StartConnection()
        {
            // Each failed attempt is logged and retried after five seconds. The finally block
            // refreshes the labels after every attempt, whether it succeeded or failed.
            while (true)
            {
                try
                {
                    // The previous adapter is stopped before a replacement is built, which is how
                    // Apply restarts the connection with new settings.
                    if (adapter != null)
                    {
                        adapter.Stop();
                    }

                    adapter = new Adapter(
                        AdapterSettings.Instance.ProjectId,
                        AdapterSettings.Instance.CustomerPortalId,
                        AdapterSettings.Instance.PasswordHash,
                        AdapterSettings.Instance.AmsNetId,
                        AdapterSettings.Instance.AmsNetPort);
                    adapter.FilterSymbols = AdapterSettings.Instance.FilterSymbols;
                    adapter.Start();
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("Error starting connection", ex);
                    // This sleep runs on the UI thread, so the window does not respond while it
                    // waits.
                    Thread.Sleep(5000);
                }
                finally
                {
                    UpdateStatus();
                }
            }
        }

        private void notifyIcon_Click(Object sender, EventArgs e)
        {
            Show();
        }
        
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the form and the adapter alive; the window is only
            // hidden.
            e.Cancel = true;
            Hide();
        }

        protected override void OnLoad(EventArgs e)
        {
            Hide();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Application.Run shows the form, and under Mono Hide() in OnLoad can't undo that; so
            // the first show goes through and is undone at once, and the form starts hidden. A window
            // that was never shown would keep Mono's message loop busy.
            if (!IsHandleCreated)
            {
                base.SetVisibleCore(true);
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Application.Exit closes the form too, and OnClosing's cancel would stop Exit.
            if (e.CloseReason == CloseReason.ApplicationExitCall)
            {
                e.Cancel = false;
            }
            base.OnFormClosing(e);
        }
         
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                base.OnClosed(e);

                // The adapter is stopped after the form has closed, and any failure is logged
                // instead of thrown.
                if (adapter != null)
                {
                    adapter.Stop();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error closing", ex);
            }
        }

        private void UpdateStatus()
        {
            // This check first uses the adapter's own connection and falls back to a DNS lookup.
            SetStatus(this.lblInternetOK, CheckDns());

            SetStatus(this.lblPasswordOK,
                AdapterSettings.Instance.PasswordHash != null
                    && AdapterSettings.Instance.PasswordHash.Length > 0);

            SetStatus(this.lblTwinCatOK,
                adapter != null && adapter.ConnectedToTwinCat);

            SetStatus(this.lblAnyVizOK,
                adapter != null && adapter.Connected);

            SetStatus(this.lblAuthentificationOK,
                adapter != null && adapter.Connected && adapter.Authentificated);

            if (adapter != null)
            {
                // This shows registered tags against all tags, for example "12/40".
                this.lblNumberOfTags.Text = string.Format("{0}/{1}", adapter.RegisteredTagCount, adapter.NumberOfTags);

                // Below the threshold, or without a ConnectedSince value, the label keeps its
                // previous text, starting with "...".
                if (adapter.CurrentTraffic > 1000)
                {
                    if (adapter.ConnectedSince != null)
                    {
                        lblCurrentTraffic.Text = string.Format("{0:N} MB since {1:g}", adapter.CurrentTraffic / (1024 * 1024), adapter.ConnectedSince);
                    }
                }

                if (adapter.SymbolCount > 0)
                {
                    // This appends to the "OK" or "n.A." text that SetStatus wrote just above, for
                    // example "OK (250 symbols)". Because SetStatus resets the text on every
                    // refresh, the suffix does not pile up.
                    this.lblTwinCatOK.Text = string.Format("{0} ({1} symbols)", this.lblTwinCatOK.Text, adapter.SymbolCount);
                }
            }

            // Bytes are scaled by 0.001 twice to decimal megabytes, so 2,500,000 bytes shows as
            // "2.50 MB".
            this.lblMemory.Text = String.Format("{0:F} MB", GC.GetTotalMemory(false) * 0.001 * 0.001);
        }


        private void SetStatus(Label label, bool status)
        {
            if (status)
            {
                label.Text = "OK";
                label.ForeColor = Color.DarkGreen;
            }
            else
            {
                label.Text = "n.A.";
                label.ForeColor = Color.Red;
            }
        }

        private bool CheckDns()
        {
            // A live server connection already proves the network works, so the DNS lookup is
            // skipped.
            if (adapter != null && adapter.Connected)
            {
                return true;
            }

            try
            {
                // This lookup blocks the UI thread. Any exception, or an empty address list,
                // counts as no internet.
                IPHostEntry ipAddress = Dns.GetHostEntry(Constants.AnyVizServerHost);

                return ipAddress.AddressList.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private void statusUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Hidden windows skip the refresh, which also avoids a DNS lookup every second.
            if (!Visible)
            {
                return;
            }

            UpdateStatus();
        }

        private void ReadConfig()
        {
            this.txtPassword.Text = AdapterSettings.Instance.Password;
            this.txtProjectId.Text = AdapterSettings.Instance.GetFormattedProjectId();
            this.txtNetId.Text = AdapterSettings.Instance.AmsNetId;
            // The stored port must fit the control's range of 0 to 999, or setting Value throws.
            this.txtPort.Value = AdapterSettings.Instance.AmsNetPort;
            this.chkFilterSymbols.Checked = AdapterSettings.Instance.FilterSymbols;

            // The MAC bytes are shown as hyphen-separated hex pairs such as "00-1A-2B-3C-4D-5E".
            this.txtMac.Text = BitConverter.ToString(Awesome.Communication.CommunicationHelper.GetMacAddress());

            this.txtDirectory.Text = AdapterSettings.Instance.DataDirectory;
            this.txtLocalVisuUrl.Text = AdapterSettings.Instance.LocalVisu;
        }

        private void btnApplyConfig_Click(object sender, EventArgs e)
        {
            // All fields are copied into the settings before SaveSettings and the restart, so the
            // new adapter is built from the edited values.
            AdapterSettings.Instance.SetFormattedProjectId(this.txtProjectId.Text);
            AdapterSettings.Instance.Password = this.txtPassword.Text;
            AdapterSettings.Instance.AmsNetId = this.txtNetId.Text; 
            AdapterSettings.Instance.AmsNetPort = (int) this.txtPort.Value;
            AdapterSettings.Instance.FilterSymbols = this.chkFilterSymbols.Checked;
            AdapterSettings.Instance.DataDirectory = this.txtDirectory.Text;

            Boolean valid = AdapterSettings.Instance.TryParseLocalVisuUrl(this.txtLocalVisuUrl.Text);
            // An invalid URL only turns the box red. The other settings are still saved and the
            // connection is still restarted.
            this.txtLocalVisuUrl.BackColor = valid ? Color.White : Color.Red;

            AdapterSettings.Instance.SaveSettings();

            StartConnection();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            try
            {
                notifyIcon.Remove();

                // If adapter is null this throws, but the exception is caught and logged, so
                // Application.Exit still runs.
                adapter.Stop();
                adapter = null;
            }
            catch (Exception ex)
            {
                Log.Error("Error stopping", ex);
            }
            finally
            {
                // Exit closes the form with CloseReason.ApplicationExitCall, which OnFormClosing
                // lets through despite OnClosing's cancel.
                Application.Exit();
            }
        }

        private void btnBrowseDirectory_Click(object sender, EventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            var result = dialog.ShowDialog();

            if (result == DialogResult.OK)
            {
                // The directory box is read-only, so this dialog is the only way to change it, and
                // only OK changes it.
                this.txtDirectory.Text = dialog.SelectedPath;
            }
        }
    }
}
