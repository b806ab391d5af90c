/*
 * Drives a breaker panel through a pseudo-terminal port. It checks that one switch line from the
 * panel reaches both the bridge's switch event and the simulator's executed code.
 */
using RenneRia.Properties;
using Xunit;

namespace RenneRia.Tests
{
    /// <summary>
    /// The parts of the main window's screens that run without WPF.
    /// </summary>
    public class NavigationTests
    {
        [Fact]
        public void IgnitionPanelSwitchReachesItsOverlayAndTheSimulator()
        {
            // BreakerPanelMode lives in the shared Settings.Default, so the finally sets it back
            // to 0 for later tests even when an assertion fails.
            Settings.Default.BreakerPanelMode = 1;
            try
            {
                using var switches = new Recorder<string>(h => CommandBridge.IGP152SwitchCommand += h, h => CommandBridge.IGP152SwitchCommand -= h);
                using var sim = new Simulator();
                using var panel = new Panel("IGP", "DEC0", d => new IGP_152(d, null));
                sim.Runs("2024");

                panel.Port.WriteLine("{\"ButtonName\":\"FLAP\",\"ButtonState\":\"Off\"}");
                // Both checks poll for up to three seconds, WaitUntil's default, because the
                // handler's reaction to the written line is not synchronous.
                Assert.True(PseudoTerminal.WaitUntil(() => switches.Seen.Contains("FLAP")));
                Assert.True(PseudoTerminal.WaitUntil(() => sim.Code.Contains("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FLAP_Set)")));
            }
            finally
            {
                Settings.Default.BreakerPanelMode = 0;
            }
        }
    }
}
