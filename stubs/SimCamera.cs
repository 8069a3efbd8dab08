// Stand-in: one simulated camera, compiled into both SDK stand-ins (MvCamCtrl.NET and ThridLibray).
// No real camera or SDK is behind it; each frame is computed when it is grabbed.
using System;
using System.Threading;

namespace Simulation
{
    /// <summary>
    /// A value with a range of its own; a value outside the range is refused and changes nothing.
    /// </summary>
    internal class SimRange
    {
        public SimRange(double min, double max, double value)
        {
            Min = min;
            Max = max;
            Value = value;
        }

        public double Min { get; }
        public double Max { get; }
        public double Value { get; private set; }

        public bool Set(double value)
        {
            if (value < Min || value > Max)
                return false;
            Value = value;
            return true;
        }
    }

    /// <summary>
    /// A Mono8 camera: open by one owner at a time, with exposure (microseconds), gain, a region of
    /// interest inside the sensor, trigger mode and exposure-end notification, grabbing on a
    /// background thread. Pixel (x, y) = (offsetX + x + offsetY + y + frame number) mod 256.
    /// </summary>
    internal class SimCamera
    {
        #region Fields
        const int MinSize = 16;
        const int ReadoutMs = 5;

        private readonly object sync = new object();
        private Thread thread;
        private bool running;
        private int triggers;
        private long frameNumber;
        private bool eventSelected;
        private Action<byte[], int, int> frameReady;
        private Action exposureEnded;
        #endregion

        public SimCamera(uint layer, string model, string serial, string userName, int width, int height)
        {
            Layer = layer;
            Model = model;
            Serial = serial;
            UserName = userName;
            SensorWidth = width;
            SensorHeight = height;
            Roi = new long[] { width, height, 0, 0 };
        }

        #region Properties
        public uint Layer { get; }
        public string Model { get; }
        public string Serial { get; }
        public string UserName { get; }
        public int SensorWidth { get; }
        public int SensorHeight { get; }
        public SimRange Exposure { get; } = new SimRange(20, 100000, 5000);
        public SimRange Gain { get; } = new SimRange(0, 16, 0);
        /// <summary>Width, height, offset x, offset y.</summary>
        public long[] Roi { get; }
        public bool Present { get; private set; } = true;
        public bool TriggerOn { get; private set; }
        public bool SoftwareSource { get; private set; } = true;
        public bool ExposureEndEvent { get; private set; }
        public object Owner { get; private set; }
        public bool IsGrabbing { get { return running; } }
        #endregion

        #region Open and close
        public bool Open(object owner, Action<byte[], int, int> onFrame, Action onExposureEnd)
        {
            lock (sync)
            {
                if (!Present || Owner != null)
                    return false;
                Owner = owner;
                frameReady = onFrame;
                exposureEnded = onExposureEnd;
                return true;
            }
        }

        public void Close(object owner)
        {
            if (Owner != owner)
                return;
            Stop();
            lock (sync)
            {
                Owner = null;
                frameReady = null;
                exposureEnded = null;
            }
        }

        /// <summary>
        /// Marks the camera gone or back; the stand-in's cable pair tells the owner.
        /// </summary>
        public void SetPresent(bool present)
        {
            lock (sync)
            {
                Present = present;
                Monitor.PulseAll(sync);
            }
        }
        #endregion

        #region Settings
        public long RoiMin(int i)
        {
            return i < 2 ? MinSize : 0;
        }

        /// <summary>
        /// The region stays inside the sensor: a size is bounded by its offset and the other way round.
        /// </summary>
        public long RoiMax(int i)
        {
            long sensor = i % 2 == 0 ? SensorWidth : SensorHeight;
            return sensor - Roi[i < 2 ? i + 2 : i - 2];
        }

        /// <summary>
        /// Size and offset can only be written while grabbing is stopped.
        /// </summary>
        public bool SetRoi(int i, long value)
        {
            lock (sync)
            {
                if (running || value < RoiMin(i) || value > RoiMax(i))
                    return false;
                Roi[i] = value;
                return true;
            }
        }

        public void SetTrigger(bool on, bool software)
        {
            lock (sync)
            {
                TriggerOn = on;
                SoftwareSource = software;
                triggers = 0;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// "EventSelector" picks "ExposureEnd", the one event there is; "EventNotification" turns it
        /// "On" or "Off".
        /// </summary>
        public bool SetEvent(string key, string value)
        {
            if (key == "EventSelector" && value == "ExposureEnd")
                eventSelected = true;
            else if (key == "EventNotification" && eventSelected && (value == "On" || value == "Off"))
                ExposureEndEvent = value == "On";
            else
                return false;
            return true;
        }
        #endregion

        #region Grabbing
        public bool Start()
        {
            lock (sync)
            {
                if (Owner == null)
                    return false;
                if (running)
                    return true;
                running = true;
                thread = new Thread(Grab) { IsBackground = true };
                thread.Start();
                return true;
            }
        }

        /// <summary>
        /// Returns once the grab thread has ended, so no frame is delivered after it.
        /// </summary>
        public void Stop()
        {
            Thread grabber;
            lock (sync)
            {
                running = false;
                grabber = thread;
                thread = null;
                Monitor.PulseAll(sync);
            }
            if (grabber != null && grabber != Thread.CurrentThread)
                grabber.Join();
        }

        public bool Trigger()
        {
            lock (sync)
            {
                if (!running || !TriggerOn || !SoftwareSource || !Present)
                    return false;
                triggers++;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        private void Grab()
        {
            while (true)
            {
                bool triggered;
                lock (sync)
                {
                    while (running && (!Present || (TriggerOn && triggers == 0)))
                        Monitor.Wait(sync);
                    if (!running)
                        return;
                    triggered = TriggerOn;
                    if (triggered)
                        triggers--;
                }
                if (!Wait(Exposure.Value / 1000, triggered))
                    continue;
                if (ExposureEndEvent)
                    exposureEnded?.Invoke();
                if (!Wait(ReadoutMs, triggered))
                    continue;
                int width = (int)Roi[0], height = (int)Roi[1];
                byte[] data = new byte[width * height];
                long start = Roi[2] + Roi[3] + frameNumber++;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                        data[y * width + x] = (byte)(start + x + y);
                }
                frameReady?.Invoke(data, width, height);
            }
        }

        /// <summary>
        /// Waits ms; false when grabbing stops, the camera goes or the trigger mode changes meanwhile,
        /// which drops the frame.
        /// </summary>
        private bool Wait(double ms, bool triggered)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            lock (sync)
            {
                while (running && Present && TriggerOn == triggered)
                {
                    int left = (int)Math.Ceiling((end - DateTime.UtcNow).TotalMilliseconds);
                    if (left <= 0)
                        return true;
                    Monitor.Wait(sync, left);
                }
                return false;
            }
        }
        #endregion
    }
}
