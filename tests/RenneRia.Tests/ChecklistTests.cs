/*
 * One test drives the breaker and switch panels with button messages and records every
 * ChecklistCommand string. It waits for each expected item title, then checks that every SET or
 * UNSET command names a tag found in the cockpit preflight checklist XAML of the source tree. The
 * other test writes legacy flight fields to Settings.Default and migrates them into SessionData
 * twice. It then round-trips a SavedSessionRecord through System.Text.Json and checks how
 * malformed session JSON loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenneRia.Properties;
using Xunit;

namespace RenneRia.Tests
{
    /// <summary>
    /// The flight checklists: panels tick the cockpit preflight checklist through its item tags,
    /// and the summary's session data follows each flight.
    /// </summary>
    public class ChecklistTests
    {
        /// <summary>The item tags of the cockpit preflight checklist window.</summary>
        private static string[] CockpitPreflightItems()
        {
            // Climbs from the test output folder to the one holding RenneRia.sln; if no ancestor
            // has it, dir becomes null and the loop condition throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "RenneRia.sln"))) dir = dir.Parent;
            string xaml = File.ReadAllText(Path.Combine(dir.FullName, "src", "ClassSettings", "C172CockpitPreflightOverlay.xaml"));
            // Takes the Tag value of each Border start tag that mentions CheckItem_Click after the
            // Tag; a Border whose Tag comes after the handler name is not found.
            return Regex.Matches(xaml, "<Border[^>]*Tag=\"([^\"]+)\"[^>]*CheckItem_Click").Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void BreakerAndSwitchPanelsTickCockpitPreflightItems()
        {
            using var sim = new Simulator();
            using var checklist = new Recorder<string>(h => CommandBridge.ChecklistCommand += h, h => CommandBridge.ChecklistCommand -= h);
            using var breakers = new Panel("BRK", "DECE", d => new BRK_172(d, null));
            using var switches = new Panel("SWP", "DECD", d => new SWP_172(d, null));

            breakers.Port.WriteLine("{\"ButtonName\":\"ALT_STAT\",\"ButtonState\":\"On\"}");
            switches.Port.WriteLine("{\"ButtonName\":\"LED_Button\",\"ButtonState\":\"On\"}");
            switches.Port.WriteLine("{\"ButtonName\":\"AV1_Button\",\"ButtonState\":\"Off\"}");
            switches.Port.WriteLine("{\"ButtonName\":\"AV2_Button\",\"ButtonState\":\"On\"}");

            string[] expected =
            {
                "Alternate Static Air", "Standby Battery", "Avionics BUS 1 ON", "Avionics BUS 1 OFF",
                "Avionics BUS 2 ON", "Avionics BUS 2 OFF",
            };
            // Matching by suffix accepts any prefix, SET or UNSET, so here only each title's
            // presence is checked, not which state it was given.
            Assert.True(PseudoTerminal.WaitUntil(() => expected.All(t => checklist.Seen.Any(c => c.EndsWith(":" + t)))));
            string[] items = CockpitPreflightItems();
            // Split with a limit of three keeps colons inside the tag, so CHECKLIST:SET:A:B gives
            // A:B; commands of other kinds are not checked.
            foreach (string command in checklist.Seen.Where(c => c.StartsWith("CHECKLIST:SET:") || c.StartsWith("CHECKLIST:UNSET:")))
                Assert.Contains(command.Split(':', 3)[2], items);
        }

        [Fact]
        public void SessionFollowsEachFlight()
        {
            var s = Settings.Default;
            s.SessionData = "";
            s.ActiveProfile = "Ann";
            s.SavedFlightTime = "00:42:10";
            s.FlightEndedAt = "2026-12-01 10:00:00";
            SessionData.MigrateFromLegacy();
            Assert.Equal("00:42:10", SessionData.Load().SavedFlightTime);

            // SessionData is no longer empty at this point, and the asserts below expect the new
            // values, so this second migration must replace what the first one stored.
            s.SavedFlightTime = "01:05:00";
            s.FlightEndedAt = "2026-12-02 11:00:00";
            s.CenterRoll = 2050;
            SessionData.MigrateFromLegacy();

            var record = new SavedSessionRecord { SaveName = "Ann", SavedAt = "now", Data = SessionData.Load() };
            var loaded = JsonSerializer.Deserialize<SavedSessionRecord>(JsonSerializer.Serialize(record));
            Assert.Equal("01:05:00", loaded.Data.SavedFlightTime);
            Assert.Equal("2026-12-02 11:00:00", loaded.Data.FlightEndedAt);
            Assert.Equal(2050, loaded.Data.CenterRoll);
            Assert.Equal("Ann", loaded.Data.ActiveProfile);

            // Unparsable session JSON must not throw; Load is expected to fall back to a session
            // whose flight time is zero.
            s.SessionData = "{not json";
            Assert.Equal("00:00:00", SessionData.Load().SavedFlightTime);
        }
    }
}
