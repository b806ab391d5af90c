/*
 * Checks rules that span the panel handlers. Each test builds a Simulator and one or more Panel
 * objects, then feeds input through sim.Reports, sim.Runs, CommandBridge calls or lines written to
 * a panel's Port. It then polls with WaitUntil for the expected port output, simulator code,
 * simulator events or settings change. Settings.Default and the CommandBridge events are static
 * and shared across tests, so tests that rely on them first set the values they read, and direct
 * event subscriptions are removed in finally blocks. Port.Clear runs before the step under test so
 * that earlier output cannot satisfy a later assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneRia.DeviceHandler.Class;
using RenneRia.Properties;
using RenneRia.X_Plane;
using Xunit;
using static RenneRia.Tests.PseudoTerminal;

namespace RenneRia.Tests
{
    /// <summary>
    /// The rules the panel handlers rest on: resync, status, Hobbs, breaker LEDs, levers, switch
    /// panel reports and the G1000 display swap.
    /// </summary>
    public class PanelRuleTests
    {
        [Fact]
        public void SimulatorRestartAsksThePanelsToResend()
        {
            using var sim = new Simulator();
            // The panel is declared after the simulator, so C# using order disposes the panel
            // first when the test ends.
            using var panel = new Panel("FTS", "DEC4", d => new FTS_STD(d, null));
            // Reporting 0 gives request 64 a starting value, and clearing the port drops whatever
            // the panel received on connect. The Acquire line must therefore come from the change
            // from 0 to 10.
            sim.Reports(64, 0);
            panel.Port.Clear();

            sim.Reports(64, 10);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"command\":\"Acquire\"}")));
        }

        [Fact]
        public void PanelsReportConnectAndDisconnectToTheirOverlays()
        {
            var statuses = new List<(string, bool)>();
            // The lock guards the list in case handlers raise the event from threads other than
            // the test thread.
            Action<string, bool> record = (name, connected) => { lock (statuses) statuses.Add((name, connected)); };
            // The handler is attached before any panel is built, so the connect status raised
            // during construction is recorded.
            CommandBridge.DeviceConnectionStatus += record;
            try
            {
                using var sim = new Simulator();
                // Each panel is disposed at once. Both its connected and disconnected statuses
                // should therefore land in the list.
                new Panel("ELT", "DED3", d => new ELT_STD_MSFS(d, null)).Dispose();
                new Panel("HBM", "DED4", d => new HBM_STD(d, null)).Dispose();
                new Panel("TRW", "DECF", d => new TRW_IND(d, null)).Dispose();
                new Panel("PFD", "DED5", d => new G1T_XFD(d, null, DisplayRole.PFD)).Dispose();
                new Panel("BRK", "DECE", d => new BRK_172(d, null)).Dispose();
            }
            finally
            {
                CommandBridge.DeviceConnectionStatus -= record;
            }

            // These are the names the handlers report, not the short names passed to Panel. For
            // example, the BRK_172 handler reports BRK-STD.
            foreach (string name in new[] { "ELT-STD", "HBM-STD", "TRW-STD", "G1T-XFD", "BRK-STD" })
            {
                Assert.Contains((name, true), statuses);
                Assert.Contains((name, false), statuses);
            }
        }

        [Fact]
        public void HobbsMeterFollowsItsStateOnBothSimulatorVersions()
        {
            using var sim = new Simulator();
            using var panel = new Panel("HBM", "DED4", d => new HBM_STD(d, null));

            // Runs picks the simulator version. The same Hobbs state must reach the meter under
            // 2020 and 2024 alike.
            sim.Runs("2020");
            panel.Port.Clear();
            // The Hobbs state is pushed straight through CommandBridge rather than through a
            // simulator request.
            CommandBridge.HBMStateChecker(1);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"Hobbs\":\"On\"}")));

            sim.Runs("2024");
            CommandBridge.HBMStateChecker(0);
            Assert.True(WaitUntil(() => panel.Port.Received.Contains("{\"Hobbs\":\"Off\"}")));
        }

        [Fact]
        public void BreakerLedStaysLitWhenTheSimulatorRepeatsItsValue()
        {
            using var sim = new Simulator();
            using var panel = new Panel("BRK", "DECE", d => new BRK_172(d, null));

            sim.Reports(21, 1);
            // Retriggering raises the stored value again. The LED must still be lit after this
            // repeated identical update, not toggled off.
            WASim.Instance.RetriggerEvents();

            // Every update writes the whole pattern; bit 1 (the last character) is the warning LED.
            System.Threading.Thread.Sleep(300);
            // The last non-empty line is the newest pattern, and Trim removes a trailing carriage
            // return.
            string last = panel.Port.Received.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last().Trim();
            Assert.EndsWith("1\"", last);

            // The autopilot breaker (request 50) lights bit 31, the bit its SW31 press uses.
            sim.Reports(50, 1);
            System.Threading.Thread.Sleep(300);
            last = panel.Port.Received.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last().Trim();
            // Request 21 keeps bit 1 set while request 50 adds bit 31. (1u << 30) | 1u is
            // 1073741825, a 31-digit binary string with a 1 at each end, which Convert.ToUInt32
            // parses in base 2 after the quotes are trimmed.
            Assert.Equal((1u << 30) | 1u, Convert.ToUInt32(last.Trim('"'), 2));
        }

        [Fact]
        public void ThrottleAndMixtureMapTheirCalibratedRanges()
        {
            // Min and max both 0 leave the levers uncalibrated, and Y and X map over the raw
            // range.
            Settings.Default.ThrottleMin = Settings.Default.ThrottleMax = 0;
            Settings.Default.MixtureMin = Settings.Default.MixtureMax = 0;
            using var sim = new Simulator();
            using var panel = new Panel("THR", "DEC7", d => new THR_VER(d, null));

            // The lower half of the lever gives a negative axis value.
            panel.Port.WriteLine("{\"Y\":\"3000\",\"X\":\"0\"}");
            // The event carries a uint, so the expected negative value is cast unchecked to match
            // the wrapped payload.
            Assert.True(WaitUntil(() => sim.Events.Contains(("throttle", unchecked((uint)-7621)))));

            // Calibrated: raw 3500 is idle and 500 full; mixture raw 3000 is lean and 1000 rich.
            Settings.Default.ThrottleMin = 3500;
            // Min is above max here, so the mapping must handle a lever whose raw value falls as
            // it moves toward full.
            Settings.Default.ThrottleMax = 500;
            Settings.Default.MixtureMin = 3000;
            Settings.Default.MixtureMax = 1000;
            panel.Port.WriteLine("{\"Y\":\"500\",\"X\":\"3000\"}");
            // Y drives the throttle and X the mixture. Raw 500 is the throttle's full end (16383),
            // and raw 3000 is the mixture's lean end (-16383).
            Assert.True(WaitUntil(() => sim.Events.Contains(("throttle", 16383u)) && sim.Events.Contains(("mix", unchecked((uint)-16383)))));

            // The calibration is reset so later tests in the shared settings start uncalibrated.
            Settings.Default.ThrottleMin = Settings.Default.ThrottleMax = 0;
            Settings.Default.MixtureMin = Settings.Default.MixtureMax = 0;
        }

        [Fact]
        public void SwitchPanelReportsEachPressOnceAndClosesItsFuelPumpCode()
        {
            var presses = new List<(string, string)>();
            Action<string, string> record = (name, state) => { lock (presses) presses.Add((name, state)); };
            // The test listens on the static SWPButtonState event and counts how often the press
            // is reported.
            CommandBridge.SWPButtonState += record;
            try
            {
                using var sim = new Simulator();
                using var panel = new Panel("SWP", "DECD", d => new SWP_172(d, null));
                // Under 2020 the fuel pump press is sent as calculator code ending in a closing
                // brace, which the following check looks for.
                sim.Runs("2020");

                panel.Port.WriteLine("{\"ButtonName\":\"B5\",\"ButtonState\":\"On\"}");
                Assert.True(WaitUntil(() => sim.Code.Any(c => c.EndsWith("(>K:ELECT_FUEL_PUMP1_SET) }"))));
                // The pause gives a duplicate report time to arrive before the single-report
                // check.
                System.Threading.Thread.Sleep(100);
                lock (presses) Assert.Single(presses, p => p == ("B5", "On"));
            }
            finally
            {
                CommandBridge.SWPButtonState -= record;
            }
        }

        [Fact]
        public void CompassMovesLeaveTheDisplaySwapToTheG1000Buttons()
        {
            // Starting from 0 makes the change to 1 observable and keeps earlier tests from
            // deciding the result.
            Settings.Default.XFDSwapValue = 0;
            using var sim = new Simulator();
            using var pfd = new Panel("PFD", "DED5", d => new G1T_XFD(d, null, DisplayRole.PFD));
            using var compass = new Panel("CMP", "DED8", d => new CMP_STD(d, null));

            // XFDSwapSend stores its value in Settings.Default.XFDSwapValue, as the next assertion
            // checks.
            CommandBridge.XFDSwapSend(1);
            Assert.Equal(1, Settings.Default.XFDSwapValue);

            compass.Port.Clear();
            // A request 51 report followed by a heading line from the compass makes the compass
            // move. The swap value must stay at 1 afterwards.
            sim.Reports(51, 0);
            compass.Port.WriteLine("{\"heading\":0}");
            Assert.True(WaitUntil(() => compass.Port.Received.Contains("\"MOVE\":")));
            // The pause gives any late write to the swap setting time to land before it is
            // checked.
            System.Threading.Thread.Sleep(100);
            Assert.Equal(1, Settings.Default.XFDSwapValue);
            // The swap is sent back to 0 so the shared setting does not carry into other tests.
            CommandBridge.XFDSwapSend(0);
        }
    }
}
