/*
 * Polls a P1 meter's JSON endpoint on a timer and shows the live power as a status line, a rolling
 * chart with separate usage and injection series, gas and monthly-peak labels, and a tray icon
 * that displays kilowatts. At startup, if no address is saved, it takes the first non-loopback
 * IPv4 address of this machine and probes hosts 1 to 254 of that subnet in parallel, keeping the
 * first one whose JSON looks like a meter. The address, refresh interval, two alert thresholds and
 * the always-on-top choice live in the application settings and are saved as soon as they are
 * edited in the menu. The timer only runs once an address is known, and each tick runs one
 * fetch-and-render pass that turns any error into a status message. Alert flags use a 200 W
 * hysteresis band, so each threshold crossing gives one balloon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace HWLiveMonitor
{
    public class Form1 : Form
    {
        /// <summary>
        /// Drives UpdateData. It is started only once an address exists (InitializeApp, the IP
        /// menu, or the scan restoring an old address) and is stopped while a manual scan runs.
        /// </summary>
        private System.Windows.Forms.Timer _updateTimer;
        private Chart _liveChart;
        private Label _lblStatus, _lblGas, _lblPiek;
        /// <summary>
        /// Used for every poll. The network scan uses its own client with a short timeout instead.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        private MenuStrip _mainMenu;
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Set when a balloon for a threshold has been shown. It is cleared only after the power
        /// moves 200 W back past that threshold, so a reading that hovers around the threshold does
        /// not alert again.
        /// </summary>
        private bool _isInjectieMeldingGedaan = false;
        private bool _isVerbruikMeldingGedaan = false;
        /// <summary>
        /// Gas reading from the first tick that reported gas. The check in UpdateData treats any
        /// negative value as "not captured yet".
        /// </summary>
        private double _gasStartStand = -1;
        /// <summary>
        /// Set together with _gasStartStand. Both together give the average gas use per hour since
        /// that first reading.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Visible only during a scan. Its Maximum of 254 matches the number of hosts probed, so
        /// each finished probe advances it by one.
        /// </summary>
        private ProgressBar _scanProgress;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Frees the native icon handle that each tray update replaces. Icon.FromHandle does not
        /// take ownership of the handle created by Bitmap.GetHicon, so it must be released
        /// separately.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// SetupMenu must run before SetupDashboard, because the dashboard re-adds _mainMenu and
        /// calls SendToBack on it. SetupTrayIcon must run before the first UpdateData, which draws
        /// on _trayIcon.
        /// </summary>
        public Form1()
        {
            this.Text = "HW Live Monitor";
            this.Icon = Properties.Resources.hwlivemonitor;
            this.Size = new Size(800, 500);

            SetupMenu();
            SetupDashboard();
            SetupTrayIcon();

            // The interval is read once here. The interval menu later writes both the setting and
            // this running timer, and it only accepts values above zero, which the timer requires.
            _updateTimer = new System.Windows.Forms.Timer { Interval = Properties.Settings.Default.RefreshInterval };
            // WinForms timer ticks arrive on the UI thread and the awaits inside UpdateData resume
            // there, so UpdateData can touch controls directly.
            _updateTimer.Tick += async (s, e) => await UpdateData();
            // Controleer bij opstarten of we een IP hebben
            this.Load += async (s, e) => await InitializeApp();
        }

        /// <summary>
        /// If the saved address is empty, this scans the network. On success it saves the address
        /// and starts polling; on failure it shows a message and leaves the timer stopped until an
        /// address is entered or a later scan succeeds. The scan menu also calls this after
        /// clearing the address in memory.
        /// </summary>
        private async Task InitializeApp()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.IpAddress))
            {
                _lblStatus.Text = "Zoeken naar HomeWizard P1...";
                _lblStatus.ForeColor = Color.Orange;

                // Returns null when there is no usable IPv4 address, when reading the host entry
                // fails, or when no host answered like a meter.
                string foundIP = await DiscoverHomeWizardIP();

                if (!string.IsNullOrEmpty(foundIP))
                {
                    // The stored value is the full endpoint URL, not a bare IP. UpdateData passes
                    // it unchanged to GetStringAsync.
                    Properties.Settings.Default.IpAddress = foundIP;
                    Properties.Settings.Default.Save();
                    _lblStatus.Text = "Verbonden!";
                    _updateTimer.Start();
                }
                else
                {
                    _lblStatus.Text = "Geen apparaat gevonden";
                    MessageBox.Show("Er is geen HomeWizard P1 meter gevonden in je netwerk. Stel het IP-adres handmatig in via Instellingen.", "EvneVia - Scan");
                }
            }
            else
            {
                // Bestaat er al een IP, dan direct starten
                _updateTimer.Start();
            }
        }

        /// <summary>
        /// Builds the Settings and About menus. Every input handler validates the entry, writes the
        /// setting and saves it right away, so a change survives a restart without any further
        /// step.
        /// </summary>
        private void SetupMenu()
        {
            _mainMenu = new MenuStrip();

            // 1. Instellingen Menu
            var settingsMenu = new ToolStripMenuItem("Instellingen");

            var setIp = new ToolStripMenuItem("IP Adres instellen...");
            setIp.Click += (s, e) => {
                // The user must type the complete URL, because it is used as the request URI as
                // typed. InputBox returns an empty string on Cancel, so Cancel leaves the setting
                // untouched.
                string input = Microsoft.VisualBasic.Interaction.InputBox("Voer het volledige API adres in:", "Instellingen", Properties.Settings.Default.IpAddress);
                if (!string.IsNullOrEmpty(input)) {
                    Properties.Settings.Default.IpAddress = input;
                    Properties.Settings.Default.Save(); // Opslaan op schijf
                    _updateTimer.Start();
                }
            };

            var setInterval = new ToolStripMenuItem("Refreshtijd (ms) instellen...");
            setInterval.Click += (s, e) => {
                string input = Microsoft.VisualBasic.Interaction.InputBox("Interval in milliseconden (bijv. 2000):", "Instellingen", Properties.Settings.Default.RefreshInterval.ToString());
                // Rejects zero, negative and non-numeric input, which keeps the timer interval
                // valid.
                if (int.TryParse(input, out int res) && res > 0) {
                    Properties.Settings.Default.RefreshInterval = res;
                    _updateTimer.Interval = res;
                    Properties.Settings.Default.Save();
                }
            };

            var setAlertInjectie = new ToolStripMenuItem("Waarschuwing Injectie (W)...");
            setAlertInjectie.Click += (s, e) => {
                string input = Microsoft.VisualBasic.Interaction.InputBox("Bij hoeveel Watt injectie (bijv -2000) wil je een melding?", "Settings", Properties.Settings.Default.ThresholdInjectie.ToString());
                // Any integer is stored, but UpdateData only treats a negative value as an active
                // injection threshold, so 0 or a positive number turns this alert off.
                if (int.TryParse(input, out int val)) {
                    Properties.Settings.Default.ThresholdInjectie = val;
                    Properties.Settings.Default.Save();
                }
            };

            var setAlertVerbruik = new ToolStripMenuItem("Waarschuwing Verbruik (W)...");
            setAlertVerbruik.Click += (s, e) => {
                string input = Microsoft.VisualBasic.Interaction.InputBox("Bij hoeveel Watt verbruik (bijv 5000) wil je een melding?", "Settings", Properties.Settings.Default.ThresholdVerbruik.ToString());
                // Only a positive value enables the usage alert. Zero or a negative number turns
                // it off.
                if (int.TryParse(input, out int val)) {
                    Properties.Settings.Default.ThresholdVerbruik = val;
                    Properties.Settings.Default.Save();
                }
            };
            var topMostItem = new ToolStripMenuItem("Altijd op voorgrond");
            topMostItem.CheckOnClick = true;
            topMostItem.Checked = Properties.Settings.Default.AlwaysOnTop;
            // Applied while the form is being built, so the window opens in the saved state.
            this.TopMost = Properties.Settings.Default.AlwaysOnTop;

            // With CheckOnClick, Checked is toggled before Click is raised, so this handler
            // already sees the new state.
            topMostItem.Click += (s, e) =>
            {
                Properties.Settings.Default.AlwaysOnTop = topMostItem.Checked;
                this.TopMost = topMostItem.Checked;
                Properties.Settings.Default.Save();
            };
            settingsMenu.DropDownItems.Add(setIp);
            settingsMenu.DropDownItems.Add(setInterval);
            settingsMenu.DropDownItems.Add(setAlertInjectie);
            settingsMenu.DropDownItems.Add(setAlertVerbruik);
            settingsMenu.DropDownItems.Add(new ToolStripSeparator());
            settingsMenu.DropDownItems.Add(topMostItem);
            _mainMenu.Items.Add(settingsMenu);

            var aboutMenu = new ToolStripMenuItem("Over");
            var creditsItem = new ToolStripMenuItem("Over deze app...");

            creditsItem.Click += (s, e) => ShowAboutBox();

            aboutMenu.DropDownItems.Add(creditsItem);
            _mainMenu.Items.Add(aboutMenu);

            var autoScanItem = new ToolStripMenuItem("Netwerk scannen naar meter...");
            // The clear below is in memory only. If the scan finds a meter, InitializeApp saves
            // the new address. If it finds nothing and an old address existed, the old address is
            // put back and polling resumes; with no old address, the timer stays stopped.
            autoScanItem.Click += async (s, e) =>
            {
                _updateTimer.Stop(); // Stop tijdelijk de gewone updates
                // Cleared only in memory, not saved. A scan that finds nothing puts the old address
                // back and resumes the updates.
                string oudIP = Properties.Settings.Default.IpAddress;
                Properties.Settings.Default.IpAddress = ""; // Wis het oude IP
                await InitializeApp();                     // Start de scan opnieuw
                // Example: saved address A and no meter found. InitializeApp leaves the address
                // empty and shows its message, then A is restored here and the timer restarts.
                if (string.IsNullOrEmpty(Properties.Settings.Default.IpAddress) && !string.IsNullOrEmpty(oudIP))
                {
                    Properties.Settings.Default.IpAddress = oudIP;
                    _updateTimer.Start();
                }
            };
            // Added after the separator and the always-on-top item, so it ends up last in the
            // Settings menu.
            settingsMenu.DropDownItems.Add(autoScanItem);


            _mainMenu.Dock = DockStyle.Top;
            // Registering the strip as MainMenuStrip gives the form keyboard menu handling through
            // Alt.
            this.MainMenuStrip = _mainMenu;
            this.Controls.Add(_mainMenu);
        }

        /// <summary>
        /// Builds a modal About dialog in code with fixed pixel positions. TopMost is copied from
        /// the main window so the dialog is not hidden behind an always-on-top main form.
        /// ShowDialog blocks until the dialog is closed.
        /// </summary>
        private void ShowAboutBox()
        {
            Form aboutForm = new Form
            {
                Text = "Over HW Live Monitor",
                Size = new Size(380, 480),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = this.TopMost,
                BackColor = Color.White
            };

            PictureBox pb = new PictureBox
            {
                Image = Properties.Resources.EvneViaLogo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(250, 100),
                Location = new Point(50, 20),
                BackColor = Color.Transparent
            };

            Label compName = new Label
            {
                Text = "EvneVia BV",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(350, 40),
                Location = new Point(0, 130),
                BackColor = Color.Transparent
            };

            LinkLabel link = new LinkLabel
            {
                Text = "www.evnevia.be",
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(350, 25),
                Location = new Point(0, 175),
                Font = new Font("Segoe UI", 10),
                LinkColor = Color.FromArgb(0, 159, 188)
            };
            // Shell execution is needed so the URL opens in the default browser on .NET Core,
            // where UseShellExecute defaults to false. Any failure to launch is ignored.
            link.LinkClicked += (s, e) => {
                try { Process.Start(new ProcessStartInfo("https://www.evnevia.be") { UseShellExecute = true }); } catch { }
            };

            // Disclaimer veld
            TextBox disclaimer = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Size = new Size(320, 120),
                Location = new Point(22, 210),
                Font = new Font("Segoe UI", 8),
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.None,
                Text = "DISCLAIMER\r\n\r\n" +
                       "• Gebruik van deze software is volledig op eigen risico. EvneVia BV is op geen enkele wijze verantwoordelijk voor eventuele schade, dataverlies of defecten voortvloeiend uit het gebruik.\r\n" +
                       "• Deze software is vrij te gebruiken, maar mag onder geen beding worden doorverkocht of commercieel worden geëxploiteerd zonder toestemming.\r\n" +
                       "• EvneVia BV heeft geen enkele zakelijke relatie met de firma HomeWizard. Dit is een onafhankelijke tool ontwikkeld voor persoonlijk gebruik.\r\n" +
                       "• Alle productnamen en handelsmerken zijn eigendom van hun respectievelijke eigenaren."
            };

            // Centred under the disclaimer box: 135 + 100/2 = 185, roughly the middle of the
            // 380-pixel-wide dialog.
            Button closeBtn = new Button { Text = "Sluiten", Size = new Size(100, 35), Location = new Point(135, 350), Cursor = Cursors.Hand };
            closeBtn.Click += (s, e) => aboutForm.Close();


            aboutForm.Controls.Add(pb);
            aboutForm.Controls.Add(compName);
            aboutForm.Controls.Add(link);
            aboutForm.Controls.Add(disclaimer);
            aboutForm.Controls.Add(closeBtn);
            // Keeps the logo above the other controls in z-order where their bounds overlap.
            pb.BringToFront();
            aboutForm.ShowDialog(this);
        }
        /// <summary>
        /// The icon starts with no image and gets one on the first UpdateTrayIcon call.
        /// </summary>
        private void SetupTrayIcon()
        {
            _trayIcon = new NotifyIcon
            {
                Visible = true
            };

            // Dubbelklik op tray icon maakt het venster weer zichtbaar
            _trayIcon.MouseDoubleClick += (s, e) =>
            {
                // Restores a minimized window and brings it back to the taskbar and the
                // foreground.
                this.WindowState = FormWindowState.Normal;
                this.ShowInTaskbar = true;
                this.Activate();
            };

            // Zorg dat het icoon verdwijnt als de app helemaal afsluit
            this.FormClosing += (s, e) => _trayIcon.Dispose();
        }
        /// <summary>
        /// Lays out the window with docking. WinForms docks controls from the back of the z-order
        /// forward. The final order, front to back, is chart, info panel, status label, progress
        /// bar, menu. So the menu takes the top edge, the progress bar the bottom, the status label
        /// goes under the menu, the info panel sits above the progress bar, and the chart fills
        /// what is left.
        /// </summary>
        private void SetupDashboard()
        {
            _lblStatus = new Label { Dock = DockStyle.Top, Height = 60, Font = new Font("Segoe UI", 24, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            // Inside the panel, the peak label is docked right at a fixed width and the gas label
            // fills the rest.
            Panel pnlInfo = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.FromArgb(240, 240, 240), Padding = new Padding(10, 0, 10, 0) };

            // CAP.PIEK LABEL (Rechts)
            _lblPiek = new Label
            {
                Text = "Piek: -- W",
                Dock = DockStyle.Right,
                Width = 200,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            // GAS LABEL (Vult de rest)
            _lblGas = new Label
            {
                Text = "Gas: -- m3",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            pnlInfo.Controls.Add(_lblPiek);
            pnlInfo.Controls.Add(_lblGas);

            _liveChart = new Chart { Dock = DockStyle.Fill };
            ChartArea ca = new ChartArea("Main");
            ca.AxisX.LabelStyle.Format = "HH:mm:ss";
            // Values are percentages of the chart area, leaving 10% margins for the axis labels.
            ca.InnerPlotPosition = new ElementPosition(10, 10, 80, 70);
            _liveChart.ChartAreas.Add(ca);

            // Each tick adds a point to both series with the same timestamp, putting 0 in the
            // inactive one. The two series therefore always have equal length and are trimmed
            // together.
            var vSeries = new Series("Verbruik") { ChartType = SeriesChartType.SplineArea, Color = Color.FromArgb(180, Color.Red), XValueType = ChartValueType.Time };
            var iSeries = new Series("Injectie") { ChartType = SeriesChartType.SplineArea, Color = Color.FromArgb(180, Color.Green), XValueType = ChartValueType.Time };
            _liveChart.Series.Add(vSeries);
            _liveChart.Series.Add(iSeries); _scanProgress = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 8,
                Minimum = 0,
                Maximum = 254, // Er zijn 254 adressen te checken
                Visible = false,
                Style = ProgressBarStyle.Continuous
            };
            // Added first and brought to front at once. The later BringToFront calls push it
            // behind the chart, status label and panel, which gives it its place at the bottom
            // edge.
            this.Controls.Add(_scanProgress);
            _scanProgress.BringToFront();
            this.Controls.Add(_liveChart);
            this.Controls.Add(_lblStatus);
            this.Controls.Add(pnlInfo); this.Controls.Add(_mainMenu);
            // Moving the menu to the back makes it dock first, so it claims the top edge above the
            // status label.
            _mainMenu.SendToBack();
            _lblStatus.BringToFront();
            pnlInfo.BringToFront();
            _liveChart.BringToFront();
        }
        /// <summary>
        /// Runs one poll: GET the JSON, read the required active_power_w, update the chart, status,
        /// tray icon and alerts, then the optional gas and peak fields. Any exception, for example
        /// an unreachable host or a missing or non-integer power field, only replaces the status
        /// text. Other labels keep their values from the previous tick.
        /// </summary>
        private async Task UpdateData()
        {
            try
            {
                // The document is disposed at the end of this block, so nothing read from it is
                // used afterwards.
                using (var doc = JsonDocument.Parse(await _httpClient.GetStringAsync(Properties.Settings.Default.IpAddress)))
                {
                    var root = doc.RootElement;

                    // 1. WERKELIJK ACTUEEL VERMOGEN
                    int totWerkelijk = root.GetProperty("active_power_w").GetInt32();

                    // 2. CHART & STATUS LOGICA
                    DateTime now = DateTime.Now;
                    // Zero counts as usage. Example: -1200 puts -1200 on the injection series and
                    // 0 on usage, shows "Injectie: 1200 W" in green, and sends 1200 to the tray
                    // icon, which shows 1.2.
                    if (totWerkelijk >= 0) // Verbruik
                    {
                        // We tekenen ALLEEN verbruik, dus de chart toont de échte piek
                        _liveChart.Series["Verbruik"].Points.AddXY(now, totWerkelijk);
                        _liveChart.Series["Injectie"].Points.AddXY(now, 0);
                        _lblStatus.Text = $"Verbruik: {totWerkelijk} W";
                        _lblStatus.ForeColor = Color.Red;
                        UpdateTrayIcon(Color.Red, totWerkelijk);
                    }
                    else // Injectie
                    {
                        // We tekenen ALLEEN injectie (negatief)
                        _liveChart.Series["Verbruik"].Points.AddXY(now, 0);
                        _liveChart.Series["Injectie"].Points.AddXY(now, totWerkelijk);
                        _lblStatus.Text = $"Injectie: {Math.Abs(totWerkelijk)} W";
                        _lblStatus.ForeColor = Color.Green;
                        UpdateTrayIcon(Color.Green, Math.Abs(totWerkelijk));
                    }

                    // --- WAARSCHUWING INJECTIE (OMGEDRAAID) ---
                    // 1. Is de drempel ingesteld en de injectie dieper dan de drempel?
                    if (Properties.Settings.Default.ThresholdInjectie < 0 && totWerkelijk < Properties.Settings.Default.ThresholdInjectie)
                    {
                        if (!_isInjectieMeldingGedaan)
                        {
                            System.Media.SystemSounds.Exclamation.Play();
                            _trayIcon.ShowBalloonTip(5000, "Zon-opbrengst!", $"Je injecteert nu {Math.Abs(totWerkelijk)}W.", ToolTipIcon.None);
                            _isInjectieMeldingGedaan = true; // Markeer: er is nu een actieve melding
                        }
                    }
                    // 2. Reset hysterese: Is de injectie nu weer duidelijk minder diep dan de drempel (dus meer naar nul)? 
                    // (Drempel + 200W) om geflikker te voorkomen bij wolken
                    else if (totWerkelijk > Properties.Settings.Default.ThresholdInjectie + 200)
                    {
                        _isInjectieMeldingGedaan = false; // Reset, klaar voor de volgende keer
                    }

                    // --- WAARSCHUWING VERBRUIK (OMGEDRAAID) ---
                    // 1. Is de drempel positief (bij verbruik is het een plus-getal) en het verbruik HOGER dan de drempel?
                    if (Properties.Settings.Default.ThresholdVerbruik > 0 && totWerkelijk > Properties.Settings.Default.ThresholdVerbruik)
                    {
                        if (!_isVerbruikMeldingGedaan)
                        {
                            System.Media.SystemSounds.Exclamation.Play();
                            _trayIcon.ShowBalloonTip(5000, "Hoog verbruik!", $"Let op: verbruik is {totWerkelijk}W.", ToolTipIcon.Warning);
                            _isVerbruikMeldingGedaan = true; // Markeer: melding actief
                        }
                    }
                    // 2. Reset hysterese: Is het verbruik duidelijk onder de drempel?
                    // (Drempel - 200W)
                    else if (totWerkelijk < Properties.Settings.Default.ThresholdVerbruik - 200)
                    {
                        _isVerbruikMeldingGedaan = false; // Reset
                    }

                    // Trims each series back to 60 points. One point is added per series per tick,
                    // so removing one keeps the last 60 samples, which is two minutes at a 2000 ms
                    // interval.
                    foreach (var s in _liveChart.Series)
                        if (s.Points.Count > 60) s.Points.RemoveAt(0);

                    // 2. TOTAAL GASVERBRUIK
                    if (root.TryGetProperty("total_gas_m3", out var gasProp))
                    {
                        // Example: a start reading of 1234.500 and a current reading of 1234.800
                        // after 1.5 h give 0.300 m³ and an average of 0.200 m³/u.
                        double currentGas = gasProp.GetDouble();

                        // Nulpunt instellen bij start van de app
                        if (_gasStartStand < 0)
                        {
                            _gasStartStand = currentGas;
                            _startTime = DateTime.Now;
                        }
                        double totalM3 = currentGas - _gasStartStand;
                        double hoursElapsed = (DateTime.Now - _startTime).TotalHours;
                        // On the first gas tick the elapsed time is 0 and the difference is 0.
                        // This guard shows zeros instead of dividing by zero.
                        if (hoursElapsed > 0 && totalM3 > 0)
                        {
                            double avgM3PerHour = totalM3 / hoursElapsed;
                            _lblGas.Text = $"Gas: {totalM3:F3}m³ ({hoursElapsed:F1}u) | Gem: {avgM3PerHour:F3}m³/u";
                        }
                        else
                        {
                            _lblGas.Text = $"Gas: 0.000m³ ({hoursElapsed:F1}u) | Gem: 0.000m³/u";
                        }
                    }

                    // 3. CAP. VERMOGEN PIEK (Belangrijk is de 2500W)
                    if (root.TryGetProperty("montly_power_peak_w", out var piekProp))
                    {
                        int piekW = piekProp.GetInt32();
                        _lblPiek.Text = $"Cap.Piek: {piekW}W";
                        // Turns orange only above 2500 W. Exactly 2500 stays black.
                        _lblPiek.ForeColor = piekW > 2500 ? Color.DarkOrange : Color.Black;
                    }
                    // After trimming old points, NaN bounds let the X axis rescale to the current
                    // 60-sample window.
                    _liveChart.ResetAutoValues();
                    _liveChart.ChartAreas[0].AxisX.Minimum = double.NaN; // Laat as automatisch volgen
                    _liveChart.ChartAreas[0].AxisX.Maximum = double.NaN;
                    _liveChart.Invalidate(); // Force redraw
                }
            }
            catch { _lblStatus.Text = "Fout bij ophalen data..."; }
        }
        /// <summary>
        /// Assumes a /24 network: the first IPv4 address that does not start with 127 gives the
        /// prefix, and hosts 1 to 254 of it are probed at the same time. Each probe is limited to
        /// 1.5 s, so the scan takes about as long as the slowest probe rather than the sum of all
        /// of them. The first match in host order is returned as a full endpoint URL, or null if
        /// nothing matched.
        /// </summary>
        private async Task<string> DiscoverHomeWizardIP()
        {
            // Resets and shows the progress bar and the status text before any probe starts.
            this.Invoke((MethodInvoker)delegate
            {
                _scanProgress.Value = 0;
                _scanProgress.Visible = true;
                _lblStatus.Text = "Netwerk scannen...";
                _lblStatus.ForeColor = Color.Orange;
            });

            string baseIP = "";
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                var ip = host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().StartsWith("127."));
                // InitializeApp treats a null result the same as "no meter found".
                if (ip == null) return null;

                string ipStr = ip.ToString();
                // Keeps everything up to and including the last dot. For example, a.b.c.d becomes
                // a.b.c., and the loop appends the host number to that.
                baseIP = ipStr.Substring(0, ipStr.LastIndexOf('.') + 1);
                this.Invoke((MethodInvoker)delegate { _lblStatus.Text = "Scannen op " + baseIP + "x..."; });
            }
            catch { return null; }

            // Shared by all probe tasks and only incremented through Interlocked, so concurrent
            // completions are not lost.
            int completedTasks = 0;

            // Eén gedeelde client met korte timeout voor de hele scan
            using (var client = new HttpClient())
            {
                // A probe that exceeds this limit throws, and the empty catch turns that into "not
                // a meter".
                client.Timeout = TimeSpan.FromMilliseconds(1500);

                var tasks = new List<Task<string>>();

                for (int i = 1; i <= 254; i++)
                {
                    string testIP = baseIP + i;

                    // Gebruik Task.Run om écht parallel te gaan lopen op de processor
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            var response = await client.GetAsync($"http://{testIP}/api/v1/data");
                            if (response.IsSuccessStatusCode)
                            {
                                var json = await response.Content.ReadAsStringAsync();
                                // A plain substring test: the body must mention both field names.
                                // The JSON is not parsed here.
                                if (json.Contains("active_power_w") && json.Contains("smr_version"))
                                {
                                    return $"http://{testIP}/api/v1/data";
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            // Update progress bar thread-safe
                            System.Threading.Interlocked.Increment(ref completedTasks);
                            // BeginInvoke posts the progress update to the UI thread without
                            // making the probe wait. The check keeps Value from exceeding Maximum.
                            this.BeginInvoke((MethodInvoker)delegate
                            {
                                if (completedTasks <= _scanProgress.Maximum)
                                    _scanProgress.Value = completedTasks;
                            });
                        }
                        // Reached after a failed request or a body that did not match. The finally
                        // block has already counted the probe by then.
                        return null;
                    }));
                }

                // Waits for every probe, even after one has matched. WhenAll keeps the task order,
                // so when several hosts match, the lowest host number wins.
                var results = await Task.WhenAll(tasks);
                var finalResult = results.FirstOrDefault(r => r != null);

                // Hides the progress bar and sets the final status. InitializeApp then overwrites
                // the status text with its own result.
                this.Invoke((MethodInvoker)delegate
                {
                    _scanProgress.Visible = false;
                    if (string.IsNullOrEmpty(finalResult))
                    {
                        _lblStatus.Text = "Geen meter gevonden";
                        _lblStatus.ForeColor = Color.Red;
                    }
                    else
                    {
                        _lblStatus.Text = "Verbonden!";
                        _lblStatus.ForeColor = Color.ForestGreen;
                    }
                });

                return finalResult;
            }
        }
        /// <summary>
        /// Fills a 32x32 bitmap with the given colour and draws the power in kW on it in white,
        /// rounded to one decimal. Example: 1870 W gives 1.87, which rounds to 1.9. The decimal
        /// separator follows the current culture.
        /// </summary>
        private void UpdateTrayIcon(Color achtergrondKleur, int wattage)
        {
            // Zet watt om naar kW (bijv. 450W -> 0,5kW, 1250W -> 1,3kW)
            double kwValue = Math.Round(Math.Abs(wattage) / 1000.0, 1);
            string text = kwValue.ToString("0.0");

            using (Bitmap bmp = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // The fill colour is the only thing that separates usage (red) from injection
                // (green) in the tray, since the text is always a magnitude.
                g.Clear(achtergrondKleur);

                // Tekst tekenen in het icoon
                using (Font f = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel))
                using (Brush b = new SolidBrush(Color.White))
                {
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(text, f, b, new RectangleF(0, 0, 32, 32), sf);
                }

                // Het nieuwe icoon laden
                Icon newIcon = Icon.FromHandle(bmp.GetHicon());

                // Oude icoon-handle vrijgeven na het wisselen
                if (_trayIcon.Icon != null)
                {
                    // The new icon is assigned before the old handle is destroyed, so the tray
                    // never points at a freed icon. On the first call there is no old icon to
                    // free.
                    IntPtr oldHandle = _trayIcon.Icon.Handle;
                    _trayIcon.Icon = newIcon;
                    DestroyIcon(oldHandle);
                }
                else
                {
                    _trayIcon.Icon = newIcon;
                }

                // Shows the wattage passed in. Callers pass the magnitude, so injection also
                // appears as a positive number here.
                _trayIcon.Text = $"Huidig: {wattage} Watt";
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when one exists, then lets the base Form
            // dispose its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
