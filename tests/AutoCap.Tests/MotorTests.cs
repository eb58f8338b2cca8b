/*
 * Plays the AutoCap V1 motor board over TCP, once through Core and once with AutoCapMotorV1 alone.
 * The Core test expects exact commands, each carrying output port 2: on start it brakes, stops and
 * asks for the version. Later config changes take effect on the next command, or at once for
 * braking. The second test checks that a POS reply raises PositionUpdate with its signed position.
 */
using System.Net;
using Xunit;

namespace NORMETO.AutoCap.Tests {
    /// <summary>The AutoCap V1 motor as Core drives it, with the test as the board.</summary>
    public class MotorTests {
        [Fact]
        public void CoreDrivesTheAutoCapV1MotorOverTcp() {
            using (var peer = new Peer())
            using (var core = SimulatorTests.SimCore()) {
                core.Automatic = false;
                core.Config.MotorType = MotorTypes.AutoCapV1;
                core.Config.MotorControlPort = peer.Endpoint;
                core.Config.MotorOutputPort = 2;
                core.Config.MotorBrakingEnabled = true;
                core.Start();
                // Expect consumes text in order, so start must send brake on, stop, then the
                // version query, in that order.
                peer.Expect("#BRAKE=2,1;");
                peer.Expect("#MOVE=2,0;");
                peer.Expect("#VERSION;");
                peer.Send("#VERSION=V1 board;");
                Assert.True(Peer.Until(() => core.MotorVersion == "V1 board"));

                core.Step(0.5m, 20m);
                peer.Expect("#STEP=2,0.5,20;");
                // Effort returns to 0 after a step or pulse although the board never replies.
                Assert.True(Peer.Until(() => core.MotorEffort == 0m));
                core.Pulse(-1m, 0.25m);
                peer.Expect("#PULSE=2,-1,0.25;");
                Assert.True(Peer.Until(() => core.MotorEffort == 0m));
                core.Move(0.5m);
                peer.Expect("#MOVE=2,0.5;");
                core.Move(0m);
                peer.Expect("#MOVE=2,0;");

                core.Config.MotorPolarityReversed = true;
                core.Pulse(1m, 0.1m);
                // With polarity reversed, a pulse of +1 goes out as -1.
                peer.Expect("#PULSE=2,-1,0.1;");
                core.Config.MotorBrakingEnabled = false;
                // Clearing braking sends a brake-off command with no other call.
                peer.Expect("#BRAKE=2,0;");
            }
        }

        [Fact]
        public void PositionReplyRaisesPositionUpdate() {
            using (var peer = new Peer()) {
                IPEndPoint ep;
                Assert.True(PortUtils.TryParse(peer.Endpoint, out ep));
                using (var motor = new AutoCapMotorV1(ep) { OutputPort = 3 }) {
                    long? position = null;
                    motor.PositionUpdate += (s, e) => position = e.Position;
                    motor.Start();
                    Assert.True(motor.QueryPosition());
                    peer.Expect("#POS=3;");
                    // The reply carries an "#OK:" prefix and a negative value, and the sign must
                    // survive parsing.
                    peer.Send("#OK:POS=-42;");
                    Assert.True(Peer.Until(() => position == -42));
                }
            }
        }
    }
}
