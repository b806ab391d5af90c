/*
 * Keeps a list of profile names as one '|'-joined string in the application settings, with the
 * active profile's name in a separate setting. Each mutator reads the list fresh through
 * GetProfiles, changes it in memory and writes it straight back through SaveProfiles. Every call
 * therefore persists immediately, and the class holds no state of its own. Names match
 * case-insensitively, and removing or renaming the active profile keeps the active setting on a
 * listed name or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneRia.Properties;

namespace RenneRia.ClassSettings
{
    public static class ProfileSettings
    {
        private const char Delimiter = '|';

        public static List<string> GetProfiles()
        {
            string raw = Settings.Default.UserProfiles;

            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();

            // Whitespace-only pieces are dropped, so "a||b|" yields ["a","b"].
            return raw.Split(Delimiter)
                      .Where(p => !string.IsNullOrWhiteSpace(p))
                      .ToList();
        }

        public static string GetActiveProfile()
        {
            return Settings.Default.ActiveProfile ?? string.Empty;
        }

        public static void AddProfile(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            var profiles = GetProfiles();

            // Duplicates are rejected regardless of case, so "Work" is not added when "work"
            // exists.
            if (profiles.Any(p => p.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return;

            profiles.Add(name.Trim());
            SaveProfiles(profiles);
        }

        public static void RemoveProfile(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            var profiles = GetProfiles();
            profiles.RemoveAll(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
            SaveProfiles(profiles);

            if (GetActiveProfile().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // Falls back to the first remaining profile, or to empty when no profiles are
                // left.
                Settings.Default.ActiveProfile = profiles.FirstOrDefault() ?? string.Empty;
                Settings.Default.Save();
            }
        }

        public static void SetActiveProfile(string name)
        {
            Settings.Default.ActiveProfile = name ?? string.Empty;
            Settings.Default.Save();
        }

        public static void RenameProfile(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return;

            var profiles = GetProfiles();
            int idx = profiles.FindIndex(p => p.Equals(oldName, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
                return;

            // Replaces in place so the renamed profile keeps its position in the list.
            profiles[idx] = newName.Trim();
            SaveProfiles(profiles);

            if (GetActiveProfile().Equals(oldName, StringComparison.OrdinalIgnoreCase))
                SetActiveProfile(newName.Trim());
        }

        private static void SaveProfiles(List<string> profiles)
        {
            Settings.Default.UserProfiles = string.Join(Delimiter.ToString(), profiles);
            Settings.Default.Save();
        }
    }
}
