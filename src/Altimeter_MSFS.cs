/*
 * Drives a three-pointer altimeter and a barometric card by rotating WPF transforms, using
 * altitude and Kohlsman values that WASimSkyview.Instance publishes. The two event handlers only
 * turn incoming values into target angles through piecewise-linear tables, and they write text
 * readouts to the optional main window. Every frame, the CompositionTarget.Rendering handler eases
 * each transform's Angle toward its target along the shorter arc. The target fields are the only
 * state shared between the callbacks and the render loop. Unsubscribe detaches everything the
 * constructor attached.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using Microsoft.FlightSimulator.SimConnect;

namespace RenneRia
{
    public class Altimeter_MSFS
    {
        /// <summary>
        /// Transforms come from the caller's visual tree; this class only ever writes their Angle.
        /// </summary>
        RotateTransform _hundred;
        RotateTransform _thousand;
        RotateTransform _tenthousand;
        RotateTransform _card;
        /// <summary>
        /// Optional; when null, the angles still move but no ALT/BARO text is written.
        /// </summary>
        MIP_172 _mainWindow;

        // Targets
        float targetHundredAngle = 0;
        float targetThousandAngle = 0;
        float targetTenThousandAngle = 0;
        float targetCardAngle = 0;

        /// <summary>
        /// Set at construction, so the first rendered frame measures the whole gap since then; the
        /// speed cap in OnRendering turns a long gap into an immediate snap.
        /// </summary>
        DateTime lastFrameTime = DateTime.Now;

        // Tables for Altimeter
        private readonly List<(float ObjectValue, float Angle)> hundredScaleTable =
            new List<(float ObjectValue, float Angle)>
        {
            (0, 1.2f), (100, 36.6f), (200, 72.8f), (300, 107.9f), (400, 142.93f),
            (500, 178.62f), (600, 214.72f), (700, 251.74f), (800, 288.1f), (900, 325.03f), (1000, 360f)
        };

        /// <summary>
        /// Rows must stay sorted by ObjectValue, because MapAltimeterScale interpolates only
        /// between adjacent rows; the final row closes the dial at a full 360-degree turn.
        /// </summary>
        private readonly List<(float ObjectValue, float Angle)> thousandScaleTable =
            new List<(float ObjectValue, float Angle)>
        {
            (0, 1.2f), (1000, 36.6f), (2000, 72.8f), (3000, 107.9f), (4000, 142.93f),
            (5000, 178.62f), (6000, 214.72f), (7000, 251.74f), (8000, 288.1f), (9000, 325.03f), (10000, 360f)
        };

        /// <summary>
        /// Same layout as the other pointer tables: each step of 10000 feet moves the pointer
        /// roughly one tenth of a turn.
        /// </summary>
        private readonly List<(float ObjectValue, float Angle)> tenThousandScaleTable =
            new List<(float ObjectValue, float Angle)>
        {
            (0, 1.2f), (10000, 36f), (20000, 72.2f), (30000, 108.5f), (40000, 144.13f),
            (50000, 179.22f), (60000, 215.32f), (70000, 251.14f), (80000, 286.9f), (90000, 323.23f), (100000, 360f)
        };

        // Barometer tables
        private readonly List<(float ObjectValue, float Angle)> BarometerCard =
            new List<(float ObjectValue, float Angle)>
        {
            (27.90f, 185f), (29.92f, 0f), (31.50f, -139.5f)
        };

        /// <summary>
        /// Hooks two singleton events and the static rendering event, so the instance stays
        /// reachable and keeps animating until Unsubscribe is called.
        /// </summary>
        public Altimeter_MSFS(RotateTransform hundred, RotateTransform thousand, RotateTransform tenthousand, RotateTransform card, MIP_172 mainWindow = null)
        {
            _hundred = hundred;
            _thousand = thousand;
            _tenthousand = tenthousand;
            _card = card;
            _mainWindow = mainWindow;

            WASimSkyview.Instance.OnAltitudeChanged += Altitude;
            WASimSkyview.Instance.OnKohlsmanChanged += Kohlsman;

            // Rendering event
            CompositionTarget.Rendering += OnRendering;
        }

        /// <summary>
        /// Removes the same method-group handlers the constructor added; equal delegates built from
        /// the same target and method are removed by -=.
        /// </summary>
        public void Unsubscribe(Action<string> loadCurrentAircraft = null)
        {
            WASimSkyview.Instance.OnAltitudeChanged -= Altitude;
            WASimSkyview.Instance.OnKohlsmanChanged -= Kohlsman;

            CompositionTarget.Rendering -= OnRendering;
        }

        // Altimeter
        private void Altitude(float altitude)
        {
            // The C# % operator keeps the dividend's sign, so the value is shifted and wrapped
            // again: -250 % 1000 gives -250, adding 1000 gives 750, and 750 % 1000 stays 750. For
            // 12345 ft, hundreds = 345, thousands = 2.345 and tenThousands = 1.2345; the fractions
            // let the slower pointers creep continuously.
            float hundreds = ((altitude % 1000) + 1000) % 1000;
            float thousands = (((altitude / 1000) % 10) + 10) % 10;
            float tenThousands = (((altitude / 10000) % 10) + 10) % 10;

            // With 345, the lookup falls between 300 (107.9) and 400 (142.93): t = 0.45, so 107.9
            // + 0.45 * 35.03 gives about 123.66 degrees.
            targetHundredAngle = MapAltimeterScale(hundreds, hundredScaleTable);
            // Scaled back to feet so it matches the table: 2.345 becomes 2345, which falls between
            // 2000 (72.8) and 3000 (107.9), so 72.8 + 0.345 * 35.1 gives about 84.91 degrees.
            targetThousandAngle = MapAltimeterScale(thousands * 1000, thousandScaleTable);
            targetTenThousandAngle = MapAltimeterScale(tenThousands * 10000, tenThousandScaleTable);

            if (_mainWindow != null)
            {
                // The label update runs through the application dispatcher, so the handler waits
                // until the UI thread has applied it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ALTText.Content = $"{Math.Round(altitude)} ft";
                });
            }
        }

        // Barometer
        private void Kohlsman(float obj)
        {
            // For 29.92 the card sits at 0 degrees; for 30.71, t = 0.79 / 1.58 = 0.5 on the 29.92
            // to 31.50 segment, giving -69.75 degrees.
            targetCardAngle = MapBarometerCardAngle(obj);

            if (_mainWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.BAROText.Content = $"{obj:F2} inHg";
                });
            }
        }

        // Rendering loop
        private void OnRendering(object sender, EventArgs e)
        {
            // Get Framerate
            var now = DateTime.Now;
            // Frame time drives the easing: at about 60 fps the delta is about 0.0167 s, so speed
            // is about 0.42 and each frame closes about 42% of the remaining gap; any gap of 40 ms
            // or more gives speed 1 and snaps straight to the target.
            double deltaTime = (now - lastFrameTime).TotalSeconds;
            lastFrameTime = now;

            // Speed Factor
            double speed = Math.Min(deltaTime * 25, 1.0);

            // Smooth Interpolation
            _hundred.Angle = LerpAngle(_hundred.Angle, targetHundredAngle, speed);
            _thousand.Angle = LerpAngle(_thousand.Angle, targetThousandAngle, speed);
            _tenthousand.Angle = LerpAngle(_tenthousand.Angle, targetTenThousandAngle, speed);
            _card.Angle = LerpAngle(_card.Angle, targetCardAngle, speed);
        }

        /// <summary>
        /// Both angles are wrapped into 0 to 360 (this holds for inputs above -360), and the
        /// difference is folded into the range -180 to 180. Example: current 350 and target 10 give
        /// delta -340, which becomes +20, so the result is 350 + 20 * speed. That can go past 360,
        /// which the next call wraps again.
        /// </summary>
        private double LerpAngle(double current, double target, double speed)
        {
            current = (current + 360) % 360;
            target = (target + 360) % 360;

            double delta = target - current;
            if (delta > 180) delta -= 360;
            else if (delta < -180) delta += 360;

            return current + delta * speed;
        }

        /// <summary>
        /// Linear scan over adjacent rows. A value below the first row returns the negated first
        /// angle; anything else that matches no segment, including NaN, returns the last angle.
        /// </summary>
        private float MapAltimeterScale(float value, List<(float ObjectValue, float Angle)> scaleTable)
        {
            for (int i = 0; i < scaleTable.Count - 1; i++)
            {
                float lowerObject = scaleTable[i].ObjectValue;
                float upperObject = scaleTable[i + 1].ObjectValue;

                if (value >= lowerObject && value <= upperObject)
                {
                    float lowerAngle = scaleTable[i].Angle;
                    float upperAngle = scaleTable[i + 1].Angle;

                    // The denominator is nonzero only while ObjectValues strictly increase from
                    // row to row.
                    float t = (value - lowerObject) / (upperObject - lowerObject);
                    return lowerAngle + t * (upperAngle - lowerAngle);
                }
            }
            return value < 0 ? -Math.Abs(scaleTable[0].Angle) : scaleTable[scaleTable.Count - 1].Angle;

        }

        /// <summary>
        /// Pressure runs upward while the card angle runs downward. Inputs below 27.90 clamp to 185
        /// and inputs above 31.50 clamp to -139.5; unlike the altimeter lookup, the low end is not
        /// negated.
        /// </summary>
        private float MapBarometerCardAngle(float knobTASValue)
        {
            for (int i = 0; i < BarometerCard.Count - 1; i++)
            {
                float lowerObject = BarometerCard[i].ObjectValue;
                float upperObject = BarometerCard[i + 1].ObjectValue;

                if (knobTASValue >= lowerObject && knobTASValue <= upperObject)
                {
                    float lowerAngle = BarometerCard[i].Angle;
                    float upperAngle = BarometerCard[i + 1].Angle;

                    float t = (knobTASValue - lowerObject) / (upperObject - lowerObject);
                    return lowerAngle + t * (upperAngle - lowerAngle);
                }
            }

            return knobTASValue < BarometerCard[0].ObjectValue ? BarometerCard[0].Angle : BarometerCard[BarometerCard.Count - 1].Angle;
        }

    }

}
