using System.Threading;
using Crestron.RAD.Common.Enums;
using Newtonsoft.Json.Linq;
using TuyaMotorStandIn;
using Xunit;

namespace ExtensionDevice_SOLVADOR_Curtain.Tests
{
    // Each test has its own motor stand-in on its own loopback address.
    public class MotorTests
    {
        private const string Key = "0123456789abcdef";

        /// <summary>
        /// Every motor uses device id motor1 and Key, and answers on port 6668 of its address.
        /// </summary>
        private static TuyaMotor Motor(string address, int closed, bool limits) { return new TuyaMotor(address, "motor1", Key, closed, limits).Start(); }

        /// <summary>
        /// DriverHost.Start reads these settings as name and value pairs, two at a time.
        /// </summary>
        private static CurtainDriver Driver(string address) { return DriverHost.Start("MotorIp", address, "DeviceId", "motor1", "LocalKey", Key); }

        [Fact]
        public void StatusShowsPositionConnectionAndIconForEachMotorState()
        {
            // Three motors run at once so that changing MotorIp moves the driver through three
            // states: half closed with limits, fully closed, and half closed without limits.
            using (Motor("127.0.0.2", 50, true))
            using (Motor("127.0.0.3", 100, true))
            using (Motor("127.0.0.4", 50, false))
            using (CurtainDriver driver = Driver("127.0.0.2"))
            {
                Assert.Equal("50%", DriverHost.WaitFor(driver, "position", "50%"));
                // Read without waiting, because the position has already appeared.
                Assert.Equal("Online - local connection", driver.Properties["connection"]);
                Assert.Equal("icShadesOpenLeftRightToCenter", driver.Properties["tileIcon"]);
                driver.SetUserAttribute("MotorIp", "127.0.0.3");
                // The icon is set after the position in the same poll, so wait on the icon.
                Assert.Equal("icShadesClosed", DriverHost.WaitFor(driver, "tileIcon", "icShadesClosed"));
                Assert.Equal("Closed", driver.Properties["position"]);
                driver.SetUserAttribute("MotorIp", "127.0.0.4");
                Assert.Equal("Online - limits not set; service track", DriverHost.WaitFor(driver, "connection", "Online - limits not set; service track"));
                // Emptying any one of the three motor settings should bring back the prompt for
                // all three.
                driver.SetUserAttribute("DeviceId", "");
                Assert.Equal("Enter motor IP, device ID and local key", DriverHost.WaitFor(driver, "connection", "Enter motor IP, device ID and local key"));
            }
        }

        [Fact]
        public void MotorThatGoesAwayShowsOffline()
        {
            // Not in a using block, because the test disposes it midway to stop its listener.
            TuyaMotor motor = Motor("127.0.0.5", 50, true);
            using (CurtainDriver driver = Driver("127.0.0.5"))
            {
                Assert.Equal("Online - local connection", DriverHost.WaitFor(driver, "connection", "Online - local connection"));
                motor.Dispose();
                // Waits up to 15 seconds here rather than the default 10.
                Assert.Equal("Offline", DriverHost.WaitFor(driver, "connection", "Offline", 15));
            }
        }

        [Fact]
        public void MovementIsRefusedWhileTheLicenceIsRefusedAndStopStillReachesTheMotor()
        {
            using (TuyaMotor motor = Motor("127.0.0.6", 50, true))
            using (CurtainDriver driver = Driver("127.0.0.6"))
            {
                Assert.Equal("Online - local connection", DriverHost.WaitFor(driver, "connection", "Online - local connection"));
                Assert.Equal("Licence key required", DriverHost.WaitFor(driver, "licence", "Licence key required"));
                // 101 and abc are out of range or not a number, so they are checked beside the
                // real moves; every command must give Error.
                foreach (string command in new[] { "open", "close", "40", "toggle", "101", "abc" })
                    Assert.Equal(OperationResultCode.Error, driver.SendCommand(command).Code);
                driver.StopCurtain();
                Assert.Equal("Command sent - awaiting device status", DriverHost.WaitFor(driver, "result", "Command sent - awaiting device status"));
                // Polls the counter for up to 5000 ms, because the frame arrives asynchronously.
                Assert.True(SpinWait.SpinUntil(() => motor.Controls == 1, 5000));
                Assert.Equal(50, motor.Closed);
            }
        }

        [Fact]
        public void ControlFrameMovesTheMotorAndTheNextQueryReadsIt()
        {
            using (Motor("127.0.0.7", 50, true))
            {
                Tuya33Client client = new Tuya33Client();
                Assert.Null(client.Exchange("127.0.0.7", "motor1", Key, new JObject { ["2"] = 40 }));
                Assert.Equal(40, CurtainReading.Parse(client.Exchange("127.0.0.7", "motor1", Key)).Closed);
            }
        }

        [Fact]
        public void FeedbackShowsTheMoveUntilTheTargetIsSeenOrTimeRunsOut()
        {
            // Traced: after a move to 40 starts, the display shows "Setting 40%..." at 1000 ms and
            // still at 45. It shows "40%" once 40 is observed. A fresh move whose target is never
            // seen shows "Movement unconfirmed" at 120000 ms.
            CommandFeedback feedback = new CommandFeedback();
            feedback.Complete(feedback.Begin("40"), true, 0);
            Assert.Equal("Setting 40%...", feedback.Display(1000, "50%"));
            feedback.Observe(45, true);
            Assert.Equal("Setting 40%...", feedback.Display(2000, "45%"));
            feedback.Observe(40, true);
            Assert.Equal("40%", feedback.Display(3000, "40%"));
            feedback.Complete(feedback.Begin("40"), true, 0);
            Assert.Equal("Movement unconfirmed", feedback.Display(120000, "50%"));
        }

        [Fact]
        public void DisconnectStopsPollingAndConnectResumesIt()
        {
            using (TuyaMotor motor = Motor("127.0.0.8", 50, true))
            using (CurtainDriver driver = Driver("127.0.0.8"))
            {
                Assert.Equal("Online - local connection", DriverHost.WaitFor(driver, "connection", "Online - local connection"));
                driver.Disconnect();
                Assert.Equal("Disconnected", driver.Properties["connection"]);
                // This first sleep lets a query already under way when Disconnect ran arrive
                // before the count is taken. The next 3 seconds must then add no queries.
                Thread.Sleep(500);
                int queries = motor.Queries;
                Thread.Sleep(3000);
                Assert.Equal(queries, motor.Queries);
                // Connecting again must restart polling, so the connection property returns to
                // online.
                driver.Connect();
                Assert.Equal("Online - local connection", DriverHost.WaitFor(driver, "connection", "Online - local connection"));
            }
        }
    }
}
