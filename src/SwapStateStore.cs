/*
 * Keeps two integer settings as an indented JSON file in a folder under the user's Documents
 * directory. GetValues goes through Load, which creates the folder and a zero-valued file when
 * they are missing and otherwise deserializes the file. Save overwrites the file with the values
 * it is given. Every I/O or parse error is caught and written to debug output, so callers never
 * see an exception and reads fall back to zeros. Nothing is cached, so each read goes to disk.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RenneRia
{
    public static class SwapStateStore
    {
        /// <summary>
        /// Both paths are resolved once, when the class is first used; the folder itself is created
        /// only on demand by Load or Save.
        /// </summary>
        private static readonly string FolderPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CalibrationValues");

        private static readonly string FilePath =
            Path.Combine(FolderPath, "Calibration.Json");

        private class SwapState
        {
            public int SwapYaw { get; set; } = 0;
            public int SwapBrake { get; set; } = 0;
        }

        /// <summary>
        /// Returns a zero-valued state whenever the folder or file is missing, the JSON is null, or
        /// any exception occurs, so an unreadable file reads as (0, 0) and is left as it is.
        /// </summary>
        private static SwapState Load()
        {
            try
            {
                // A missing folder means the file cannot exist either, so defaults are written and
                // returned without a read.
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                    WriteDefault();
                    return new SwapState();
                }

                if (!File.Exists(FilePath))
                {
                    WriteDefault();
                    return new SwapState();
                }

                string json = File.ReadAllText(FilePath);
                // A file holding the literal null deserializes to null and falls back to zeros,
                // and any property absent from the JSON keeps its initializer of 0.
                return JsonSerializer.Deserialize<SwapState>(json) ?? new SwapState();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("SwapStateStore Load error: " + ex.Message);
                return new SwapState();
            }
        }

        /// <summary>
        /// A failed write is only logged, and the caller in Load still returns defaults.
        /// </summary>
        private static void WriteDefault()
        {
            try
            {
                var def = new SwapState { SwapYaw = 0, SwapBrake = 0 };
                var json = JsonSerializer.Serialize(def, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("SwapStateStore WriteDefault error: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the whole file without reading it first, so both values must always be
        /// supplied; the folder is created first because WriteAllText does not create directories.
        /// </summary>
        public static void Save(int swapYaw, int swapBrake)
        {
            try
            {
                if (!Directory.Exists(FolderPath))
                    Directory.CreateDirectory(FolderPath);

                var state = new SwapState { SwapYaw = swapYaw, SwapBrake = swapBrake };
                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("SwapStateStore Save error: " + ex.Message);
            }
        }

        /// <summary>
        /// After Save(1, 0) this returns (1, 0), unless that write failed and was only logged.
        /// </summary>
        public static (int swapYaw, int swapBrake) GetValues()
        {
            var state = Load();
            return (state.SwapYaw, state.SwapBrake);
        }
    }
}
