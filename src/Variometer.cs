/*
 * Turns incoming vertical speed into a needle angle and eases the needle toward it on every
 * rendered frame. The handler clamps the value and converts it through a piecewise-linear table,
 * and only stores the result as the target. The render callback then moves the transform a share
 * of the remaining distance each frame. The constructor asks the shared manager to retrigger the
 * current value, so a new instance starts at the latest reading instead of zero. Unsubscribe must
 * be called to detach it from both events.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace RenneRia
{
    public class Variometer
    {
        private RotateTransform NeedleTransform;

        private float targetAngle = 0;

        private DateTime lastFrameTime = DateTime.UtcNow;

        /// <summary>
        /// Entries must stay in ascending vsi order, because MapVsiToAngle walks neighbouring pairs
        /// and takes the first pair that brackets the value.
        /// </summary>
        private readonly List<(float vsi, float angleDeg)> vsiTable = new List<(float, float)>
        {
            (-2000f, -172.8f),
            (-1500f, -129.7f),
            (-1000f, -79.5f),
            (-900f, -70.8f),
            (-800f, -61.8f),
            (-700f, -52.8f),
            (-600f, -43.6f),
            (-500f, -35f),
            (-400f, -28.3f),
            (-300f, -21f),
            (-200f, -14.5f),
            (-100f, -7.5f),
            (0, 1f),
            (100f, 7.5f),
            (200f, 14.5f),
            (300f, 21f),
            (400f, 28.3f),
            (500f, 35f),
            (600f, 43.6f),
            (700f, 52.8f),
            (800f, 61.8f),
            (900f, 70.8f),
            (1000f, 79.5f),
            (1500f, 129.7f),
            (2000f, 172.8f)
        };

        public Variometer(RotateTransform needleTransform)
        {
            NeedleTransform = needleTransform;

            DataRefSubscriptionManagerSkyview.Instance.VSI += VSIHandler;

            DataRefSubscriptionManagerSkyview.Instance.RetriggerVariometer();

            CompositionTarget.Rendering += OnRendering;
        }

        public void Unsubscribe()
        {
            DataRefSubscriptionManagerSkyview.Instance.VSI -= VSIHandler;

            // Rendering is a static event, so without this line the instance stays referenced and
            // keeps writing to the needle.
            CompositionTarget.Rendering -= OnRendering;
        }

        private void VSIHandler(float obj)
        {

            // Clamping to the table's ends means the loop below finds a bracketing pair for any
            // ordinary number.
            float vsiValue = Math.Clamp(obj, -2000f, 2000f); // doesnt allow VSI above 2000

            targetAngle = MapVsiToAngle(vsiValue);
        }

        private void OnRendering(object sender, EventArgs e)
        {
            DateTime current = DateTime.UtcNow;
            double deltaS = (current - lastFrameTime).TotalSeconds;
            lastFrameTime = current;

            // At 60 frames per second the factor is about 0.42. Any frame gap over 0.04 s caps it
            // at 1, so the needle jumps straight to the target.
            double factor = Math.Min(deltaS * 25, 1.0); // Speed control.

            // Small threshold to avoid over-correcting tiny differences
            if (Math.Abs(targetAngle - NeedleTransform.Angle) > 0.001)
            {
                NeedleTransform.Angle = Lerp(NeedleTransform.Angle, targetAngle, factor);
            }
        }

        private const double precisionFix = 0.001; // This is a precision fix

        private double Lerp(double current, double target, double speed)
        {
            // Snapping once within 0.001 puts the needle exactly on target. The caller's matching
            // 0.001 check then stops further writes.
            if (Math.Abs(target - current) < precisionFix)
                return target;
            return current + (target - current) * speed;
        }

        private float MapVsiToAngle(float vsiValue)
        {
            for (int i = 0; i < vsiTable.Count - 1; i++)
            {
                float x0 = vsiTable[i].vsi;
                float x1 = vsiTable[i + 1].vsi;

                if (vsiValue >= x0 && vsiValue <= x1)
                {
                    float y0 = vsiTable[i].angleDeg;
                    float y1 = vsiTable[i + 1].angleDeg;

                    // t is the fraction across the segment. For example, 250 lies between (200,
                    // 14.5) and (300, 21), which gives t = 0.5 and an angle of 17.75.
                    float t = (vsiValue - x0) / (x1 - x0);
                    return y0 + t * (y1 - y0);
                }
            }
            // This is reached only when no pair matched. Values below the first entry take its
            // angle, and anything else takes the last entry's angle.
            return vsiValue < vsiTable[0].vsi ? vsiTable[0].angleDeg : vsiTable[^1].angleDeg;
        }
    }
}
