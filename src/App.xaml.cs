/*
 * Starts the app by showing the terms window, and keeps each profile's calibration progress in one
 * settings string. The string holds rows like "Pilot|1|0" joined by ';', keyed case-insensitively
 * by the trimmed active profile name. Every query reloads and parses that string, so reads always
 * reflect the last save. Every mark or reset loads the whole map, changes one entry and writes all
 * entries back, which leaves other profiles' progress intact.
 */
using System;
using System.Windows;

namespace RenneRia
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var termsWindow = new TermsAndConditionsWindow();
            termsWindow.Show();
        }
    }

    public sealed class CalibrationProfileState
    {
        public bool PreFlightDone { get; set; }
        public bool InFlightDone { get; set; }
    }

    public static class CalibrationProfileStateStore
    {
        private static string GetActiveProfileName()
        {
            string profile = ClassSettings.ProfileSettings.GetActiveProfile();
            // A null or blank active profile falls back to "Default", and trimming makes " Pilot "
            // and "Pilot" share one entry.
            return string.IsNullOrWhiteSpace(profile) ? "Default" : profile.Trim();
        }

        private static System.Collections.Generic.Dictionary<string, CalibrationProfileState> LoadAll()
        {
            // The case-insensitive comparer makes "pilot" and "Pilot" the same key, both here and
            // for lookups in GetCurrent.
            var map = new System.Collections.Generic.Dictionary<string, CalibrationProfileState>(System.StringComparer.OrdinalIgnoreCase);
            string raw = Properties.Settings.Default.CalibrationProfileStates;
            if (string.IsNullOrWhiteSpace(raw)) return map;

            // Rows without exactly three '|' fields or with a blank name are skipped, and a
            // repeated name keeps its last row. Only the exact text "1" reads as true.
            var rows = raw.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var row in rows)
            {
                var parts = row.Split('|');
                if (parts.Length != 3) continue;
                string profile = parts[0].Trim();
                if (string.IsNullOrWhiteSpace(profile)) continue;

                map[profile] = new CalibrationProfileState
                {
                    PreFlightDone = parts[1] == "1",
                    InFlightDone = parts[2] == "1"
                };
            }

            return map;
        }

        private static void SaveAll(System.Collections.Generic.Dictionary<string, CalibrationProfileState> map)
        {
            // For example, Pilot with only pre-flight done is written as "Pilot|1|0". This
            // replaces the whole stored string.
            string raw = string.Join(";", System.Linq.Enumerable.Select(
                map,
                x => $"{x.Key}|{(x.Value.PreFlightDone ? "1" : "0")}|{(x.Value.InFlightDone ? "1" : "0")}"));

            Properties.Settings.Default.CalibrationProfileStates = raw;
            Properties.Settings.Default.Save();
        }

        public static CalibrationProfileState GetCurrent()
        {
            string profile = GetActiveProfileName();
            var map = LoadAll();
            // An unknown profile gets a fresh all-false state that is not added to the map, so
            // reading never saves anything.
            return map.TryGetValue(profile, out var state)
                ? state
                : new CalibrationProfileState { PreFlightDone = false, InFlightDone = false };
        }

        public static bool IsPreFlightDoneForCurrent() => GetCurrent().PreFlightDone;
        public static bool IsInFlightDoneForCurrent() => GetCurrent().InFlightDone;
        public static bool IsFactoryUnlockedForCurrent()
        {
            var state = GetCurrent();
            return state.PreFlightDone && state.InFlightDone;
        }

        public static void MarkPreFlightDoneForCurrent()
        {
            string profile = GetActiveProfileName();
            var map = LoadAll();
            // A missing entry is created here so that the flag can be set and then persisted.
            if (!map.ContainsKey(profile)) map[profile] = new CalibrationProfileState();
            map[profile].PreFlightDone = true;
            SaveAll(map);
        }

        public static void MarkInFlightDoneForCurrent()
        {
            string profile = GetActiveProfileName();
            var map = LoadAll();
            if (!map.ContainsKey(profile)) map[profile] = new CalibrationProfileState();
            map[profile].InFlightDone = true;
            SaveAll(map);
        }

        public static void ResetCurrentProfile()
        {
            string profile = GetActiveProfileName();
            var map = LoadAll();
            // The entry is overwritten with both flags false rather than removed, so the profile
            // is saved as "name|0|0".
            map[profile] = new CalibrationProfileState { PreFlightDone = false, InFlightDone = false };
            SaveAll(map);
        }
    }
}
