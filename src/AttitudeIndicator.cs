/*
 * Animates attitude-indicator artwork for three data sources. The first two classes take roll,
 * pitch, adjustment, engine and vacuum events from DataRefSubscriptionManagerSkyview, and the
 * third takes bank, pitch, bars and engine events from WASimSkyview. In each class the event
 * handlers only turn incoming values into targets, by clamping roll, scaling pitch or mapping
 * through a lookup table. A CompositionTarget.Rendering callback then moves a rotation, two
 * vertical offsets and an off-flag rotation part of the way toward their targets every frame. The
 * first two classes scale that step by frame time for roll and pitch, while the third uses fixed
 * per-frame fractions. Each class is released with Unsubscribe.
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
    /// <summary>
    /// Pitch is scaled at three display units per degree, and roll and pitch can be mirrored into
    /// main-window labels.
    /// </summary>
    public class AttitudeIndicator
    {
        RotateTransform AIRotation;
        TranslateTransform HorizonPosition;
        TranslateTransform HoopPosition;
        RotateTransform OffPosition;
        MIP_172 _mainWindow;

        // Targets
        float targetAngle = 0;
        float targetPosition = 0;
        float targetHoopPosition = 0;

        /// <summary>
        /// Compared for exact equality with 1 and 0 in OnRendering, so these values act as flags.
        /// </summary>
        float engineState = 0;
        float vacuumState = 0;

        DateTime lastFrameTime = DateTime.Now;

        // Turn Bank Values
        private readonly List<(float ObjectValue, float Angle)> hoopTable =
            new List<(float ObjectValue, float Angle)>
        {
            (-30f, 330f), (0f, 215f), (30f, 116f)
        };

        /// <summary>
        /// Attaches all five handlers before calling RetriggerAttitudeIndicator, so anything it
        /// raises reaches them, and then starts the per-frame callback.
        /// </summary>
        public AttitudeIndicator(RotateTransform aiRotation, TranslateTransform horizonPosition, TranslateTransform hoopPosition, RotateTransform offPosition, MIP_172 mainWindow = null)
        {
            AIRotation = aiRotation;
            HorizonPosition = horizonPosition;
            HoopPosition = hoopPosition;
            OffPosition = offPosition;
            _mainWindow = mainWindow;

            DataRefSubscriptionManagerSkyview.Instance.Roll += OnRollChanged;
            DataRefSubscriptionManagerSkyview.Instance.Engine += OnEngineChanged;
            DataRefSubscriptionManagerSkyview.Instance.Pitch += OnPitchChangedG1000;
            DataRefSubscriptionManagerSkyview.Instance.AHAdjust += OnAHAdjustChangedG1000;
            DataRefSubscriptionManagerSkyview.Instance.Vacuum += OnVacuumChanged;

            DataRefSubscriptionManagerSkyview.Instance.RetriggerAttitudeIndicator();

            // Rendering
            CompositionTarget.Rendering += OnRendering;
        }

        /// <summary>
        /// Removes every handler added in the constructor; without this call, the singleton and the
        /// rendering event keep this instance alive and animating.
        /// </summary>
        public void Unsubscribe()
        {
            DataRefSubscriptionManagerSkyview.Instance.Roll -= OnRollChanged;
            DataRefSubscriptionManagerSkyview.Instance.Engine -= OnEngineChanged;
            DataRefSubscriptionManagerSkyview.Instance.Pitch -= OnPitchChangedG1000;
            DataRefSubscriptionManagerSkyview.Instance.AHAdjust -= OnAHAdjustChangedG1000;
            DataRefSubscriptionManagerSkyview.Instance.Vacuum -= OnVacuumChanged;

            CompositionTarget.Rendering -= OnRendering;
        }

        /// <summary>
        /// Negates roll so the artwork turns against the bank, then clamps the result to plus or
        /// minus 90. Example: roll 20 gives -20, and roll -120 gives 120, clamped to 90. The label
        /// still shows the raw roll.
        /// </summary>
        private void OnRollChanged(float roll)
        {
            float checkRoll = -roll;

            if (checkRoll >= 90f)
            {
                targetAngle = 90f;
            }
            else if (checkRoll <= -90f)
            {
                targetAngle = -90f;
            }
            else
            {
                targetAngle = checkRoll;
            }

            if (_mainWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.RollText.Content = $"{roll:F2}°";
                });
            }
        }

        private void OnEngineChanged(float engine)
        {
            engineState = engine;
        }

        private void OnVacuumChanged(float vacuum)
        {
            vacuumState = vacuum;
        }

        private void OnPitchChangedG1000(float pitch)
        {
            // Three units per degree, so 5 degrees of pitch moves the horizon target to 15.
            targetPosition = pitch * 3;

            if (_mainWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.PitchText.Content = $"{pitch:F2}°";
                });
            }
        }

        private void OnAHAdjustChangedG1000(float adjust)
        {
            // Example: 15 lies halfway between 0 and 30 in hoopTable, giving 215 + 0.5 times (116
            // - 215) = 165.5.
            targetHoopPosition = MapHoopToPosition(adjust);
        }

        /// <summary>
        /// Roll and horizon use the frame-time step of 25 per second, capped at 1, so they settle
        /// at the same rate at any frame rate. The hoop and off flag use fixed per-frame fractions,
        /// so their speed follows the frame rate.
        /// </summary>
        private void OnRendering(object? sender, EventArgs e)
        {
            // Get Framerate
            var now = DateTime.Now;
            double deltaTime = (now - lastFrameTime).TotalSeconds;
            lastFrameTime = now;

            // Speed Factor
            double speed = Math.Min(deltaTime * 25, 1.0);

            // Smooth Interpolation
            AIRotation.Angle = Lerp(AIRotation.Angle, targetAngle, speed);
            HorizonPosition.Y = Lerp(HorizonPosition.Y, targetPosition, speed);

            // A fixed 0.1 per frame leaves 0.9 to the power n of the gap after n frames, which is
            // about 35 percent after 10 frames.
            double newHoopSpeed = 0.1f;
            HoopPosition.Y = Lerp(HoopPosition.Y, targetHoopPosition, newHoopSpeed);

            double turnaroundSpeed = 0.05f;
            double ahStartSpeed = 0.01f;

            // The flag swings toward -90 only while engine is exactly 1 and vacuum is exactly 0,
            // and otherwise returns to 0. At 0.01 per frame about 37 percent of the swing remains
            // after 100 frames; the return at 0.05 leaves under 5 percent after 60 frames.
            if (engineState == 1 && vacuumState == 0)
            {
                OffPosition.Angle = Lerp(OffPosition.Angle, -90, ahStartSpeed);
            }
            else
            {
                OffPosition.Angle = Lerp(OffPosition.Angle, 0, turnaroundSpeed);
            }
        }

        /// <summary>
        /// The first matching segment wins, and input outside -30 to 30 clamps to the end values
        /// 330 and 116.
        /// </summary>
        private float MapHoopToPosition(float hoopValue)
        {
            for (int i = 0; i < hoopTable.Count - 1; i++)
            {
                float lowerObject = hoopTable[i].ObjectValue;
                float upperObject = hoopTable[i + 1].ObjectValue;

                if (hoopValue >= lowerObject && hoopValue <= upperObject)
                {
                    float lowerAngle = hoopTable[i].Angle;
                    float upperAngle = hoopTable[i + 1].Angle;

                    float t = (hoopValue - lowerObject) / (upperObject - lowerObject);
                    return lowerAngle + t * (upperAngle - lowerAngle);
                }
            }
            return hoopValue < hoopTable[0].ObjectValue ? hoopTable[0].Angle : hoopTable[hoopTable.Count - 1].Angle;
        }

        /// <summary>
        /// Plain linear step with no angle wrapping: speed 1 returns target and speed 0 returns
        /// current.
        /// </summary>
        private double Lerp(double current, double target, double speed)
        {
            return current + (target - current) * speed;
        }

    }

    /// <summary>
    /// Same structure as AttitudeIndicator, with its own hoop calibration, half the pitch scale, a
    /// slower frame-time factor and no text readouts.
    /// </summary>
    public class AttitudeIndicator_SPI
    {
        RotateTransform AIRotation;
        TranslateTransform HorizonPosition;
        TranslateTransform HoopPosition;
        RotateTransform OffPosition;

        DateTime lastFrameTime = DateTime.UtcNow;

        // Targets
        float targetAngle = 0;
        float targetPosition = 0;
        float targetHoopPosition = 0;

        float engineState = 0;
        float vacuumState = 0;

        // Turn Bank Values
        private readonly List<(float ObjectValue, float Angle)> hoopTable =
            new List<(float ObjectValue, float Angle)>
        {
            (-30f, 215f), (0f, 141f), (30f, 78f)
        };

        public AttitudeIndicator_SPI(RotateTransform aiRotation, TranslateTransform horizonPosition, TranslateTransform hoopPosition, RotateTransform offPosition)
        {
            AIRotation = aiRotation;
            HorizonPosition = horizonPosition;
            HoopPosition = hoopPosition;
            OffPosition = offPosition;

            DataRefSubscriptionManagerSkyview.Instance.Roll += OnRollChanged;
            DataRefSubscriptionManagerSkyview.Instance.Engine += OnEngineChanged;
            DataRefSubscriptionManagerSkyview.Instance.Pitch += OnPitchChangedSPI;
            DataRefSubscriptionManagerSkyview.Instance.AHAdjust += OnAHAdjustChangedSPI;
            DataRefSubscriptionManagerSkyview.Instance.Vacuum += OnVacuumChanged;

            DataRefSubscriptionManagerSkyview.Instance.RetriggerAttitudeIndicator();

            // Rendering
            CompositionTarget.Rendering += OnRendering;
        }

        public void Unsubscribe()
        {
            DataRefSubscriptionManagerSkyview.Instance.Roll -= OnRollChanged;
            DataRefSubscriptionManagerSkyview.Instance.Engine -= OnEngineChanged;
            DataRefSubscriptionManagerSkyview.Instance.Pitch -= OnPitchChangedSPI;
            DataRefSubscriptionManagerSkyview.Instance.AHAdjust -= OnAHAdjustChangedSPI;
            DataRefSubscriptionManagerSkyview.Instance.Vacuum -= OnVacuumChanged;

            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnVacuumChanged(float vacuum)
        {
            vacuumState = vacuum;
        }

        private void OnRollChanged(float roll)
        {
            // Same negation and 90-degree clamp as AttitudeIndicator, without a label update.
            float checkRoll = -roll;

            if (checkRoll >= 90f)
            {
                targetAngle = 90f;
            }
            else if (checkRoll <= -90f)
            {
                targetAngle = -90f;
            }
            else
            {
                targetAngle = checkRoll;
            }
        }

        private void OnEngineChanged(float engine)
        {
            engineState = engine;
        }

        private void OnPitchChangedSPI(float pitch)
        {
            // At 1.5 units per degree, 10 degrees of pitch targets an offset of 15.
            targetPosition = pitch * 1.5f;
        }

        private void OnAHAdjustChangedSPI(float adjust)
        {
            // Uses this class's table: 15 gives 141 + 0.5 times (78 - 141) = 109.5.
            targetHoopPosition = MapHoopToPosition(adjust);
        }


        private void OnRendering(object? sender, EventArgs e)
        {
            // Get Framerate
            var now = DateTime.UtcNow;
            // With a factor of 10 per second, at about 60 frames per second roll and pitch close
            // about 17 percent of their gap per frame, and a pause of 100 ms or more snaps them.
            double deltaTime = (now - lastFrameTime).TotalSeconds;
            lastFrameTime = now;

            // Speed Factor
            double speed = Math.Min(deltaTime * 10, 1.0);

            // Smooth Interpolation
            AIRotation.Angle = Lerp(AIRotation.Angle, targetAngle, speed);
            HorizonPosition.Y = Lerp(HorizonPosition.Y, targetPosition, speed);

            double newHoopSpeed = 0.1f;
            HoopPosition.Y = Lerp(HoopPosition.Y, targetHoopPosition, newHoopSpeed);

            double turnaroundSpeed = 0.05f;
            double ahStartSpeed = 0.01f;

            // Same exact-value engine and vacuum test and the same fixed per-frame rates as
            // AttitudeIndicator.
            if (engineState == 1 && vacuumState == 0)
            {
                OffPosition.Angle = Lerp(OffPosition.Angle, -90, ahStartSpeed);
            }
            else
            {
                OffPosition.Angle = Lerp(OffPosition.Angle, 0, turnaroundSpeed);
            }
        }

        /// <summary>
        /// Input outside -30 to 30 clamps to 215 and 78.
        /// </summary>
        private float MapHoopToPosition(float hoopValue)
        {
            for (int i = 0; i < hoopTable.Count - 1; i++)
            {
                float lowerObject = hoopTable[i].ObjectValue;
                float upperObject = hoopTable[i + 1].ObjectValue;

                if (hoopValue >= lowerObject && hoopValue <= upperObject)
                {
                    float lowerAngle = hoopTable[i].Angle;
                    float upperAngle = hoopTable[i + 1].Angle;

                    float t = (hoopValue - lowerObject) / (upperObject - lowerObject);
                    return lowerAngle + t * (upperAngle - lowerAngle);
                }
            }
            return hoopValue < hoopTable[0].ObjectValue ? hoopTable[0].Angle : hoopTable[hoopTable.Count - 1].Angle;
        }

        private double Lerp(double current, double target, double speed)
        {
            return current + (target - current) * speed;
        }
    }

    /// <summary>
    /// Bank, pitch and bars values arrive on a -1 to 1 scale from WASimSkyview, and there is an
    /// integer engine state but no vacuum input.
    /// </summary>
    public class AttitudeIndicator_MSFS
    {
        RotateTransform AIRotation;
        TranslateTransform HorizonPosition;
        TranslateTransform HoopPosition;
        RotateTransform OffPosition;
        MIP_172 _mainWindow;

        // Targets
        float targetAngle = 0;
        float targetPosition = 0;
        float targetHoopPosition = 0;

        int engineState = 0;

        // Turn Bank Values
        private readonly List<(float ObjectValue, float Angle)> hoopTable =
            new List<(float ObjectValue, float Angle)>
        {
            (-1f, 330f), (0f, 222f), (1f, 116f)
        };

        /// <summary>
        /// Attaches the handlers first, then subscribes to rendering, and only then calls
        /// RetriggerEvents.
        /// </summary>
        public AttitudeIndicator_MSFS(RotateTransform aiRotation, TranslateTransform horizonPosition, TranslateTransform hoopPosition, RotateTransform offPosition, MIP_172 mainWindow = null)
        {
            AIRotation = aiRotation;
            HorizonPosition = horizonPosition;
            HoopPosition = hoopPosition;
            OffPosition = offPosition;
            _mainWindow = mainWindow;

            // Subscribe to WASim Events
            WASimSkyview.Instance.OnAttitudeBarsChanged += AttitudeBars;
            WASimSkyview.Instance.OnAttitudeBankChanged += AttitudeBank;
            WASimSkyview.Instance.OnAttitudePitchChanged += AttitudePitch;
            WASimSkyview.Instance.OnEngineComChanged += EngineCheck;

            // Rendering
            CompositionTarget.Rendering += OnRendering;

            WASimSkyview.Instance.RetriggerEvents();
        }

        public void Unsubscribe()
        {
            WASimSkyview.Instance.OnAttitudeBarsChanged -= AttitudeBars;
            WASimSkyview.Instance.OnAttitudeBankChanged -= AttitudeBank;
            WASimSkyview.Instance.OnAttitudePitchChanged -= AttitudePitch;
            WASimSkyview.Instance.OnEngineComChanged -= EngineCheck;

            // Rendering
            CompositionTarget.Rendering -= OnRendering;
        }

        private void AttitudeBars(float obj)
        {
            // Example: 0.5 maps to 222 + 0.5 times (116 - 222) = 169, and values beyond -1 or 1
            // clamp to 330 or 116.
            targetHoopPosition = MapHoopToPosition(obj);
        }

        private void AttitudeBank(float obj)
        {
            // Bank maps linearly without clamping: 0.5 gives 45 degrees and 1.2 gives 108. Roll is
            // not negated here, and the label shows the mapped angle.
            targetAngle = Map(obj, -1f, 1f, -90, 90);

            if (_mainWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.RollText.Content = $"{targetAngle:F2}°";
                });
            }
        }

        private void AttitudePitch(float obj)
        {
            // The output range is reversed, so a rising input lowers the target: 0.25 gives -25.
            // The pitch label shows this mapped offset.
            targetPosition = Map(obj, -1f, 1f, 100, -100);

            if (_mainWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _mainWindow.PitchText.Content = $"{targetPosition:F2}°";
                });
            }
        }

        private void EngineCheck(int obj)
        {
            engineState = obj;
        }

        /// <summary>
        /// Every step is a fixed fraction per frame with no frame-time scaling, so the animation
        /// runs faster at higher frame rates. Roll and pitch use 0.05, the hoop uses 0.8 and nearly
        /// reaches its target each frame, and the off flag moves at 0.007 in both directions.
        /// </summary>
        private void OnRendering(object? sender, EventArgs e)
        {
            double turnaroundSpeed = 0.05f;
            double newHoopSpeed = 0.007f;
            double HoopGPSpeed = 0.8f;

            // Smooth Interpolation
            AIRotation.Angle = Lerp(AIRotation.Angle, targetAngle, turnaroundSpeed);
            HorizonPosition.Y = Lerp(HorizonPosition.Y, targetPosition, turnaroundSpeed);
            HoopPosition.Y = Lerp(HoopPosition.Y, targetHoopPosition, HoopGPSpeed);

            // Engine state alone decides: exactly 1 swings the flag toward -90, and any other
            // value brings it back to 0.
            if (engineState == 1)
            {
                OffPosition.Angle = Lerp(OffPosition.Angle, -90, newHoopSpeed);
            }
            else
            {
                OffPosition.Angle = Lerp(OffPosition.Angle, 0, newHoopSpeed);
            }

        }

        private double Lerp(double current, double target, double speed)
        {
            return current + (target - current) * speed;
        }

        /// <summary>
        /// Linear rescale from one range to another; equal in_min and in_max make the float
        /// division yield infinity or NaN. Example: x of 0 mapped from -1..1 to 100..-100 gives 0.
        /// </summary>
        private float Map(float x, float in_min, float in_max, float out_min, float out_max)
        {
            return (float)(x - in_min) * (out_max - out_min) / (in_max - in_min) + out_min;
        }

        /// <summary>
        /// Same first-matching-segment lookup over the -1 to 1 table.
        /// </summary>
        private float MapHoopToPosition(float hoopValue)
        {
            for (int i = 0; i < hoopTable.Count - 1; i++)
            {
                float lowerObject = hoopTable[i].ObjectValue;
                float upperObject = hoopTable[i + 1].ObjectValue;

                if (hoopValue >= lowerObject && hoopValue <= upperObject)
                {
                    float lowerAngle = hoopTable[i].Angle;
                    float upperAngle = hoopTable[i + 1].Angle;

                    float t = (hoopValue - lowerObject) / (upperObject - lowerObject);
                    return lowerAngle + t * (upperAngle - lowerAngle);
                }
            }
            return hoopValue < hoopTable[0].ObjectValue ? hoopTable[0].Angle : hoopTable[hoopTable.Count - 1].Angle;
        }

    }

}
