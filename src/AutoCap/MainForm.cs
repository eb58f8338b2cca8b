/*
 * Hosts one Core for the user. Its CoreConfig is loaded from the platform config file at
 * construction, edited in a property grid, saved back on closing and exchanged with profile files.
 * Start and Stop run the Core and, when any device is simulated, open and close a window of
 * simulator controls. Manual buttons and number boxes pass motor commands and the frequency hint
 * to Core, and a 250 ms timer redraws the readout from Core's current values. Failures are shown
 * in the status label instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace NORMETO.AutoCap {
    /// <summary>
    /// Main window: the settings of one Core in a property grid, Start/Stop, manual motor
    /// control, the frequency hint and a readout refreshed by a timer.
    /// </summary>
    public class MainForm : Form {
        internal SimulatorControls m_SimulatorControls;

        internal Core Core { get; private set; }

        public MainForm() {
            this.InitializeComponent();
            this.Text = Platform.VersionString;
            this.Core = new Core();
            // A missing file keeps the defaults silently; an unreadable one keeps them too but
            // says why in the status label.
            if (File.Exists(Platform.ConfigFilePath)) {
                try {
                    LoadConfig(this.Core.Config, Platform.ConfigFilePath);
                } catch (Exception ex) {
                    this.Report("Settings not loaded, defaults kept: " + ex.Message);
                }
            }
            // The grid is bound after loading, so it shows the loaded values from the start.
            this.propertyGrid.SelectedObject = this.Core.Config;
        }

        /// <summary>
        /// The file is read into a scratch config first, so one that fails to load leaves the
        /// given config as it was.
        /// </summary>
        private static void LoadConfig(CoreConfig config, string path) {
            var doc = new XmlDocument();
            doc.Load(path);
            // This throwaway deserialization throws on a bad file before the real config is
            // touched, and the same document is then applied for real.
            new CoreConfig().Deserialize(doc);
            config.Deserialize(doc);
        }

        private void Report(string message) {
            this.lblStatus.Text = message;
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // The Core is stopped before saving, and the config is written on every close,
            // overwriting the file that the constructor read.
            this.StopCore();
            this.Core.Config.Serialize().Save(Platform.ConfigFilePath);
            base.OnFormClosing(e);
        }

        internal void btnStart_Click(object sender, EventArgs e) {
            try {
                this.Core.Start();
            } catch (ApplicationException ex) {
                this.Report(ex.Message);
                return;
            }
            this.Report("Running");
            var config = this.Core.Config;
            // The simulator window opens once per run, when any of sensor, motor or radio is
            // simulated, and this form owns it.
            if (this.m_SimulatorControls == null && (config.SensorType == SensorTypes.Sim
                || config.MotorType == MotorTypes.Sim || config.RadioType == RadioTypes.Sim)) {
                // AutoSize: Mono makes this window's client area shorter than its controls.
                this.m_SimulatorControls = new SimulatorControls(TestHardware.Instance) { AutoSize = true };
                this.m_SimulatorControls.Show(this);
            }
        }

        internal void btnStop_Click(object sender, EventArgs e) {
            this.StopCore();
            this.Report("Stopped");
        }

        private void StopCore() {
            this.Core.Stop();
            // Clearing the field lets the next Start open a new simulator window.
            if (this.m_SimulatorControls != null) {
                this.m_SimulatorControls.Close();
                this.m_SimulatorControls = null;
            }
        }

        private void btnSaveProfile_Click(object sender, EventArgs e) {
            using (var dialog = new SaveFileDialog { InitialDirectory = Platform.UserProfileFolder, Filter = ProfileFilter }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    this.SaveProfile(dialog.FileName);
                }
            }
        }

        internal void SaveProfile(string path) {
            this.Core.Config.Serialize().Save(path);
        }

        private void btnLoadProfile_Click(object sender, EventArgs e) {
            using (var dialog = new OpenFileDialog { InitialDirectory = Platform.UserProfileFolder, Filter = ProfileFilter }) {
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    this.LoadProfile(dialog.FileName);
                }
            }
        }

        internal void LoadProfile(string path) {
            try {
                LoadConfig(this.Core.Config, path);
                this.Report("Profile loaded: " + path);
            } catch (Exception ex) {
                this.Report("Profile not loaded: " + ex.Message);
            }
            // The grid is refreshed even after a failure, in which case LoadConfig left the config
            // unchanged.
            this.propertyGrid.Refresh();
        }

        private void cbAutomatic_CheckedChanged(object sender, EventArgs e) {
            this.Core.Automatic = this.cbAutomatic.Checked;
        }

        private void btnPulse_Click(object sender, EventArgs e) {
            // Unlike the hold buttons, this passes the effort's sign through unchanged.
            this.Core.Pulse(this.numEffort.Value, this.numSeconds.Value);
        }

        private void btnStep_Click(object sender, EventArgs e) {
            this.Core.Step(this.numEffort.Value, this.numSteps.Value);
        }

        private void btnDown_MouseDown(object sender, MouseEventArgs e) {
            // Math.Abs makes the button choose the direction, not the sign in numEffort. With -0.4
            // entered, Down sends -0.4 and Up sends +0.4, and releasing either button sends
            // Move(0).
            this.Core.Move(-Math.Abs(this.numEffort.Value));
        }

        private void btnUp_MouseDown(object sender, MouseEventArgs e) {
            this.Core.Move(Math.Abs(this.numEffort.Value));
        }

        private void btnMove_MouseUp(object sender, MouseEventArgs e) {
            this.Core.Move(0);
        }

        internal void btnSetHint_Click(object sender, EventArgs e) {
            // numHint has no decimal places and a range of -3..3, so the cast loses nothing.
            this.Core.FrequencyHint = (int)this.numHint.Value;
        }

        internal void m_Timer_Tick(object sender, EventArgs e) {
            var data = this.Core.Data;
            // This runs every 250 ms on the UI thread. With no sensor data yet, both SWR and power
            // show "-", and power also shows "-" when the data carries none.
            this.lblReadout.Text = string.Format(
                "SWR: {0}   Power: {1} W\nFrequency: {2}   Tuned: {3}\nMotor effort: {4}   Hint: {5}\n"
                + "Sensor: {6}\nMotor: {7}\nRadio: {8}",
                data == null ? "-" : data.SWR.ToString("0.00"),
                data == null || data.Power == null ? "-" : data.Power.Value.ToString("0.#"),
                this.Core.Frequency, this.Core.TunedFrequency, this.Core.MotorEffort,
                this.Core.FrequencyHint, this.Core.SensorVersion, this.Core.MotorVersion,
                this.Core.RadioVersion);
        }

        private const string ProfileFilter = "AutoCap profiles (*.xml)|*.xml|All files (*.*)|*.*";

        #region Layout

        private static NumericUpDown NewNumber(int x, int y, decimal min, decimal max,
            decimal value, decimal increment, int decimals)
        {
            var number = new NumericUpDown {
                Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(70, 20),
                DecimalPlaces = decimals, Increment = increment, Minimum = min, Maximum = max,
            };
            // Value is assigned after the initializer has set Minimum and Maximum, so it is
            // checked against the given range and not the default 0..100, where -1 would throw.
            number.Value = value;
            return number;
        }

        private static Button NewButton(string text, int x, int y, EventHandler click) {
            var button = new Button {
                Text = text, Location = new System.Drawing.Point(x, y),
                Size = new System.Drawing.Size(100, 23),
            };
            // Hold buttons pass null and attach MouseDown and MouseUp themselves.
            if (click != null) {
                button.Click += click;
            }
            return button;
        }

        private static Label NewLabel(string text, int x, int y) {
            return new Label { Text = text, Location = new System.Drawing.Point(x, y), AutoSize = true };
        }

        /// <summary>
        /// Placing the timer in components ties its disposal to the form's Dispose.
        /// </summary>
        private void InitializeComponent() {
            this.components = new Container();
            this.ClientSize = new System.Drawing.Size(640, 490);
            this.propertyGrid = new PropertyGrid {
                Location = new System.Drawing.Point(8, 8), Size = new System.Drawing.Size(330, 450),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
            };
            this.cbAutomatic = new CheckBox {
                Text = "Automatic", Checked = true, Location = new System.Drawing.Point(350, 68), AutoSize = true,
            };
            this.cbAutomatic.CheckedChanged += this.cbAutomatic_CheckedChanged;
            this.numEffort = NewNumber(450, 100, -1m, 1m, 1m, 0.05m, 2);
            this.numSeconds = NewNumber(450, 126, 0.01m, 60m, 0.25m, 0.05m, 2);
            this.numSteps = NewNumber(450, 152, 1m, 100000m, 10m, 1m, 0);
            this.numHint = NewNumber(450, 244, -3m, 3m, 0m, 1m, 0);
            var btnDown = NewButton("Down (hold)", 350, 186, null);
            btnDown.MouseDown += this.btnDown_MouseDown;
            btnDown.MouseUp += this.btnMove_MouseUp;
            var btnUp = NewButton("Up (hold)", 456, 186, null);
            btnUp.MouseDown += this.btnUp_MouseDown;
            btnUp.MouseUp += this.btnMove_MouseUp;
            this.lblReadout = NewLabel("", 350, 290);
            this.lblStatus = NewLabel("Stopped", 8, 466);
            this.lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.m_Timer = new Timer(this.components) { Interval = 250, Enabled = true };
            this.m_Timer.Tick += this.m_Timer_Tick;
            this.Controls.AddRange(new Control[] {
                this.propertyGrid,
                NewButton("Start", 350, 8, this.btnStart_Click),
                NewButton("Stop", 456, 8, this.btnStop_Click),
                NewButton("Save profile...", 350, 38, this.btnSaveProfile_Click),
                NewButton("Load profile...", 456, 38, this.btnLoadProfile_Click),
                this.cbAutomatic,
                NewLabel("Effort (-1..+1)", 350, 102), this.numEffort,
                NewLabel("Seconds", 350, 128), this.numSeconds,
                NewButton("Pulse", 526, 125, this.btnPulse_Click),
                NewLabel("Steps", 350, 154), this.numSteps,
                NewButton("Step", 526, 151, this.btnStep_Click),
                btnDown, btnUp,
                NewLabel("Frequency hint", 350, 246), this.numHint,
                NewButton("Set hint", 526, 243, this.btnSetHint_Click),
                this.lblReadout, this.lblStatus,
            });
            this.Name = "MainForm";
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        private IContainer components;
        private PropertyGrid propertyGrid;
        private CheckBox cbAutomatic;
        private NumericUpDown numEffort;
        private NumericUpDown numSeconds;
        private NumericUpDown numSteps;
        internal NumericUpDown numHint;
        private Timer m_Timer;
        internal Label lblReadout;
        internal Label lblStatus;
    }
}
