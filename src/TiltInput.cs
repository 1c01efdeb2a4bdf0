using UnityEngine;

/// <summary>
/// Gives a steering angle in degrees, roughly -180 to 180, from the gravity direction, smoothed by
/// a moving average and mirrored when the mirror camera is on.
/// </summary>
public class TiltInput : MonoBehaviour
{
    public float CurrentAngle { get; private set; }
    public MirrorCamera MirrorCamera;

    public static bool IsSupportedByDevice()
    {
        return SystemInfo.supportsAccelerometer;
    }

    void Awake()
    {
        // Gyro gravity is already smoothed, so it gets a 2-sample window; raw accelerometer data
        // is noisier and gets 10 samples.
        currentGyro = SystemInfo.supportsGyroscope ? Input.gyro : null;
        filter = new MovingAverageFilter(currentGyro != null ? 2 : 10);
    }

    void OnEnable()
    {
        if (currentGyro != null)
        {
            currentGyro.enabled = true;
        }

        // Clears the filter so samples from before the component was disabled are not blended into
        // the new angle.
        filter.Reset();
    }

    void OnDisable()
    {
        if (currentGyro != null)
        {
            currentGyro.enabled = false;
        }
    }

    void Update()
    {
        Vector3 downVector = (currentGyro != null) ? currentGyro.gravity : Input.acceleration;
        var downVectorXY = new Vector2(downVector.x, downVector.y); // Exclude z-axis, so we don't have side-effects when reaching 90/-90 degree angles
        const float minMagnitude = 0.1f; // Low magnitudes are a bigger source of undesired noise, so we ignore those
        // Compares squared length, so 0.1 here means a length of about 0.32; on such frames the
        // previous CurrentAngle is kept.
        if (downVectorXY.sqrMagnitude < minMagnitude)
        {
            return;
        }
        const float RadToDeg = 180 / Mathf.PI;
        // Upright with gravity straight down (x=0, y=-1) gives Atan2(0, 1) = 0 degrees; tilting so
        // x=1, y=0 gives 90.
        float angle = Mathf.Atan2(downVectorXY.x, -downVectorXY.y) * RadToDeg; // Rotation around z-axis, pointing downwards
        if (angle > 180)
        {
            angle -= 360;
        }
        // Negated while the mirror camera is enabled, so steering follows the mirrored view.
        CurrentAngle = (MirrorCamera.enabled ? -1 : +1) * filter.Update(angle);
    }

    private Gyroscope currentGyro;

    private MovingAverageFilter filter;
    
    private class MovingAverageFilter
    {
        private readonly int bufferLength;

        /// <summary>
        /// A record of the last N raw values, used for the moving average calculation.
        /// </summary>
        private readonly float[] buffer;

        /// <summary>
        /// Index into buffer where the next raw value should be written.
        /// </summary>
        private int currentBufferIndex;

        /// <summary>
        /// A running sum of the current values in the buffer, needed for efficient calculation
        /// of the moving average, so that we don't actually have to do any looping each time.
        /// </summary>
        private float sumOfBufferValues;

        /// <summary>
        /// Must be initialised for the first time, or re-initialised after calling Reset().
        /// </summary>
        private bool needsReset = true;

        public MovingAverageFilter(int windowLength)
        {
            bufferLength = windowLength;
            buffer = new float[bufferLength];
        }

        public float Update(float newRawValue)
        {
            if (needsReset)
            {
                // Pre-fill buffer with the first input, to avoid values starting from 0, which would delay accumulation to actual value.
                for (int i = 0; i < bufferLength; i++)
                {
                    buffer[i] = newRawValue;
                }
                sumOfBufferValues = bufferLength * newRawValue;
                currentBufferIndex = 0;
                needsReset = false;
            }
            else
            {
                // The index moves before writing, so after a reset the first new value overwrites
                // slot 1 and slot 0 is the oldest.
                currentBufferIndex++;
                if (currentBufferIndex >= bufferLength)
                {
                    currentBufferIndex = 0;
                }

                // Instead of re-adding everything in the buffer, we cheekily subtract the value being replaced and then add the new value.
                sumOfBufferValues -= buffer[currentBufferIndex];
                buffer[currentBufferIndex] = newRawValue;
                sumOfBufferValues += newRawValue;
            }
            
            // The running sum can drift from float rounding over long runs; Reset starts it again
            // from a fresh sum.
            return sumOfBufferValues / bufferLength;
        }

        /// <summary>
        /// Call this before using the filter again after it has been idle for a while,
        /// so it doesn't blend the old values with the new ones.
        /// </summary>
        public void Reset()
        {
            needsReset = true;
        }
    }
}
