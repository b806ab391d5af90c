using System;
using System.Windows;
using System.Windows.Media;


namespace RenneRia
{
    /// <summary>
    /// Each instance hooks the shared subscription manager and the render loop in its constructor,
    /// so Unsubscribe must be called before the transforms are discarded or the handlers keep
    /// running.
    /// </summary>
    public class DirectionalGyro
    {
        // This class handles the Gyro, heading and power indicator for the DirectionalGyro.
        // It communicates with DataRefSubscriptionManagerSkyview to get and keep the infos to and from the Server actual.

        // To Animate the Main instruments to look smoothly animated and behave like simulation, and not feel "robotic"
        private RotateTransform GyroTransform;
        private RotateTransform HdgTransform;
        private RotateTransform EngineTransform;

        // The actual values they should show, updated late and stored.
        private float targetGyro = 0;
        private float targetHdg = 0;
        private float targetEng = 0;

        // A timer suited for animation.
        private DateTime lastFrameTime = DateTime.UtcNow;

        // Constructor
        public DirectionalGyro(RotateTransform gyroTransform, RotateTransform hdgTransform, RotateTransform engTransform)
        {
            // Set the transforms to the ones used in this instance
            GyroTransform = gyroTransform;
            HdgTransform = hdgTransform;
            EngineTransform = engTransform;

            // Subscribe to the global event manager
            DataRefSubscriptionManagerSkyview.Instance.Gyro += GyroHandler;
            DataRefSubscriptionManagerSkyview.Instance.Heading += HeadingHandler;
            DataRefSubscriptionManagerSkyview.Instance.Engine += EngineHandler;

            // Retrigger events
            DataRefSubscriptionManagerSkyview.Instance.RetriggerDirectionalGyro();

            // Allows this method be called at each frame so it can animate.
            CompositionTarget.Rendering += OnRendering; // Called at the rendering start of a frame.
        }

        //Unsubscribe is needed to ensure the instance does not received updated values anymore, assigned to itself.
        public void Unsubscribe()
        {
            DataRefSubscriptionManagerSkyview.Instance.Gyro -= GyroHandler;
            DataRefSubscriptionManagerSkyview.Instance.Heading -= HeadingHandler;
            DataRefSubscriptionManagerSkyview.Instance.Engine -= EngineHandler;

            CompositionTarget.Rendering -= OnRendering;
        }

        // Gyro, is inversed, to be shown on our gyro instrument
        private void GyroHandler(float obj)
        {
            targetGyro = -obj;
        }

        // Heading, adds it with gyro, to have an accurate degree to compare with gyro on our heading instrument.
        private void HeadingHandler(float obj)
        {
            // This uses whatever targetGyro holds when the heading arrives, so a heading that
            // comes before its gyro update is offset by the previous gyro value.
            targetHdg = obj + targetGyro;
        }

        // Turns on or off the engine gauge/light based on if engine is on
        private void EngineHandler(float obj)
        {
            targetEng = obj;
        }

        // Called on each frame, to animate the Gyro instrument, in it.
        private void OnRendering(object sender, EventArgs e)
        {
            DateTime current = DateTime.UtcNow;
            // The first frame measures from construction time, so a long gap before the first
            // render gives a large step.
            double deltaS = (current - lastFrameTime).TotalSeconds;
            lastFrameTime = current;

            // At 60 frames per second deltaS is about 0.0167, giving a factor near 0.42 per frame.
            // A stall longer than 0.04 s caps the factor at 1, and the needle moves straight to the
            // target.
            double factor = Math.Min(deltaS * 25, 1.0); // Dictate the speed of the animation
            // The engine gauge ignores frame time. It closes 0.7 percent of the remaining gap per
            // frame, so its speed depends on the frame rate.
            double divisor = 0.007f; // Dictate the speed of the engine gauge movment

            GyroTransform.Angle = LerpAngle(GyroTransform.Angle, targetGyro, factor);
            HdgTransform.Angle = LerpAngle(HdgTransform.Angle, targetHdg, factor);

            // Only an exact 1 moves the gauge to -90. Any other value, including a fraction,
            // returns it to 0.
            if (targetEng == 1)
            {
                EngineTransform.Angle = Lerp(EngineTransform.Angle, -90, divisor);
            }
            else
            {
                EngineTransform.Angle = Lerp(EngineTransform.Angle, 0, divisor);
            }
        }

        // Calculate the linear interpolated angle between current and target, walked with 360 degree change.
        private double LerpAngle(double current, double target, double speed) // Current, Target and speed of the animation
        {
            double diff = WrapAngle(target - current); // Check if the value walks over 0 -> 360

            // After WrapAngle the diff is in 0..360, so only the > 180 branch can fire. Example:
            // current 350, target 10 gives 20, and the needle takes the short way round.
            if (diff > 180)
                diff -= 360;
            else if (diff < -180)
                diff += 360;

            // The result is not wrapped, so the transform angle can drift beyond 0..360 over many
            // turns. The rendered rotation is the same either way.
            return current + diff * speed; // Returns the animation, intrapolated with the change of degree
        }

        // WrapAngle to keep all within 0->360, even with negative values.
        private double WrapAngle(double angle)
        {
            // C# % keeps the sign of the dividend, so -30 % 360 is -30 and needs the extra +360.
            angle %= 360;
            if (angle < 0)
                angle += 360;
            return angle;
        }

        // To make all animations not linear between value change, creates a linear blend of degree over time.
        private double Lerp(double current, double target, double speed)
        {
            return current + (target - current) * speed;
        }
    }
}
