/*
 * Drives a three-pointer altimeter and its barometric setting card from simulator data. Altitude
 * and pressure events from DataRefSubscriptionManagerSkyview only set target angles, found by
 * piecewise-linear lookup in calibration tables, and can also write readouts to labels on the main
 * window through the dispatcher. A per-frame CompositionTarget.Rendering callback then eases each
 * RotateTransform toward its target along the shorter arc, so the needles move smoothly however
 * often data arrives. The target fields are the state shared between the event handlers and the
 * render callback, and Unsubscribe detaches both.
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
    public class Altimeter_SPI
    {
        RotateTransform _hundred;
        RotateTransform _thousand;
        RotateTransform _tenthousand;
        RotateTransform _card;
        MIP_172 _mainWindow;

        // Targets
        float targetHundredAngle = 0;
        /// <summary>
        /// Targets are written by the data handlers and read by OnRendering; the transforms
        /// themselves are changed only in OnRendering.
        /// </summary>
        float targetThousandAngle = 0;
        float targetTenThousandAngle = 0;
        float targetCardAngle = 0;

        /// <summary>
        /// Timestamp of the previous frame; the first frame's gap includes the time since
        /// construction, and if that exceeds 40 ms the first frame snaps the needles straight to
        /// their targets.
        /// </summary>
        DateTime lastFrameTime = DateTime.UtcNow;

        // Tables for Altimeter
        private readonly List<(float ObjectValue, float Angle)> hundredScaleTable =
            new List<(float ObjectValue, float Angle)>
        {
            (0, 1.2f), (100, 36.6f), (200, 72.8f), (300, 107.9f), (400, 142.93f),
            (500, 178.62f), (600, 214.72f), (700, 251.74f), (800, 288.1f), (900, 325.03f), (1000, 360f)
        };

        /// <summary>
        /// Same angles as the hundreds table with values scaled by ten, so the thousands needle at
        /// 2350 ft sits where the hundreds needle would at 235 ft.
        /// </summary>
        private readonly List<(float ObjectValue, float Angle)> thousandScaleTable =
            new List<(float ObjectValue, float Angle)>
        {
            (0, 1.2f), (1000, 36.6f), (2000, 72.8f), (3000, 107.9f), (4000, 142.93f),
            (5000, 178.62f), (6000, 214.72f), (7000, 251.74f), (8000, 288.1f), (9000, 325.03f), (10000, 360f)
        };

        /// <summary>
        /// Has its own angle points, unlike the shared hundreds and thousands angles; 0 and 100000
        /// still map to 1.2 and 360 degrees.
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
        /// Stores the needle and card transforms and attaches the data handlers before calling
        /// RetriggerAltimeter, so anything it raises reaches them; when the window is null, no text
        /// readouts are written.
        /// </summary>
        public Altimeter_SPI(RotateTransform hundred, RotateTransform thousand, RotateTransform tenthousand, RotateTransform card, MIP_172 mainWindow = null)
        {
            _hundred = hundred;
            _thousand = thousand;
            _tenthousand = tenthousand;
            _card = card;
            _mainWindow = mainWindow;

            DataRefSubscriptionManagerSkyview.Instance.Altimeter += AltimeterPilot;
            DataRefSubscriptionManagerSkyview.Instance.Barometer += BarometerPilot;
            DataRefSubscriptionManagerSkyview.Instance.RetriggerAltimeter();

            // Rendering event
            CompositionTarget.Rendering += OnRendering;
        }

        /// <summary>
        /// Detaches both data handlers and the render callback; until this runs, the singleton's
        /// events and CompositionTarget.Rendering keep references to this instance and keep
        /// updating its transforms.
        /// </summary>
        public void Unsubscribe(Action<string> loadCurrentAircraft = null)
        {
            DataRefSubscriptionManagerSkyview.Instance.Altimeter -= AltimeterPilot;
            DataRefSubscriptionManagerSkyview.Instance.Barometer -= BarometerPilot;

            CompositionTarget.Rendering -= OnRendering;
        }

        // Altimeter
        private void AltimeterPilot(float altitude)
        {
            // Splits altitude into per-needle parts; adding 1000 or 10 and taking a second modulo
            // keeps each part non-negative, because C# % keeps the dividend's sign. Example: -250
            // ft gives 750 for the hundreds and 9.75 for the thousands.
            float hundreds = ((altitude % 1000) + 1000) % 1000;
            float thousands = (((altitude / 1000) % 10) + 10) % 10;
            float tenThousands = (((altitude / 10000) % 10) + 10) % 10;

            targetHundredAngle = MapAltimeterScale(hundreds, hundredScaleTable);
            // Thousands and ten-thousands keep their fractions, so those needles move
            // continuously: 2350 ft gives 2.35, looked up as 2350 and interpolated between 72.8
            // and 107.9 to about 85.1 degrees.
            targetThousandAngle = MapAltimeterScale(thousands * 1000, thousandScaleTable);
            targetTenThousandAngle = MapAltimeterScale(tenThousands * 10000, tenThousandScaleTable);

            if (_mainWindow != null)
            {
                // Invoke runs the label write on the UI thread and blocks this handler until it
                // finishes; the readout is rounded to whole feet.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.ALTText.Content = $"{Math.Round(altitude)} ft";
                });
            }
        }

        // Barometer
        private void BarometerPilot(float obj)
        {
            // Example: 30.00 inHg lies in the 29.92 to 31.50 segment, where t is about 0.051,
            // giving about -7.1 degrees.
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
            var now = DateTime.UtcNow;
            // The easing step is frame time times 25, capped at 1. At about 60 frames per second
            // each needle closes roughly 42 percent of its gap per frame, and any frame gap of 40
            // ms or more snaps it to its target.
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
        /// Moves current a fraction speed of the way toward target along the shorter arc. Example:
        /// current 350 and target 10 give a raw delta of -340, corrected to +20, so speed 0.5
        /// returns 360. Results can leave 0 to 360, which the next call normalizes.
        /// </summary>
        private double LerpAngle(double current, double target, double speed)
        {
            // Adding 360 before the modulo normalizes angles down to -360, such as the card's
            // -139.5, which becomes 220.5.
            current = (current + 360) % 360;
            target = (target + 360) % 360;

            double delta = target - current;
            if (delta > 180) delta -= 360;
            else if (delta < -180) delta += 360;

            return current + delta * speed;
        }

        /// <summary>
        /// Finds the first segment that contains value and interpolates linearly within it; a value
        /// on a shared breakpoint matches the earlier segment, which gives the same angle. Values
        /// above the table give the last angle, and values below zero give the negated first angle.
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

                    float t = (value - lowerObject) / (upperObject - lowerObject);
                    return lowerAngle + t * (upperAngle - lowerAngle);
                }
            }
            return value < 0 ? -Math.Abs(scaleTable[0].Angle) : scaleTable[scaleTable.Count - 1].Angle;

        }

        /// <summary>
        /// Same lookup over the three-point pressure table, where the angle falls as pressure
        /// rises; pressures outside 27.90 to 31.50 clamp to the end angles 185 and -139.5.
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
