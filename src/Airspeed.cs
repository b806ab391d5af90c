/*
 * Drives an airspeed gauge from values pushed by DataRefSubscriptionManagerSkyview. Each incoming
 * reading goes through a lookup table and becomes a target rotation angle. A per-frame rendering
 * handler then eases the needle and card RotateTransforms toward those targets. The event handlers
 * only write targetAngle, targetCard and the optional readout label, and OnRendering reads the two
 * target fields once per frame. Unsubscribe detaches what the constructor attached; until it runs,
 * the singleton and the static Rendering event keep the instance alive and animating.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RenneRia
{
    public class Airspeed
    {
        RotateTransform ASNRotation;
        RotateTransform ASCRotation;
        private MIP_172 _mainWindow;

        // Target angles
        private float targetAngle = 0;
        private float targetCard = 0;
        /// <summary>
        /// The first frame's delta includes all time since construction, so the cap on the
        /// animation factor makes that frame jump straight to the target.
        /// </summary>
        private DateTime lastFrameTime = DateTime.UtcNow;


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
        /// Maps the TAS input over -1..1 to a card angle: -1 gives 46.6, 0 gives 0 and 1 gives
        /// -46.6, so -0.5 lands halfway at 23.3 degrees.
        /// </summary>
        private readonly List<(float Value, float Angle)> knobTASTable = new List<(float, float)>
        {
            (-1, 46.6f), (0, 0), (1, -46.6f)
        };

        public Airspeed(RotateTransform asnRotation, RotateTransform ascRotation, MIP_172 mainWindow = null)
        {
            ASNRotation = asnRotation;
            ASCRotation = ascRotation;
            _mainWindow = mainWindow;

            // Subscribe to updates
            DataRefSubscriptionManagerSkyview.Instance.Airspeed += OnAirspeedChanged;
            DataRefSubscriptionManagerSkyview.Instance.TAS += OnTASChanged;

            // Called only after both handlers are attached, so any value it raises reaches them.
            DataRefSubscriptionManagerSkyview.Instance.RetriggerAirspeed();

            // Hook into the rendering loop
            CompositionTarget.Rendering += OnRendering;
        }

        public void Unsubscribe()
        {
            DataRefSubscriptionManagerSkyview.Instance.Airspeed -= OnAirspeedChanged;
            DataRefSubscriptionManagerSkyview.Instance.TAS -= OnTASChanged;
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnAirspeedChanged(float airspeed)
        {
            targetAngle = MapAirspeedToAngle(airspeed);
            if(_mainWindow != null)
            {
                // The label is written through the application dispatcher so the control is
                // touched on the UI thread; Invoke blocks the caller until the write completes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.KIASText.Content = $"{Math.Round(airspeed)} knots";
                });
            }
        }

        private void OnTASChanged(float card)
        {
            targetCard = MapKnobTASToAngle(card);
        }

        private void OnRendering(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // Measured against real time, so the easing speed does not depend on frame rate.
            double deltaTime = (now - lastFrameTime).TotalSeconds;
            lastFrameTime = now;

            // Fraction of the remaining gap closed per frame. At 60 fps, delta is about 0.0167 s,
            // giving about 0.42. A frame gap over 40 ms caps the factor at 1, so the needle moves
            // straight to the target.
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
            // Snaps the last thousandth of a degree so the value settles exactly on the target.
            if (Math.Abs(target - current) < 0.001) return target;

            return current + (target - current) * speed;
        }

        /// <summary>
        /// Piecewise-linear lookup that takes the first segment whose ends bracket the input and
        /// interpolates within it. For 72.5 knots the segment is 70..75 (92.3..103.8 degrees), t =
        /// 0.5, giving 98.05 degrees. An input equal to a breakpoint matches the earlier segment's
        /// upper end, which gives the same angle.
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
            // Out-of-range inputs clamp: below 0 knots gives 1 degree, above 200 gives 320. A NaN
            // input fails every comparison and also ends here with 320.
            return airspeedValue < airspeedAngleTable[0].Value ? airspeedAngleTable[0].Angle : airspeedAngleTable[^1].Angle;
        }

        /// <summary>
        /// Same bracketing interpolation over the three-point TAS table; inputs outside -1..1 clamp
        /// to 46.6 or -46.6.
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
