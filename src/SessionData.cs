/*
 * Bundles the flight time, profile name and integer axis and lever values into one object stored
 * as a JSON string in Settings.SessionData. MigrateFromLegacy copies the individual settings into
 * a new instance and saves it. Load reads the string back and falls back to a default instance.
 * SavedSessionRecord pairs an instance with a name and a timestamp string.
 */
using System.Text.Json;
using RenneRia.Properties;

namespace RenneRia
{
    /// <summary>
    /// Complete flight session snapshot — every axis value, profile, and time.
    /// Serialised to JSON in Settings.SessionData.
    /// </summary>
    public class SessionData
    {
        // ── Session metadata ──────────────────────────────────────────
        public string ActiveProfile { get; set; } = "";
        /// <summary>
        /// These defaults match the values MigrateFromLegacy substitutes for null settings.
        /// </summary>
        public string SavedFlightTime { get; set; } = "00:00:00";
        public string FlightEndedAt { get; set; } = "";

        // ── Roll ─────────────────────────────────────────────────────
        public int CenterRoll { get; set; }
        public int RollLeftRaw { get; set; }
        public int RollRightRaw { get; set; }
        public int SmallestRoll { get; set; }
        public int LargestRoll { get; set; }

        // ── Pitch ─────────────────────────────────────────────────────
        public int CenterPitch { get; set; }
        public int PitchForwardRaw { get; set; }
        public int PitchBackRaw { get; set; }
        public int SmallestPitch { get; set; }
        public int LargestPitch { get; set; }

        // ── Yaw ───────────────────────────────────────────────────────
        public int YawCenter { get; set; }
        public int YawLeftRaw { get; set; }
        public int YawRightRaw { get; set; }
        public int YawMin { get; set; }
        public int YawMax { get; set; }

        // ── Levers ───────────────────────────────────────────────────
        public int LeftMin { get; set; }
        public int LeftMax { get; set; }
        public int RightMin { get; set; }
        public int RightMax { get; set; }

        /// <summary>
        /// Overwrites the whole stored JSON string, then persists every application setting, not
        /// just this one.
        /// </summary>
        public void Save()
        {
            Settings.Default.SessionData = JsonSerializer.Serialize(this);
            Settings.Default.Save();
        }

        public static SessionData Load()
        {
            try
            {
                // Blank text, invalid JSON and a JSON null all produce a fresh default instance.
                // Exceptions are swallowed so callers always get an object. Properties missing
                // from older JSON keep their defaults.
                string json = Settings.Default.SessionData;
                if (!string.IsNullOrWhiteSpace(json))
                    return JsonSerializer.Deserialize<SessionData>(json) ?? new SessionData();
            }
            catch { }
            return new SessionData();
        }

        // ── Migration from old settings ───────────────────────────────
        /// <summary>
        /// Reads all the legacy flat settings, bundles them into one SessionData and saves it.
        /// </summary>
        public static SessionData MigrateFromLegacy()
        {
            // Null string settings are replaced with defaults, and integers are copied as they
            // are. Saving replaces any snapshot stored before.
            var s = Settings.Default;
            var data = new SessionData
            {
                ActiveProfile = s.ActiveProfile ?? "",
                SavedFlightTime = s.SavedFlightTime ?? "00:00:00",
                FlightEndedAt = s.FlightEndedAt ?? "",
                CenterRoll = s.CenterRoll,
                RollLeftRaw = s.RollLeftRaw,
                RollRightRaw = s.RollRightRaw,
                SmallestRoll = s.SmallestRoll,
                LargestRoll = s.LargestRoll,
                CenterPitch = s.CenterPitch,
                PitchForwardRaw = s.PitchForwardRaw,
                PitchBackRaw = s.PitchBackRaw,
                SmallestPitch = s.SmallestPitch,
                LargestPitch = s.LargestPitch,
                YawCenter = s.YawCenter,
                YawLeftRaw = s.YawLeftRaw,
                YawRightRaw = s.YawRightRaw,
                YawMin = s.YawMin,
                YawMax = s.YawMax,
                LeftMin = s.LeftMin,
                LeftMax = s.LeftMax,
                RightMin = s.RightMin,
                RightMax = s.RightMax,
            };
            data.Save();
            return data;
        }
    }

    /// <summary>
    /// Wraps a SessionData with a human-readable name and timestamp.
    /// </summary>
    public class SavedSessionRecord
    {
        public string SaveName { get; set; } = "";
        public string SavedAt { get; set; } = "";
        /// <summary>
        /// Data starts as a default instance, so it is never null unless something assigns null.
        /// </summary>
        public SessionData Data { get; set; } = new SessionData();
    }
}
