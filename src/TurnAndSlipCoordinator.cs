using System;
using System.Windows.Media;
using System.Windows.Controls;

namespace RenneRia
{
    /// <summary>
    /// Animates the turn-rate plane and the slip ball. It also shows a battery image that follows
    /// the Battery value.
    /// </summary>
    public class TurnAndSlipCoordinator
    {
        private RotateTransform PlaneRotate;
        private TranslateTransform SlipTransform;
        private Image BatteryImage;

        private float targetAngle = 0, targetPositionX = 0, targetPositionY = 0, isBatteryOn = 0;

        /// <summary>
        /// This uses local time, unlike the other instruments. A clock or daylight-saving change
        /// makes deltaS jump, which can produce a negative or very large factor for one frame.
        /// </summary>
        private DateTime lastFrameTime = DateTime.Now;

        public TurnAndSlipCoordinator(RotateTransform planeRotate, TranslateTransform slipPosition, Image batteryImage)
        {
            PlaneRotate = planeRotate;
            SlipTransform = slipPosition;
            BatteryImage = batteryImage;

            DataRefSubscriptionManagerSkyview.Instance.TurnRate += TurnRate;
            DataRefSubscriptionManagerSkyview.Instance.SlipDeg += SlipDeg;
            DataRefSubscriptionManagerSkyview.Instance.Battery += Battery;

            DataRefSubscriptionManagerSkyview.Instance.RetriggerTurnAndSlip();

            CompositionTarget.Rendering += OnRendering;
        }

        public void Unsubscribe()
        {
            DataRefSubscriptionManagerSkyview.Instance.TurnRate -= TurnRate;
            DataRefSubscriptionManagerSkyview.Instance.SlipDeg -= SlipDeg;
            DataRefSubscriptionManagerSkyview.Instance.Battery -= Battery;

            CompositionTarget.Rendering -= OnRendering;
        }

        // Calculates the rotation
        private void TurnRate(float obj)
        {
            float turnRateDegree = obj;

            // The incoming value is capped at ±60, the widest rotation the plane symbol is given.
            if (turnRateDegree >= 60)
            {
                // If the incoming value is over or same as 60, 
                // rotate to 60 (max value rotate)
                targetAngle = 60;
            }

            else if (turnRateDegree <= -60)
            {
                // If the incoming value is under or same as -60,
                // rotate to -60 (max value rotate)

                targetAngle = -60;
            }

            else
            {
                targetAngle = turnRateDegree;
            }
        }

        // Calculates the translation
        private void SlipDeg(float obj)
        {
            float slipDeg = obj;

            if (slipDeg >= 10)
            {
                slipDeg = 10;
            }
            else if (slipDeg <= -10)
            {
                slipDeg = -10;
            }

            // The mapping is inverted, so slip -10 goes to X 75 and +10 to -75. Slip 5 gives
            // -37.5.
            targetPositionX = Map(slipDeg, -10, 10, 75, -75);
            // Y uses the magnitude, so the ball rises by up to 6 units either way. Slip ±5 gives
            // -3.
            targetPositionY = Map(Math.Abs(slipDeg), 0, 10, 0, -6);
        }

        // Check if battery is active or not
        private void Battery(float obj)
        {
            isBatteryOn = obj;
        }

        private void OnRendering(object sender, EventArgs e)
        {
            DateTime current = DateTime.Now;
            double deltaS = (current - lastFrameTime).TotalSeconds;
            lastFrameTime = current;

            // At 60 frames per second the factor is about 0.42. A frame gap over 0.04 s caps it
            // at 1, so the plane moves straight to the target.
            double factor = Math.Min(deltaS * 25, 1.0); // Speed control.

            // This skips the rotation once it is within 0.001 degrees. The slip lines below have
            // no such threshold.
            if (Math.Abs(targetAngle - PlaneRotate.Angle) > 0.001)
            {
                PlaneRotate.Angle = Lerp(PlaneRotate.Angle, targetAngle, factor);
            }
            SlipTransform.X = Lerp(SlipTransform.X, targetPositionX, factor);
            SlipTransform.Y = Lerp(SlipTransform.Y, targetPositionY, factor);

            // Values other than exactly 0 or 1 leave the visibility unchanged.
            if (isBatteryOn == 0) // If battery is 0 it means it's on
            {
                BatteryImage.Visibility = System.Windows.Visibility.Visible;
            }
            else if (isBatteryOn == 1) // If battery is 1 it means it's OFF
            {
                BatteryImage.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private double Lerp(double current, double target, double speed)
        {
            return current + (target - current) * speed;
        }

        private float Map(float x, float in_min, float in_max, float out_min, float out_max)
        {
            // This does not guard in_max == in_min. Both callers pass distinct bounds.
            return (x - in_min) * (out_max - out_min) / (in_max - in_min) + out_min;
        }

    }
}
