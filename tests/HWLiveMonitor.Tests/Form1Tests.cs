/*
 * Drives a Form1 through reflection on its private fields and async methods, with no real clicks.
 * The constructor resets the saved settings to the meter URL from the environment and a one-hour
 * refresh, and it writes a valid reading before any form starts. Each reading is written as JSON
 * to the readings file, then UpdateData is invoked and the message loop pumped until its task
 * ends. A modal dialog is answered by a timer that must be armed before the menu click that opens
 * it, because PerformClick blocks inside the dialog's modal loop. Tests run one at a time because
 * they share Settings.Default and the readings file.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using HWLiveMonitor.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HWLiveMonitor.Tests
{
    /// <summary>
    /// Drives Form1 as Program creates it, against the meter stand-in whose URL and readings file
    /// stubs/netns-run.sh exports.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Both are null when the variables are not set.
        /// </summary>
        private static readonly string MeterUrl = Environment.GetEnvironmentVariable("P1_METER_URL");
        private static readonly string ReadingsFile = Environment.GetEnvironmentVariable("P1_READINGS");
        private Form1 _form;
        /// <summary>
        /// Counts BalloonTipShown events of the tray icon since Start, so alert tests can compare
        /// totals after each reading.
        /// </summary>
        private int _balloons;

        public Form1Tests()
        {
            // Sets a fixed culture so that numbers in label text, such as 0.300 in the gas label,
            // don't depend on the machine's culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Reset followed by Save gives every test the same persisted settings, whatever an
            // earlier test saved.
            Settings.Default.Reset();
            Settings.Default.IpAddress = MeterUrl;
            Settings.Default.RefreshInterval = 3600000; // geen timer-tick tijdens een test
            Settings.Default.Save();
            WriteReading(1000);
        }

        public void Dispose()
        {
            // _form stays null when a test fails before calling Start.
            _form?.Close();
            _form?.Dispose();
        }

        private Form1 Start()
        {
            _form = new Form1();
            // Reading Handle creates the native window without showing the form.
            _ = _form.Handle;
            Field<NotifyIcon>("_trayIcon").BalloonTipShown += (s, e) => _balloons++;
            return _form;
        }

        private static void WriteReading(int watt, double gas = 1000, int peak = 2000, bool meter = true)
        {
            // With meter false the smr_version key is left out, which the scan test uses to make a
            // scan find no meter; for example WriteReading(-800) writes {"smr_version": 50,
            // "active_power_w": -800, "total_gas_m3": 1000, "montly_power_peak_w": 2000}.
            File.WriteAllText(ReadingsFile, (meter ? "{\"smr_version\": 50, " : "{")
                + $"\"active_power_w\": {watt}, \"total_gas_m3\": {gas.ToString(CultureInfo.InvariantCulture)}, \"montly_power_peak_w\": {peak}}}");
        }

        private void Read(int watt, double gas = 1000, int peak = 2000)
        {
            WriteReading(watt, gas, peak);
            Run("UpdateData");
        }

        /// <summary>Runs one of Form1's private async methods, pumping messages until it ends.</summary>
        private void Run(string method)
        {
            // Invoke returns the method's Task; DoEvents keeps pumping messages so that work
            // posted back to the UI thread can run, and the loop ends once the task has finished
            // in any way.
            var task = (Task)typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, null);
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        private T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);

        /// <summary>
        /// Searches the top-level menus and their direct drop-down items, with each menu placed
        /// ahead of its own items, and returns the first with exactly this text; deeper items are
        /// not searched and no match throws.
        /// </summary>
        private ToolStripMenuItem Item(string text) => Field<MenuStrip>("_mainMenu").Items.Cast<ToolStripMenuItem>()
            .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>().Prepend(m)).First(i => i.Text == text);

        /// <summary>Hands the next modal dialog to answer, from a timer that its modal loop runs.</summary>
        private static void OnDialog(Action<Form> answer)
        {
            // Ticks every 50 ms and does nothing until a modal form is open; its ticks are still
            // delivered while the dialog's own modal loop runs.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null) return;
                // The timer is disposed before answering so that the handler acts on one dialog
                // only.
                timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }

        /// <summary>
        /// Clicks a settings item, types input into its InputBox or cancels it for null, then reloads
        /// the settings from disk so that only what was saved remains.
        /// </summary>
        private void Answer(string item, string input)
        {
            OnDialog(d =>
            {
                // Null cancels through the dialog's CancelButton; other input needs exactly one
                // TextBox in the dialog, since Single throws otherwise.
                if (input == null) { d.CancelButton.PerformClick(); return; }
                d.Controls.OfType<TextBox>().Single().Text = input;
                d.AcceptButton.PerformClick();
            });
            Item(item).PerformClick();
            Settings.Default.Reload();
        }

        private static Color[] Pixels(Icon icon)
        {
            Bitmap bmp = icon.ToBitmap();
            // Flattens the bitmap row by row, so Assert.Equal compares two icons pixel by pixel
            // instead of by reference.
            return Enumerable.Range(0, bmp.Width * bmp.Height).Select(i => bmp.GetPixel(i % bmp.Width, i / bmp.Width)).ToArray();
        }

        [Fact]
        public void Start_ShowsMenusIconAndChart()
        {
            Start();
            var menus = Field<MenuStrip>("_mainMenu").Items.Cast<ToolStripMenuItem>().ToList();
            Assert.Equal(new[] { "Instellingen", "Over" }, menus.Select(m => m.Text));
            Assert.Equal(6, menus[0].DropDownItems.OfType<ToolStripMenuItem>().Count());
            Assert.Equal(Pixels(Resources.hwlivemonitor), Pixels(_form.Icon));
            Assert.Equal(new[] { "Verbruik", "Injectie" }, Field<Chart>("_liveChart").Series.Select(s => s.Name));
        }

        [Fact]
        public void Scan_StoresTheMeterUrl_OrReportsNoMeter()
        {
            // With no stored address, InitializeApp has to find the meter itself, and the test
            // expects it to save MeterUrl.
            Settings.Default.IpAddress = "";
            Settings.Default.Save();
            Start();
            Run("InitializeApp");
            Assert.Equal("Verbonden!", Field<Label>("_lblStatus").Text);
            Settings.Default.Reload();
            Assert.Equal(MeterUrl, Settings.Default.IpAddress);

            // A scan from the menu that finds nothing keeps the old address and resumes the updates.
            WriteReading(1000, meter: false);
            var timer = Field<System.Windows.Forms.Timer>("_updateTimer");
            string caption = null;
            OnDialog(d => { caption = d.Text; d.Close(); });
            Item("Netwerk scannen naar meter...").PerformClick();
            // Pumps messages for up to two minutes until the update timer is enabled again, which
            // the test expects once the scan is over.
            for (var end = DateTime.Now.AddMinutes(2); !timer.Enabled && DateTime.Now < end; Thread.Sleep(5)) Application.DoEvents();
            Assert.Equal("EvneVia - Scan", caption);
            Assert.Equal("Geen apparaat gevonden", Field<Label>("_lblStatus").Text);
            Assert.Equal((MeterUrl, true), (Settings.Default.IpAddress, timer.Enabled));
        }

        [Fact]
        public void Reading_ShowsUsageOrExport_AndAnErrorWhenUnreachable()
        {
            Start();
            var status = Field<Label>("_lblStatus");
            var series = Field<Chart>("_liveChart").Series;
            var tray = Field<NotifyIcon>("_trayIcon");

            Read(1234);
            Assert.Equal(("Verbruik: 1234 W", Color.Red), (status.Text, status.ForeColor));
            Assert.Equal((1234.0, 0.0), (series["Verbruik"].Points.Last().YValues[0], series["Injectie"].Points.Last().YValues[0]));
            Assert.Equal("Huidig: 1234 Watt", tray.Text);

            Read(-800);
            Assert.Equal(("Injectie: 800 W", Color.Green), (status.Text, status.ForeColor));
            Assert.Equal((0.0, -800.0), (series["Verbruik"].Points.Last().YValues[0], series["Injectie"].Points.Last().YValues[0]));
            Assert.Equal("Huidig: 800 Watt", tray.Text);

            // Changed in memory only; localhost port 1 is used so that the request fails.
            Settings.Default.IpAddress = "http://localhost:1/api/v1/data";
            Run("UpdateData");
            Assert.Equal("Fout bij ophalen data...", status.Text);
        }

        [Fact]
        public void Alerts_RaiseOncePerCrossing_AndRearmPastTheHysteresis()
        {
            Start();
            // Under the reset default thresholds, readings of 5000 W and -5000 W raise no balloon.
            Read(5000);
            Read(-5000);
            Assert.Equal(0, _balloons);

            Settings.Default.ThresholdVerbruik = 3000;
            Settings.Default.ThresholdInjectie = -2000;
            // Trace with thresholds 3000 and -2000: 3500 raises balloon 1; 3600 stays above and
            // raises none; 2900 is below 3000 but does not rearm, so 3500 raises none; 2700 rearms
            // and 3500 raises balloon 2. The injection side mirrors it: -2500 raises 3, -1900 does
            // not rearm, -1700 does, and -2500 raises 4.
            var readings = new[] { 3500, 3600, 2900, 3500, 2700, 3500, -2500, -2600, -1900, -2500, -1700, -2500 };
            var balloons = readings.Select(w => { Read(w); return _balloons; }).ToList();
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 3, 3, 3, 3, 3, 4 }, balloons);
        }

        [Fact]
        public void Gas_ShowsUseSinceTheFirstReading_AndTheHourlyAverage()
        {
            Start();
            var gas = Field<Label>("_lblGas");
            // The first reading is the baseline, so use is zero and no time has passed.
            Read(500, gas: 1234.5);
            Assert.Equal("Gas: 0.000m³ (0.0u) | Gem: 0.000m³/u", gas.Text);

            // Moving _startTime back 1.5 hours gives 1234.8 - 1234.5 = 0.300 m³ over 1.5 h, an
            // average of 0.300 / 1.5 = 0.200 m³/u.
            typeof(Form1).GetField("_startTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_form, DateTime.Now.AddHours(-1.5));
            Read(500, gas: 1234.8);
            Assert.Equal("Gas: 0.300m³ (1.5u) | Gem: 0.200m³/u", gas.Text);
        }

        [Fact]
        public void Peak_ShowsTheCapacityPeak_OrangeAbove2500W()
        {
            Start();
            var piek = Field<Label>("_lblPiek");
            // 2501 turns orange and 2500 stays black, so the colour changes only strictly above
            // 2500 W.
            Read(500, peak: 2501);
            Assert.Equal(("Cap.Piek: 2501W", Color.DarkOrange), (piek.Text, piek.ForeColor));
            Read(500, peak: 2500);
            Assert.Equal(("Cap.Piek: 2500W", Color.Black), (piek.Text, piek.ForeColor));
        }

        [Fact]
        public void SettingsDialogs_StoreAndSaveValidInput_AndIgnoreTheRest()
        {
            Start();
            var timer = Field<System.Windows.Forms.Timer>("_updateTimer");
            Answer("IP Adres instellen...", "http://meter.local/api/v1/data");
            // Cancelling keeps the address saved by the answer before it.
            Answer("IP Adres instellen...", null);
            Assert.Equal("http://meter.local/api/v1/data", Settings.Default.IpAddress);

            // Both 0 and non-numeric text are rejected, so the saved interval and the timer both
            // keep 3600000.
            Answer("Refreshtijd (ms) instellen...", "0");
            Answer("Refreshtijd (ms) instellen...", "snel");
            Assert.Equal((3600000, 3600000), (Settings.Default.RefreshInterval, timer.Interval));
            Answer("Refreshtijd (ms) instellen...", "5000");
            Assert.Equal((5000, 5000), (Settings.Default.RefreshInterval, timer.Interval));

            Answer("Waarschuwing Injectie (W)...", "-1500");
            Assert.Equal(-1500, Settings.Default.ThresholdInjectie);
            Answer("Waarschuwing Verbruik (W)...", "4000");
            Assert.Equal(4000, Settings.Default.ThresholdVerbruik);
        }

        [Fact]
        public void AlwaysOnTop_AppliesAndSavesTheChoice()
        {
            Start();
            Item("Altijd op voorgrond").PerformClick();
            Assert.True(_form.TopMost);
            Settings.Default.Reload();
            Assert.True(Settings.Default.AlwaysOnTop);

            // A new form from Start reads the saved choice, so TopMost is set again.
            _form.Dispose();
            Assert.True(Start().TopMost);
        }

        [Fact]
        public void AboutBox_ShowsLogoCompanyLinkAndDisclaimer_AndSluitenClosesIt()
        {
            Start();
            Form about = null;
            bool closedBySluiten = false;
            OnDialog(d =>
            {
                about = d;
                d.Controls.OfType<Button>().Single(b => b.Text == "Sluiten").PerformClick();
                // Checks that Sluiten hid the dialog before the explicit Close, which only makes
                // sure the modal loop ends.
                closedBySluiten = !d.Visible;
                d.Close();
            });
            Item("Over deze app...").PerformClick();

            Assert.True(closedBySluiten);

            Assert.Equal("Over HW Live Monitor", about.Text);
            Assert.NotNull(about.Controls.OfType<PictureBox>().Single().Image);
            Assert.Equal("EvneVia BV", about.Controls.OfType<Label>().Single(l => !(l is LinkLabel)).Text);
            Assert.Equal("www.evnevia.be", about.Controls.OfType<LinkLabel>().Single().Text);
            Assert.StartsWith("DISCLAIMER", about.Controls.OfType<TextBox>().Single().Text);
        }

        [Fact]
        public void TrayDoubleClick_RestoresAMinimizedWindow()
        {
            Start();
            _form.WindowState = FormWindowState.Minimized;
            _form.ShowInTaskbar = false;
            // NotifyIcon.OnMouseDoubleClick is protected, so it is invoked by reflection to raise
            // the double-click event.
            typeof(NotifyIcon).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Field<NotifyIcon>("_trayIcon"), new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
            Assert.Equal((FormWindowState.Normal, true), (_form.WindowState, _form.ShowInTaskbar));
        }

        [Fact]
        public void Chart_KeepsTheLast60Readings()
        {
            Start();
            // 61 readings with 0 to 60 W; keeping the last 60 drops the 0 W reading, so each
            // series holds 60 points and the first is 1.
            for (int watt = 0; watt <= 60; watt++) Read(watt);
            var series = Field<Chart>("_liveChart").Series;
            Assert.All(series, s => Assert.Equal(60, s.Points.Count));
            Assert.Equal(1, series["Verbruik"].Points[0].YValues[0]);
        }
    }
}
