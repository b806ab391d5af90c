using RenneRia.DeviceHandler;
using Xunit;

namespace RenneRia.Tests
{
    public class PanelTests
    {
        [Fact]
        public void ParkingBrakeLineReachesTheSimulator()
        {
            using var sim = new Simulator("2024");
            using var panel = new Panel("PBK", "DEC3", d => new PBK_PUL(d, null));

            panel.Port.WriteLine("{\"ButtonName\":\"PARKING_BRAKE\",\"ButtonState\":\"On\"}");
            Assert.True(PseudoTerminal.WaitUntil(() => sim.Code.Contains("1 (>B:LANDING_GEAR_PARKINGBRAKE_Set)")));

            CommandBridge.flightSimChecker("2020");
            panel.Port.WriteLine("{\"ButtonName\":\"PARKING_BRAKE\",\"ButtonState\":\"Off\"}");
            Assert.True(PseudoTerminal.WaitUntil(() => sim.Events.Contains(("parking_brake", 0u))));
        }
    }
}
