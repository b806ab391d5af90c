/*
 * Checks profile naming and per-profile calibration state against the real Settings.Default.
 */
using RenneRia.ClassSettings;
using RenneRia.Properties;
using Xunit;

namespace RenneRia.Tests
{
    /// <summary>
    /// The pilot profiles behind the main window's profile panel, kept in the real Settings.
    /// </summary>
    public class ProfileStoreTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so these blanks reset the shared settings before
        /// every test.
        /// </summary>
        public ProfileStoreTests()
        {
            Settings.Default.UserProfiles = "";
            Settings.Default.ActiveProfile = "";
            Settings.Default.CalibrationProfileStates = "";
        }

        [Fact]
        public void ProfilesAreAddedListedAndMadeActive()
        {
            ProfileSettings.AddProfile(" Ann ");
            ProfileSettings.AddProfile("Bob");
            // This line and " Ann " show names are trimmed and duplicates compared ignoring case;
            // only "Ann" and "Bob" remain.
            ProfileSettings.AddProfile("ann");
            ProfileSettings.SetActiveProfile("Bob");

            // Reload drops unsaved values, so the asserts pass only if adding and activating saved
            // the settings.
            Settings.Default.Reload();
            Assert.Equal(new[] { "Ann", "Bob" }, ProfileSettings.GetProfiles());
            Assert.Equal("Bob", ProfileSettings.GetActiveProfile());
        }

        [Fact]
        public void CalibrationStateIsKeptPerProfileIgnoringCase()
        {
            ProfileSettings.SetActiveProfile("Pilot");
            CalibrationProfileStateStore.MarkPreFlightDoneForCurrent();
            // "pilot " reaches the same row as "Pilot", so both marks land on one profile and
            // unlock the factory step.
            ProfileSettings.SetActiveProfile("pilot ");
            CalibrationProfileStateStore.MarkInFlightDoneForCurrent();

            Assert.True(CalibrationProfileStateStore.IsFactoryUnlockedForCurrent());
            ProfileSettings.SetActiveProfile("Other");
            Assert.False(CalibrationProfileStateStore.IsPreFlightDoneForCurrent());
        }

        [Fact]
        public void BlankProfileIsDefaultAndMalformedRowsAreDropped()
        {
            // Rows are name|pre|in. "Bad|1" has too few fields and "Ann|1|1|1" too many, so both
            // are dropped, as the later string equality shows.
            Settings.Default.CalibrationProfileStates = "Default|1|0;Bad|1;Ann|1|1|1";
            // A blank name selects the "Default" row.
            ProfileSettings.SetActiveProfile("  ");
            Assert.True(CalibrationProfileStateStore.IsPreFlightDoneForCurrent());
            Assert.False(CalibrationProfileStateStore.IsInFlightDoneForCurrent());

            CalibrationProfileStateStore.ResetCurrentProfile();
            Assert.Equal("Default|0|0", Settings.Default.CalibrationProfileStates);
        }
    }
}
