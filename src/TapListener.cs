/*
 * Detects a short series of quick head taps from device rotation and raises the impulse bound to
 * InfoBar.ShowInfoBar once numTaps taps land close together. The constructor starts a background
 * thread that polls the native tracking state every sleepTime milliseconds while the static active
 * flag is true. ThreadUpdate turns each new rotation into an angle change and the change of that
 * change, and counts direction flips as taps.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using VShared;

namespace V
{
    public class TapListener : MonoBehaviour
    {
        [StructLayout(LayoutKind.Sequential)]
        struct TrackingQuaternion
        {
            public float x, y, z, w;
        }

        [DllImport("VHook.dll", EntryPoint = "ThreadedGetTrackingState")]
        static extern void ThreadedGetTrackingState(out IntPtr ptr);


        public static bool active = true;
        public float tapMaxDuration = 0.2f;
        public float initDeadTime = 1f;
        public float activeView = 60f;
        public int numTaps = 2;
        float tapSequenceStart = -1;
        public float noiseThreshold = 0.05f;
        public float maxThreshold = 0.3f;
        public float tapInvDuration = 0.1f;
        public float tapMinDuration = 0.1f;
        int tapCount;

        Quaternion lastVal = Quaternion.identity;
        Impulse showInterfaceImpulse = new Impulse(InfoBar.ShowInfoBar);
        float diff;
        float diff2;
        float lastDiff;
        float tapStart;
        float lastInversion;
        bool positive;
        ImpulseDetails details;
        const int sleepTime = 8;
        Stopwatch watch;
        Quaternion lastRotation;


        /// <summary>
        /// The thread is never joined, and active is static, so setting it false stops the loop of
        /// every listener after its current sleep.
        /// </summary>
        public TapListener(GameObject g) : base(g)
        {
            new Thread(new ThreadStart(() => {
                watch = new Stopwatch();
                watch.Reset();
                watch.Start();
                while (active)
                {
                    ThreadUpdate();
                    Thread.Sleep(sleepTime);
                }
            })).Start();
        }

        public override void Start()
        {
           
        }

        private void ThreadUpdate()
        {
            float time = (float)watch.Elapsed.TotalSeconds;

            IntPtr temp;
            ThreadedGetTrackingState(out temp);
            // A null pointer means no tracking sample is available, so nothing is marshalled this
            // round.
            if (temp == IntPtr.Zero)
                return;
            var deviceRotation = Marshal.PtrToStructure<TrackingQuaternion>(temp);
            var val = new Quaternion(deviceRotation.x, deviceRotation.y, deviceRotation.z, deviceRotation.w);

            // An unchanged sample is skipped; otherwise diff would drop to zero and diff2 would
            // equal lastDiff, which could look like a direction flip.
            if (val == lastRotation)
                return;
           
            lastRotation = val;
            // diff is the per-sample change in total angle from identity, and diff2 is its change
            // with the sign reversed; for example, lastDiff 0.1 and diff -0.02 give diff2 0.12,
            // which is above the default noiseThreshold of 0.05.
            diff = Quaternion.Angle(val, Quaternion.identity) - Quaternion.Angle(lastVal, Quaternion.identity);
            diff2 = lastDiff - diff;
            lastVal = val;
            lastDiff = diff;
            
            // A sample counts only when the motion is below maxThreshold, its change is above
            // noiseThreshold, and at least tapMinDuration has passed since the last tap began.
            if(Mathf.Abs(diff)< maxThreshold)
            if (Mathf.Abs(diff2) > noiseThreshold)
            if (time - tapStart > tapMinDuration)
            {
                // A tap is a sign flip of diff2 that comes within tapInvDuration of the previous
                // flip, and lastInversion moves on every flip.
                if ((positive && diff2 < 0) || (!positive && diff2 > 0))
                {
                    if (time - lastInversion < tapInvDuration)
                    {
                        tapStart = time;
                        if (tapCount == 0)
                        {
                            tapSequenceStart = time;
                        }
                        tapCount++;

                        // With numTaps 2, the impulse fires on the second counted tap and the
                        // count restarts.
                        if (tapCount > numTaps - 1)
                        {
                            showInterfaceImpulse.Issue(details);
                            tapCount = 0;
                        }
                    }
                    lastInversion = time;
                }
                positive = diff2 > 0;
            }

            // A sequence not finished within tapMaxDuration of its first tap is discarded.
            if (time - tapSequenceStart > tapMaxDuration)
            {
                tapCount = 0;
            }
            lastVal = val;
        }
    }
}
