/*
 * Drives an airspeed needle and card from WASimSkyview events. Indicated airspeed and the
 * true-airspeed calibration value are each mapped through a lookup table into a target angle. A
 * per-frame Rendering handler then eases both RotateTransforms toward their targets. The event
 * handlers and OnRendering share only the two target fields. The constructor attaches the handlers
 * before calling RetriggerEvents so re-raised values are received. Unsubscribe detaches the same
 * three handlers so neither the singleton nor the static Rendering event keeps referencing the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;


namespace RenneRia
{
    public class Airspeed_MSFS
    {
        RotateTransform ASNRotation;
        RotateTransform ASCRotation;
        private MIP_172 _mainWindow;

        // Target angles
        private float targetAngle = 0;
        private float targetCard = 0;
        private DateTime lastFrameTime = DateTime.Now;


        // Scaling tables
        private readonly List<(float Value, float Angle)> airspeedAngleTable = new List<(float, float)>
        {
            (0, 1), (40, 31.2f), (45, 41), (50, 50.5f), (55, 60.5f),
            (60, 71.2f), (65, 81.5f), (70, 92.3f), (75, 103.8f), (80, 115.5f),
            (85, 127.2f), (90, 138.9f), (95, 151.3f), (100, 163.4f), (105, 175.2f),
            (110, 185.9f), (115, 196.8f), (120, 206.8f), (125, 215.3f), (130, 222.5f),
            (135, 230.8f), (140, 239.1f), (145, 246.5f), (150, 253.5f), (155, 260.8f),
            (160, 268.2f), (165, 274.6f), (170, 280.6f), (175, 287.1f), (180, 293.5f),
            (185, 300), (190, 306.9f), (195, 313.3f), (200, 320)
        };

        /// <summary>
        /// The calibration input runs 0..30 and turns the card from 25 to -62.21 degrees; 15 gives
        /// t = 0.5, so 25 + 0.5 × -87.21 = -18.6 degrees. Values beyond either end clamp.
        /// </summary>
        private readonly List<(float Value, float Angle)> knobTASTable = new List<(float, float)>
        {
            (0, 25f), (30, -62.21f)
        };

        public Airspeed_MSFS(RotateTransform asnRotation, RotateTransform ascRotation, MIP_172 mainWindow = null)
        {
            ASNRotation = asnRotation;
            ASCRotation = ascRotation;
            _mainWindow = mainWindow;

            WASimSkyview.Instance.OnAirspeedChanged += AirspeedIndicated;
            WASimSkyview.Instance.OnTrueAirspeedCalibrateChanged += TrueAirspeedCalibrate;

            CompositionTarget.Rendering += OnRendering;

            WASimSkyview.Instance.RetriggerEvents();
        }

        private void AirspeedIndicated(float obj)
        {
            targetAngle = MapAirspeedToAngle(obj);
            if (_mainWindow != null)
            {
                // Marshals the label write onto the UI thread; Invoke blocks the event's thread
                // until it completes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.KIASText.Content = $"{Math.Round(obj)} knots";
                });
            }
        }

        private void TrueAirspeedCalibrate(float obj)
        {
            // Only stores the target; the card moves on the next rendered frame.
            targetCard = MapKnobTASToAngle(obj);
        }

        public void Unsubscribe()
        {
            WASimSkyview.Instance.OnAirspeedChanged -= AirspeedIndicated;
            WASimSkyview.Instance.OnTrueAirspeedCalibrateChanged -= TrueAirspeedCalibrate;
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            double deltaTime = (now - lastFrameTime).TotalSeconds;
            lastFrameTime = now;

            // At 30 fps the delta is about 0.033 s, so each frame closes about 83 percent of the
            // remaining gap; any delta of 40 ms or more moves straight to the target.
            double animationFactor = Math.Min(deltaTime * 25, 1.0);

            // Animate the airspeed needle
            if (Math.Abs(targetAngle - ASNRotation.Angle) > 0.001)
            {
                ASNRotation.Angle = Lerp(ASNRotation.Angle, targetAngle, animationFactor);
            }

            // Animate the airspeed card
            if (Math.Abs(targetCard - ASCRotation.Angle) > 0.001)
            {
                ASCRotation.Angle = Lerp(ASCRotation.Angle, targetCard, animationFactor);
            }
        }

        private double Lerp(double current, double target, double speed)
        {
            // Moves the fraction speed of the remaining distance. With speed 1 it returns the
            // target exactly; otherwise it approaches geometrically until the 0.001 check in
            // OnRendering stops further updates.
            return current + (target - current) * speed;
        }

        /// <summary>
        /// Interpolates within the first bracketing segment: 137.5 knots lies in 135..140, t = 0.5,
        /// so 230.8 + 0.5 × 8.3 = 234.95 degrees. Inputs below 0 clamp to 1 degree and inputs above
        /// 200 clamp to 320.
        /// </summary>
        private float MapAirspeedToAngle(float airspeedValue)
        {
            for (int i = 0; i < airspeedAngleTable.Count - 1; i++)
            {
                float x1 = airspeedAngleTable[i].Value, x2 = airspeedAngleTable[i + 1].Value;

                if (airspeedValue >= x1 && airspeedValue <= x2)
                {
                    float y1 = airspeedAngleTable[i].Angle, y2 = airspeedAngleTable[i + 1].Angle;
                    float t = (airspeedValue - x1) / (x2 - x1);
                    return y1 + t * (y2 - y1);
                }
            }
            return airspeedValue < airspeedAngleTable[0].Value ? airspeedAngleTable[0].Angle : airspeedAngleTable[^1].Angle;
        }

        /// <summary>
        /// Same bracketing interpolation over the two-point calibration table.
        /// </summary>
        private float MapKnobTASToAngle(float knobTASValue)
        {
            for (int i = 0; i < knobTASTable.Count - 1; i++)
            {
                float x1 = knobTASTable[i].Value, x2 = knobTASTable[i + 1].Value;

                if (knobTASValue >= x1 && knobTASValue <= x2)
                {
                    float y1 = knobTASTable[i].Angle, y2 = knobTASTable[i + 1].Angle;
                    float t = (knobTASValue - x1) / (x2 - x1);
                    return y1 + t * (y2 - y1);
                }
            }
            return knobTASValue < knobTASTable[0].Value ? knobTASTable[0].Angle : knobTASTable[^1].Angle;
        }
    }
}
