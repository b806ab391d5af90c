/*
 * Animates a three-pointer altimeter and its barometric setting card from
 * DataRefSubscriptionManagerSkyview events. Each altitude is split into hundreds, thousands and
 * ten-thousands positions, and each position is mapped through its own table into a target angle.
 * The pressure setting is mapped to a card angle. OnRendering then eases all four RotateTransforms
 * toward their targets along the shorter way round the dial. Handlers and the render loop share
 * state only through the four target fields, and Unsubscribe detaches every handler the
 * constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RenneRia
{
    public class Altimeter
    {
        RotateTransform _hundred, _thousand, _tenthousand, _card;
        private MIP_172 _mainWindow;

        // Target angles
        private float targetHundredAngle = 0;
        private float targetThousandAngle = 0;
        private float targetTenThousandAngle = 0;
        private float targetCardAngle = 0;
        private DateTime lastFrameTime = DateTime.Now;

        // Scaling tables
        private readonly List<(float Value, float Angle)> hundredScaleTable = new List<(float, float)>
        {
            (0, 1.2f), (100, 36.6f), (200, 72.8f), (300, 107.9f), (400, 142.93f),
            (500, 178.62f), (600, 214.72f), (700, 251.74f), (800, 288.1f), (900, 325.03f),
            (1000, 360f)
        };

        private readonly List<(float Value, float Angle)> thousandScaleTable = new List<(float, float)>
        {
            (0, 1.2f), (1000, 36.6f), (2000, 72.8f), (3000, 107.9f), (4000, 142.93f),
            (5000, 178.62f), (6000, 214.72f), (7000, 251.74f), (8000, 288.1f), (9000, 325.03f),
            (10000, 360f)
        };

        private readonly List<(float Value, float Angle)> tenThousandScaleTable = new List<(float, float)>
        {
            (0, 1.2f), (10000, 36.0f), (20000, 72.2f), (30000, 108.5f), (40000, 144.13f),
            (50000, 179.22f), (60000, 215.32f), (70000, 251.14f), (80000, 286.9f), (90000, 323.23f),
            (100000, 360f)
        };
        /// <summary>
        /// Maps the pressure setting in inHg to a card angle. 29.92 sits at 0; lower settings turn
        /// positive up to 185 at 27.9, and higher ones turn negative down to -139.5 at 31.5.
        /// Settings outside 27.9..31.5 clamp to those ends.
        /// </summary>
        private readonly List<(float Value, float Angle)> BarometerCard = new List<(float, float)>
        {
            (27.9f, 185.0f), (29.92f, 0f), (31.5f, -139.5f)
        };




        public Altimeter(RotateTransform hundred ,RotateTransform thousand, RotateTransform tenthousand, RotateTransform card, MIP_172 mainWindow = null)
        {
            _hundred = hundred;
            _thousand = thousand;
            _tenthousand = tenthousand;
            _card = card;
            _mainWindow = mainWindow;

            DataRefSubscriptionManagerSkyview.Instance.Altimeter2 += AltimeterCopilot;
            DataRefSubscriptionManagerSkyview.Instance.Barometer2 += BarometerCopilot;

            // Called after both handlers are attached, so any value it raises reaches them.
            DataRefSubscriptionManagerSkyview.Instance.RetriggerAltimeter();
            CompositionTarget.Rendering += OnRendering;
        }

        public void Unsubscribe(Action<string> loadCurrentAircraft = null)
        {
            DataRefSubscriptionManagerSkyview.Instance.Altimeter2 -= AltimeterCopilot;
            DataRefSubscriptionManagerSkyview.Instance.Barometer2 -= BarometerCopilot;
            CompositionTarget.Rendering -= OnRendering;
        }
        private void AltimeterCopilot(float altitude)
        {
            // Each pointer value is wrapped into its dial's range. Adding the modulus before the
            // second remainder keeps negatives positive, because C# % keeps the dividend's sign:
            // for -50 ft, -50 % 1000 is -50, adding 1000 gives 950, so the hundreds pointer reads
            // 950.
            float hundredValue = ((altitude % 1000) + 1000) % 1000;
            // Kept fractional so the thousands pointer moves continuously: 12,345 ft gives 12.345
            // % 10 = 2.345, scaled back to 2345 and mapped between 72.8 and 107.9 to about 84.9
            // degrees.
            float thousandValue = ((altitude / 1000) % 10 + 10) % 10;
            float tenThousandValue = ((altitude / 10000) % 10 + 10) % 10;

            // For 12,345 ft the hundreds value 345 maps to about 123.7 degrees, and the
            // ten-thousands value 12345 maps to about 44.5.
            targetHundredAngle = MapAltimeterScale(hundredValue, hundredScaleTable);
            targetThousandAngle = MapAltimeterScale(thousandValue * 1000, thousandScaleTable);
            targetTenThousandAngle = MapAltimeterScale(tenThousandValue * 10000, tenThousandScaleTable);

            if (_mainWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ALTText.Content = $"{Math.Round(altitude)} ft";
                });
            }
        }

        private void BarometerCopilot(float obj)
        {
            targetCardAngle = MapBarometerCardAngle(obj);
            if (_mainWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // F2 keeps two decimals, so 29.921 shows as "29.92 inHg".
                    _mainWindow.BAROText.Content = $"{obj:F2} inHg";
                });
            }
        }

        private void OnRendering(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            double deltaTime = (now - lastFrameTime).TotalSeconds;
            lastFrameTime = now;

            // As with airspeed, a long frame gap caps the factor at 1 instead of overshooting.
            double animationFactor = Math.Min(deltaTime * 25, 1.0); // Adjust speed

            // Smoothly animate the hundred turn
            _hundred.Angle = LerpAngle(_hundred.Angle, targetHundredAngle, animationFactor);

            // Smoothly animate the thousand turn
            _thousand.Angle = LerpAngle(_thousand.Angle, targetThousandAngle, animationFactor);

            // Smoothly animate the ten-thousand turn
            _tenthousand.Angle = LerpAngle(_tenthousand.Angle, targetTenThousandAngle, animationFactor);

            _card.Angle = LerpAngle(_card.Angle, targetCardAngle, animationFactor);
        }

        /// <summary>
        /// Works on values normalized to 0..360, so when the hundreds pointer crosses a thousand
        /// feet (about 360 back to 1.2 degrees) it turns forward a little instead of running back a
        /// full circle. From 350 toward 10, delta -340 becomes +20, and at speed 0.5 the result is
        /// 360, which the next call normalizes to 0. The result is not clamped, so the transform
        /// can hold values at or above 360.
        /// </summary>
        private double LerpAngle(double current, double target, double speed)
        {
            // Normalize angles
            current = (current + 360) % 360;
            target = (target + 360) % 360;

            // Determine shortest path
            double delta = target - current;
            if (delta > 180) delta -= 360; // Go counter-clockwise
            else if (delta < -180) delta += 360; // Go clockwise

            // Apply smooth lerp
            return current + delta * speed;
        }


        /// <summary>
        /// Interpolates within the first bracketing segment; offset defaults to 0 and every call
        /// here omits it. The values AltimeterCopilot passes are already wrapped inside each
        /// table's range, so they never reach the fallback after the loop.
        /// </summary>
        private float MapAltimeterScale(float value, List<(float Value, float Angle)> scaleTable, float offset = 0.0f)
        {
            for (int i = 0; i < scaleTable.Count - 1; i++)
            {
                float x1 = scaleTable[i].Value, x2 = scaleTable[i + 1].Value;

                if (value >= x1 && value <= x2)
                {
                    float y1 = scaleTable[i].Angle, y2 = scaleTable[i + 1].Angle;
                    float t = (value - x1) / (x2 - x1);
                    return y1 + t * (y2 - y1) + offset; // 	ALT offset
                }
            }

            return value < 0 ? -Math.Abs(scaleTable[0].Angle) + offset : scaleTable[^1].Angle + offset;  //	ALT offset
        }

        /// <summary>
        /// Same bracketing interpolation over the three-point barometer table.
        /// </summary>
        private float MapBarometerCardAngle(float knobTASValue)
        {
            for (int i = 0; i < BarometerCard.Count - 1; i++)
            {
                float x1 = BarometerCard[i].Value, x2 = BarometerCard[i + 1].Value;

                if (knobTASValue >= x1 && knobTASValue <= x2)
                {
                    float y1 = BarometerCard[i].Angle, y2 = BarometerCard[i + 1].Angle;
                    float t = (knobTASValue - x1) / (x2 - x1);
                    return y1 + t * (y2 - y1);
                }
            }
            return knobTASValue < BarometerCard[0].Value ? BarometerCard[0].Angle : BarometerCard[^1].Angle;
        }
    }
}
