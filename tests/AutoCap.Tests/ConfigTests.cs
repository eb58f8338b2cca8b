/*
 * Checks how CoreConfig writes and reads its XML, and how it handles older and incomplete files.
 * The round-trip test compares every public property except Thresholds by reflection, then checks
 * the single threshold field by field. The older-file test feeds hand-written XML and asserts how
 * old names and attributes map onto current properties. The last test expects any exception when a
 * required attribute is absent.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace NORMETO.AutoCap.Tests {
    /// <summary>CoreConfig's file rules.</summary>
    public class ConfigTests {
        /// <summary>
        /// Parses literal XML so tests can hand Deserialize documents that Serialize did not write.
        /// </summary>
        private static XmlDocument Xml(string text) {
            var doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        [Fact]
        public void SerializeThenDeserializeGivesBackEveryField() {
            var saved = new CoreConfig {
                MotorType = MotorTypes.AutoCapV1, MotorControlPort = "127.0.0.1:4001",
                MotorPolarityReversed = true, MotorRelayRolesReversed = true, MotorOutputPort = 2,
                MotorBrakingEnabled = true, SensorType = SensorTypes.Sim, SensorPort = "COM7",
                SensorEpsilon = 0.01m, ReadDelay = 0.45m, MaxStepRate = 250, ReadOnlySWR = true,
                MinPower = 12.5m, AlarmCount = 7, RadioType = RadioTypes.FLDigi, RadioHost = "radio",
                RadioPort = 7362, RadioLearningEnabled = false,
                Thresholds = new[] { new Threshold { SWR = 2.5m, Size = 30m, Effort = 0.5m, IsStep = true } },
            };
            var loaded = new CoreConfig();
            Assert.True(loaded.Deserialize(saved.Serialize()));
            // Thresholds holds Threshold objects, so it is checked field by field below instead of
            // by one Equal.
            foreach (var p in typeof(CoreConfig).GetProperties().Where(p => p.Name != "Thresholds")) {
                Assert.Equal(p.GetValue(saved), p.GetValue(loaded));
            }
            var t = Assert.Single(loaded.Thresholds);
            Assert.Equal(2.5m, t.SWR);
            Assert.Equal(30m, t.Size);
            Assert.Equal(0.5m, t.Effort);
            Assert.True(t.IsStep);
        }

        [Fact]
        public void AnOlderFileStillLoads() {
            var config = new CoreConfig();
            // Old shape: Threshold has Delay and no Effort, Motor has both Port and ControlPort,
            // types are ArduinoV1, and Radio has no learning attribute.
            config.Deserialize(Xml("<AutoCapCore><Thresholds><Threshold SWR=\"4\" Delay=\"0.5\" Size=\"9\" />"
                + "</Thresholds><Motor Type=\"ArduinoV1\" Port=\"COM3\" ControlPort=\"COM4\" Reverse=\"True\" />"
                + "<Sensor Type=\"ArduinoV1\" Port=\"COM5\" Delay=\"0.4\" MinPower=\"10\" />"
                + "<Radio Type=\"HRD\" Host=\"h\" Port=\"7809\" /></AutoCapCore>"));
            Assert.Equal(MotorTypes.AutoCapV1, config.MotorType);
            Assert.Equal(SensorTypes.AutoCapV1, config.SensorType);
            // COM3 comes from Port, not from ControlPort's COM4.
            Assert.Equal("COM3", config.MotorControlPort);
            var t = Assert.Single(config.Thresholds);
            // Delay's 0.5 becomes Size, overriding the file's Size of 9.
            Assert.Equal(0.5m, t.Size);
            Assert.Equal(1.0m, t.Effort);
            Assert.False(t.IsStep);
            Assert.True(config.RadioLearningEnabled);
        }

        [Fact]
        public void AMissingRequiredAttributeThrows() {
            // Sensor lacks MinPower here and Motor below lacks Port; either gap must throw rather
            // than take a default.
            Assert.ThrowsAny<Exception>(() => new CoreConfig().Deserialize(
                Xml("<AutoCapCore><Sensor Type=\"Sim\" Port=\"x\" Delay=\"0.3\" /></AutoCapCore>")));
            Assert.ThrowsAny<Exception>(() => new CoreConfig().Deserialize(
                Xml("<AutoCapCore><Motor Type=\"Sim\" ControlPort=\"x\" /></AutoCapCore>")));
        }
    }
}
