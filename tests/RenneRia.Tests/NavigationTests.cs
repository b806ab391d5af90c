using System.Collections.Generic;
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
            Settings.Default.BreakerPanelMode = 1;
            var switches = new List<string>();
            void Record(string name) { lock (switches) switches.Add(name); }
            CommandBridge.IGP152SwitchCommand += Record;
            try
            {
                using var sim = new Simulator();
                using var panel = new Panel("IGP", "DEC0", d => new IGP_152(d, null));
                sim.Runs("2024");

                panel.Port.WriteLine("{\"ButtonName\":\"FLAP\",\"ButtonState\":\"Off\"}");
                Assert.True(PseudoTerminal.WaitUntil(() => { lock (switches) return switches.Contains("FLAP"); }));
                Assert.True(PseudoTerminal.WaitUntil(() => sim.Code.Contains("1 (>B:ELECTRICAL_BREAKER_BTN_BREAKER_FLAP_Set)")));
            }
            finally
            {
                CommandBridge.IGP152SwitchCommand -= Record;
                Settings.Default.BreakerPanelMode = 0;
            }
        }
    }
}
