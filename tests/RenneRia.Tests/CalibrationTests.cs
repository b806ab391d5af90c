/*
 * Each test builds a Simulator and a Panel for one device, then CalibratesBetween writes the same
 * raw JSON line twice. After the start message, the line must reach the calibration-value handler.
 * After the end message, it must reach the simulator as the expected command instead. The handler
 * is attached only for that run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneRia.Properties;
using Xunit;

namespace RenneRia.Tests
{
    /// <summary>
    /// The start and end messages of a calibration window put its panel's handler into and
    /// out of calibration mode: raw values go to the window while in it, and only to the
    /// simulator after it.
    /// </summary>
    public class CalibrationTests
    {
        /// <summary>
        /// command is the Command of the simulator event the line must produce once calibration has
        /// ended.
        /// </summary>
        private static void CalibratesBetween(Action<string> calibration, string started, string ended,
            Action<Action<string, int>> attach, Action<Action<string, int>> detach,
            Panel panel, Simulator sim, string line, string command)
        {
            var values = new List<(string, int)>();
            // Locked here and at each read, since the handler may be raised on a thread other than
            // the test's.
            Action<string, int> record = (name, value) => { lock (values) values.Add((name, value)); };
            attach(record);
            try
            {
                calibration(started);
                panel.Port.WriteLine(line);
                Assert.True(PseudoTerminal.WaitUntil(() => { lock (values) return values.Count > 0; }));

                calibration(ended);
                // Cleared after the end message so that values from the first line do not count
                // against the empty check below.
                lock (values) values.Clear();
                // Counting matching events first makes the wait look for one more than before, in
                // case the first line already produced one.
                int before = sim.Events.Count(e => e.Command == command);
                panel.Port.WriteLine(line);
                Assert.True(PseudoTerminal.WaitUntil(() => sim.Events.Count(e => e.Command == command) > before));
                // Gives a calibration value that would arrive late a moment to show up before the
                // list is checked empty.
                System.Threading.Thread.Sleep(100);
                lock (values) Assert.Empty(values);
            }
            finally
            {
                // CommandBridge's events are static, so without this a failing test would leave
                // record subscribed during later tests.
                detach(record);
            }
        }

        [Fact]
        public void Yoke()
        {
            Settings.Default.IsInFlightCalibrated = true;
            Settings.Default.CenterRoll = 2048;
            Settings.Default.RollLeftRaw = 0;
            Settings.Default.RollRightRaw = 4095;
            using var sim = new Simulator();
            using var panel = new Panel("YOK", "DECB", d => new YOK_STD(d, null));

            CalibratesBetween(CommandBridge.YokeCalibrationSend, "YokeCalibrationHasStarted", "YokeCalibrationHasEnded",
                h => CommandBridge.YokeCalibrationValue += h, h => CommandBridge.YokeCalibrationValue -= h,
                panel, sim, "{\"X\":\"1000\"}", "roll");
        }

        [Fact]
        public void Rudder()
        {
            Settings.Default.RightMin = 0;
            Settings.Default.RightMax = 4095;
            using var sim = new Simulator();
            using var panel = new Panel("RUD", "DECC", d => new RUD_STD(d, null));

            CalibratesBetween(CommandBridge.RudderCalibrationSend, "RudderCalibrationHasStarted", "RudderCalibrationHasEnded",
                h => CommandBridge.RudderCalibrationValue += h, h => CommandBridge.RudderCalibrationValue -= h,
                panel, sim, "{\"X\":\"1000\"}", "right_brake");
        }

        [Fact]
        public void Throttle()
        {
            using var sim = new Simulator();
            using var panel = new Panel("THR", "DEC7", d => new THR_VER(d, null));

            CalibratesBetween(CommandBridge.ThrottleCalibrationSend, "ThrottleCalibrationHasStarted", "ThrottleCalibrationHasEnded",
                h => CommandBridge.THRCalibrationValue += h, h => CommandBridge.THRCalibrationValue -= h,
                panel, sim, "{\"Y\":\"1000\",\"X\":\"1000\"}", "throttle");
        }
    }
}
