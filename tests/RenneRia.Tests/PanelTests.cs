/*
 * Checks one path per panel type end to end. Lines written to a panel's Port must become simulator
 * code strings or (name, value) events, and values pushed in through sim.Reports or CommandBridge
 * must come back out as lines in Port.Received. Recorder wraps a static event with its subscribe
 * and unsubscribe actions and collects the values raised into Seen. Several tests set
 * Settings.Default calibration values before building the panel, because the handlers read that
 * shared state when mapping raw axis values. sim.Runs selects the simulator version, which decides
 * whether a press is sent as code or as an event.
 */
using System;
using System.Linq;
using RenneRia.DeviceHandler.Class;
using RenneRia.Properties;
using RenneRia.X_Plane;
using Xunit;
using static RenneRia.Tests.PseudoTerminal;

namespace RenneRia.Tests
{
    /// <summary>
    /// Each panel's line reaches the simulator through its handler, and the simulator's
    /// values reach the panel.
    /// </summary>
    public class PanelTests
    {
        [Fact]
        public void EltSwitchAndSimulatorState()
        {
            using var sim = new Simulator();
            using var elt = new Recorder<int>(h => CommandBridge.ELTState += h, h => CommandBridge.ELTState -= h);
            using var panel = new Panel("ELT", "DED3", d => new ELT_STD_MSFS(d, null));
            // Under 2024 the ELT switch is expected as calculator code, not as an event.
            sim.Runs("2024");

            panel.Port.WriteLine("{\"Status\":\"On\"}");
            Assert.True(WaitUntil(() => sim.Code.Contains("1 (>B:SAFETY_ELT_1_ON)")));

            sim.Reports(5, 1);
            // Request 5 set to 1 both drives the panel's indicator command and raises ELTState
            // with 1.
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"command\":[1,1,150,0]}")));
            Assert.Contains(1, elt.Seen);
        }

        [Fact]
        public void HobbsMeterRunsWithTheEngine()
        {
            using var sim = new Simulator();
            using var panel = new Panel("HBM", "DED4", d => new HBM_STD(d, null));
            // Clearing after connect ensures the On line below comes from the engine report.
            panel.Port.Clear();

            // Request 3 is the engine state that turns the meter on or off.
            sim.Reports(3, 1);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"Hobbs\":\"On\"}")));

            // Unpausing with the engine off keeps the meter off.
            sim.Reports(3, 0);
            // With the engine reported off, a pause and unpause must produce Off and never On.
            sim.Pauses(true);
            panel.Port.Clear();
            sim.Pauses(false);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"Hobbs\":\"Off\"}")));
            Assert.DoesNotContain("On", panel.Port.Received);

            // After a reconnect each engine change reaches the meter once.
            panel.Device.HandleDisconnect();
            // The handler is reconnected to the same pseudo-terminal path, and the Acquire line
            // confirms the new connection before the port is cleared.
            panel.Device.UpdateCOMPort(panel.Port.SlavePath);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("Acquire")));
            panel.Port.Clear();
            sim.Reports(3, 1);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"Hobbs\":\"On\"}")));
            // Split gives one more piece than the number of matches, so one On yields 2 pieces.
            // The wait over the shorter 500 limit must never see a second On, meaning the
            // reconnect did not double the subscription.
            Assert.False(WaitUntil(() => panel.Port.Received.Split("On").Length > 2, 500));
        }

        [Fact]
        public void ParkingBrakeLineReachesTheSimulator()
        {
            using var sim = new Simulator();
            using var panel = new Panel("PBK", "DEC3", d => new PBK_PUL(d, null));
            sim.Runs("2024");

            // Under 2024 the parking brake goes out as code. After Runs("2020") the same panel
            // sends an Off press as the parking_brake event with 0.
            panel.Port.WriteLine("{\"ButtonName\":\"PARKING_BRAKE\",\"ButtonState\":\"On\"}");
            Assert.True(WaitUntil(() => sim.Code.Contains("1 (>B:LANDING_GEAR_PARKINGBRAKE_Set)")));

            sim.Runs("2020");
            panel.Port.WriteLine("{\"ButtonName\":\"PARKING_BRAKE\",\"ButtonState\":\"Off\"}");
            Assert.True(WaitUntil(() => sim.Events.Contains(("parking_brake", 0u))));
        }

        [Fact]
        public void FuelSelectorBothSetsTheTankAndTicksTheChecklist()
        {
            using var sim = new Simulator();
            using var checklist = new Recorder<string>(h => CommandBridge.ChecklistCommand += h, h => CommandBridge.ChecklistCommand -= h);
            using var panel = new Panel("FTS", "DEC4", d => new FTS_STD(d, null));
            sim.Runs("2024");

            // Selecting Both both sets the tank through code and raises a ChecklistCommand naming
            // the checklist item.
            panel.Port.WriteLine("{\"Selected\":\"Both\"}");
            Assert.True(WaitUntil(() => sim.Code.Contains("1 (>B:FUEL_SELECTOR_1_SET)")));
            Assert.Contains("CHECKLIST:SET:Fuel Selector", checklist.Seen);
        }

        [Fact]
        public void ThrottleAndMixtureLevers()
        {
            // Uncalibrated levers are the case under test, so the shared settings are zeroed
            // first.
            Settings.Default.ThrottleMin = Settings.Default.ThrottleMax = 0;
            Settings.Default.MixtureMin = Settings.Default.MixtureMax = 0;
            using var sim = new Simulator();
            using var panel = new Panel("THR", "DEC7", d => new THR_VER(d, null));

            panel.Port.WriteLine("{\"Y\":\"0\",\"X\":\"4096\"}");
            // Uncalibrated, raw Y 0 gives full throttle (16383) and raw X 4096 gives the mixture's
            // -16383 end.
            Assert.True(WaitUntil(() => sim.Events.Contains(("throttle", 16383u)) && sim.Events.Contains(("mix", unchecked((uint)-16383)))));
        }

        [Fact]
        public void SwitchPanelButtonAndDimmer()
        {
            using var sim = new Simulator();
            using var panel = new Panel("SWP", "DECD", d => new SWP_172(d, null));
            sim.Runs("2024");
            panel.Port.Clear();

            panel.Port.WriteLine("{\"ButtonName\":\"B5\",\"ButtonState\":\"On\"}");
            // The B5 press under 2024 is sent as code with value 0.
            Assert.True(WaitUntil(() => sim.Code.Contains("0 (>B:FUEL_PUMP_1_ON)")));

            panel.Port.WriteLine("{\"X\":\"4095\"}");
            // A full-scale dimmer (X 4095) is sent to the simulator as 100, and the value 100.0 is
            // echoed back to the panel.
            Assert.True(WaitUntil(() => sim.Code.Contains("100 (>B:LIGHTING_PEDESTRAL_1_Set)")));
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("[100.0]")));
        }

        [Fact]
        public void TrimWheelMovesTheTrimAndTheIndicatorFollowsTheSimulator()
        {
            using var sim = new Simulator();
            using var panel = new Panel("TRW", "DECF", d => new TRW_IND(d, null));
            panel.Port.Clear();

            panel.Port.WriteLine("{\"Direction\":\"Up\"}");
            // Only the code's ending is checked, because the trim value before it depends on the
            // state the handler tracks.
            Assert.True(WaitUntil(() => sim.Code.Any(c => c.EndsWith(" (>K:ELEVATOR_TRIM_SET)"))));

            // The recorders attach after the trim steps so that they see only the reports below.
            using var airspeed = new Recorder<float>(h => WASim.Instance.OnAirspeedChanged += h, h => WASim.Instance.OnAirspeedChanged -= h);
            using var bank = new Recorder<float>(h => WASim.Instance.OnAttitudeBankChanged += h, h => WASim.Instance.OnAttitudeBankChanged -= h);
            sim.Reports(1, 0);
            // A report of 0 on request 1 moves the indicator to target 855.
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"TargetValue\":855}")));

            // The trim indicator is request 1; airspeed and bank are requests 74 and 77.
            sim.Reports(74, 95f);
            // These checks run without WaitUntil, so each event must already have been raised
            // exactly once when Reports returns.
            sim.Reports(77, 0.5f);
            Assert.Equal(new[] { 95f }, airspeed.Seen);
            Assert.Equal(new[] { 0.5f }, bank.Seen);
        }

        [Fact]
        public void AudioPanelMicSelector()
        {
            using var sim = new Simulator();
            using var panel = new Panel("ADP", "DED6", d => new G1T_ADP(d, null));

            panel.Port.WriteLine("{\"ButtonName\":\"COM1_MIC_SW\",\"ButtonState\":\"On\"}");
            // COM1 mic goes out as a K: event with 0, while COM3 uses a B: toggle instead.
            Assert.True(WaitUntil(() => sim.Code.Contains("0 (>K:PILOT_TRANSMITTER_SET)")));

            panel.Port.WriteLine("{\"ButtonName\":\"COM3_MIC_SW\",\"ButtonState\":\"On\"}");
            Assert.True(WaitUntil(() => sim.Code.Contains("1 (>B:AS1000_COM_3_MIC_MIDCOM_TOGGLE)")));
        }

        [Fact]
        public void G1000BezelVolumeKnob()
        {
            // The display swap value is zeroed so that the bezel is read in its unswapped PFD
            // role.
            Settings.Default.XFDSwapValue = 0;
            using var sim = new Simulator();
            using var panel = new Panel("PFD", "DED5", d => new G1T_XFD(d, null, DisplayRole.PFD));

            // Two Right turns are sent before the PFD volume increment is expected.
            panel.Port.WriteLine("{\"ButtonName\":\"NAV_VOL\",\"ButtonState\":\"Right\"}");
            panel.Port.WriteLine("{\"ButtonName\":\"NAV_VOL\",\"ButtonState\":\"Right\"}");
            Assert.True(WaitUntil(() => sim.Code.Contains("(>H:AS1000_PFD_VOL_1_INC)")));
        }

        [Fact]
        public void RudderToeBrake()
        {
            // The right toe brake is calibrated over 0 to 4095 with brake swap off, so X 4095 must
            // map to the full right_brake value 16383.
            Settings.Default.RightMin = 0;
            Settings.Default.RightMax = 4095;
            Settings.Default.SwapBreakValue = 0;
            using var sim = new Simulator();
            using var panel = new Panel("RUD", "DECC", d => new RUD_STD(d, null));

            panel.Port.WriteLine("{\"X\":\"4095\"}");
            Assert.True(WaitUntil(() => sim.Events.Contains(("right_brake", 16383u))));
        }

        [Fact]
        public void YokeRollAndPushToTalkSkip()
        {
            // In-flight calibration centres roll at 2048 over 0 to 4095, so raw 4095 is full right
            // roll (16383).
            Settings.Default.IsInFlightCalibrated = true;
            Settings.Default.CenterRoll = 2048;
            Settings.Default.RollLeftRaw = 0;
            Settings.Default.RollRightRaw = 4095;
            using var sim = new Simulator();
            using var skip = new Recorder<string>(h => CommandBridge.SkipPanelCheckBox += h, h => CommandBridge.SkipPanelCheckBox -= h);
            using var panel = new Panel("YOK", "DECB", d => new YOK_STD(d, null));

            panel.Port.WriteLine("{\"X\":\"4095\"}");
            Assert.True(WaitUntil(() => sim.Events.Contains(("roll", 16383u))));

            panel.Port.WriteLine("{\"ButtonName\":\"PushtoTalk\",\"ButtonState\":\"On\"}");
            // The push-to-talk press raises SkipPanelCheckBox with Skip rather than sending
            // anything to the simulator.
            Assert.True(WaitUntil(() => skip.Seen.Contains("Skip")));
        }

        [Fact]
        public void FlapsLeverAndIndicator()
        {
            // Zeroed flap positions make the Ten detent send flp 4095.
            Settings.Default.Flap10Position = Settings.Default.Flap20Position = 0;
            using var sim = new Simulator();
            using var panel = new Panel("FLP", "DED0", d => new FLP_STD(d, null));
            panel.Port.Clear();

            panel.Port.WriteLine("{\"Position\":\"Ten\"}");
            Assert.True(WaitUntil(() => sim.Events.Contains(("flp", 4095u))));

            // FlapStateChecker pushes a flap state of 1, which reaches the indicator as data
            // 715.0.
            CommandBridge.FlapStateChecker(1f);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"data\":715.0}")));
        }

        [Fact]
        public void InstrumentPanelAltimeterKnob()
        {
            using var sim = new Simulator();
            using var panel = new Panel("MIP", "DED7", d => new MIP_172D(d, null));

            panel.Port.WriteLine("{\"ButtonName\":\"ALTEN\",\"ButtonState\":\"Left\"}");
            // A Left turn of the altimeter knob goes out as a Kohlsman increment with value 2.
            Assert.True(WaitUntil(() => sim.Code.Contains("2 (>K:KOHLSMAN_INC)")));
        }

        [Fact]
        public void CompassFollowsTheSimulatorAndReportsItsHeading()
        {
            using var sim = new Simulator();
            using var heading = new Recorder<float>(h => CommandBridge.CompassHeading += h, h => CommandBridge.CompassHeading -= h);
            using var panel = new Panel("CMP", "DED8", d => new CMP_STD(d, null));
            // On connect the compass receives an AVIONICS value of 100.0 before any report, and
            // the port is cleared afterwards so the MOVE check counts only the request 51 report.
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"AVIONICS\":100.0}")));
            panel.Port.Clear();

            sim.Reports(51, 90);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("\"MOVE\":")));

            // A heading line is passed on to CompassHeading as given. An angle line of 256 is
            // passed on as 179.5.
            panel.Port.WriteLine("{\"heading\":180}");
            Assert.True(WaitUntil(() => heading.Seen.Contains(180f)));

            panel.Port.WriteLine("{\"angle\":256}");
            Assert.True(WaitUntil(() => heading.Seen.Contains(179.5f)));
        }

        [Fact]
        public void BreakerPanelAlternateStatic()
        {
            using var sim = new Simulator();
            using var panel = new Panel("BRK", "DECE", d => new BRK_172(d, null));
            sim.Runs("2024");

            panel.Port.WriteLine("{\"ButtonName\":\"ALT_STAT\",\"ButtonState\":\"On\"}");
            // Under 2024 the alternate static press goes out as code setting the B: variable to 1.
            Assert.True(WaitUntil(() => sim.Code.Contains("1 (>B:SAFETY_ALTERNATE_STATIC_AIR_OFF)")));
        }
    }
}
