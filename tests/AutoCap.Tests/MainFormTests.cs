/*
 * Runs MainForm as Program builds it, against a settings folder under the temp path. The
 * constructor points XDG_CONFIG_HOME there and creates the profile folders, so ConfigFilePath and
 * UserProfileFolder resolve inside it. The tests cover loading at construction and saving on
 * close, falling back to defaults on a bad value, profiles saved and loaded by path, and the
 * start, hint and stop handlers with the simulator. The handlers and the timer tick are called
 * directly instead of through UI events.
 */
using System;
using System.IO;
using Xunit;

namespace NORMETO.AutoCap.Tests {
    /// <summary>The main window as Program builds it, with its settings in a folder of the test.</summary>
    public class MainFormTests {
        public MainFormTests() {
            // Platform's folders are under ApplicationData, which Mono takes from XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "AutoCap.Tests"));
            Platform.CreateProfileFolders();
        }

        [Fact]
        public void StartLoadsTheSavedSettingsAndClosingSavesThem() {
            var saved = new CoreConfig {
                SensorType = SensorTypes.Sim, MotorType = MotorTypes.Sim, RadioType = RadioTypes.Sim,
            };
            // A new CoreConfig already has a first threshold to change.
            saved.Thresholds[0].SWR = 7.5m;
            // Written where the next MainForm is expected to read it at construction.
            saved.Serialize().Save(Platform.ConfigFilePath);
            using (var form = new MainForm()) {
                Assert.Equal(SensorTypes.Sim, form.Core.Config.SensorType);
                Assert.Equal(MotorTypes.Sim, form.Core.Config.MotorType);
                Assert.Equal(RadioTypes.Sim, form.Core.Config.RadioType);
                Assert.Equal(7.5m, form.Core.Config.Thresholds[0].SWR);
                form.Show();
                // Set after Show and before Close, so the next form can only see 9 if closing
                // saves it.
                form.Core.Config.MinPower = 9m;
                form.Close();
            }
            using (var form = new MainForm()) {
                Assert.Equal(9m, form.Core.Config.MinPower);
            }

            // A MinPower that does not parse rejects the whole file: the next form reports
            // "defaults kept" and reverts every setting, not only MinPower.
            File.WriteAllText(Platform.ConfigFilePath, File.ReadAllText(Platform.ConfigFilePath)
                .Replace("MinPower=\"9\"", "MinPower=\"nine\""));
            using (var form = new MainForm()) {
                Assert.Contains("defaults kept", form.lblStatus.Text);
                Assert.Equal(MotorTypes.RS232, form.Core.Config.MotorType);
                // RS232 and SWR 6 are the defaults expected in place of the saved Sim and 7.5.
                Assert.Equal(6m, form.Core.Config.Thresholds[0].SWR);
            }
        }

        [Fact]
        public void ProfileSavedUnderOneNameLoadsBack() {
            using (var form = new MainForm()) {
                var path = Path.Combine(Platform.UserProfileFolder, "Test profile.xml");
                form.Core.Config.SensorPort = "127.0.0.1:4001";
                // Profiles are saved and loaded by full path, so a file name with spaces works.
                form.SaveProfile(path);
                form.Core.Config.SensorPort = "COM3";
                form.LoadProfile(path);
                Assert.Equal("127.0.0.1:4001", form.Core.Config.SensorPort);

                // A missing profile is reported in the status text, not thrown.
                form.LoadProfile(Path.Combine(Platform.UserProfileFolder, "missing.xml"));
                Assert.Contains("not loaded", form.lblStatus.Text);
            }
        }

        [Fact]
        public void StartAndStopWithTheSimulatorShowReadingsAndErrors() {
            using (var form = new MainForm())
            using (SimulatorTests.SimCore()) {
                var config = form.Core.Config;
                config.SensorType = SensorTypes.Sim;
                config.MotorType = MotorTypes.Sim;
                config.RadioType = RadioTypes.Sim;
                form.btnStart_Click(null, EventArgs.Empty);
                Assert.Equal("Running", form.lblStatus.Text);
                Assert.NotNull(form.m_SimulatorControls);
                Assert.True(Peer.Until(() => form.Core.Data != null));
                form.numHint.Value = -2m;
                form.btnSetHint_Click(null, EventArgs.Empty);
                // Ticking by hand refreshes the readout with the new hint without waiting for the
                // timer.
                form.m_Timer_Tick(null, EventArgs.Empty);
                Assert.Matches(@"SWR: \d+\.\d\d", form.lblReadout.Text);
                // 14200000 is the carrier that SimCore sets.
                Assert.Contains("Frequency: 14200000", form.lblReadout.Text);
                Assert.Contains("Hint: -2", form.lblReadout.Text);

                // Start again while running: the tuner restarts and readings come again.
                form.btnStart_Click(null, EventArgs.Empty);
                Assert.Equal("Running", form.lblStatus.Text);
                Assert.True(Peer.Until(() => form.Core.Data != null));

                form.btnStop_Click(null, EventArgs.Empty);
                // Stop removes the simulator controls that starting with simulated types created.
                Assert.Null(form.m_SimulatorControls);
                config.SensorType = SensorTypes.LP100A;
                config.SensorPort = "COM99";
                form.btnStart_Click(null, EventArgs.Empty);
                // With a port that does not exist, start fails and the status names the port
                // instead of Running.
                Assert.Contains("COM99", form.lblStatus.Text);
            }
        }
    }
}
