// Stand-in for the camera maker's ThridLibray SDK and its cameras: it holds only the members that
// src/ calls, plus the cable pair for tests and tries, and simulates the cameras with SimCamera.
// The types that the caller only names (IDevice, IDeviceInfo, IFloatParameter) are plain classes.
using Simulation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThridLibray
{
    public static class Enumerator
    {
        /// <summary>
        /// The rig: two cameras.
        /// </summary>
        static readonly SimCamera[] Rig =
        {
            new SimCamera(0, "DH-M320", "DH0001", "", 320, 240),
            new SimCamera(0, "DH-M300", "DH0002", "", 300, 200),
        };

        /// <summary>
        /// One device object per camera, handed out by every call.
        /// </summary>
        static readonly IDevice[] Devices = Rig.Select((c, i) => new IDevice(c, i)).ToArray();

        public static List<IDeviceInfo> EnumerateDevices()
        {
            return Devices.Select(d => d.DeviceInfo).ToList();
        }

        public static IDevice GetDeviceByIndex(int index)
        {
            return Devices[index];
        }

        #region Cable (tests and tries only)
        /// <summary>
        /// Marks the camera gone and, on this thread, raises its device's ConnectionLost.
        /// </summary>
        public static void PullCable(string serialNumber)
        {
            IDevice device = Devices.First(d => d.DeviceInfo.SerialNumber == serialNumber);
            device.Camera.SetPresent(false);
            device.Lose();
        }

        public static void PutCableBack(string serialNumber)
        {
            Devices.First(d => d.DeviceInfo.SerialNumber == serialNumber).Camera.SetPresent(true);
        }
        #endregion
    }

    public class IDeviceInfo
    {
        public string Name { get; internal set; }
        public string SerialNumber { get; internal set; }
        public int Index { get; internal set; }
    }

    public class IDevice : IDisposable
    {
        internal IDevice(SimCamera camera, int index)
        {
            Camera = camera;
            DeviceInfo = new IDeviceInfo { Name = camera.Model, SerialNumber = camera.Serial, Index = index };
            TriggerSet = new TriggerSet(this);
            StreamGrabber = new StreamGrabber();
            ParameterCollection = new ParameterCollection(camera);
        }

        #region Properties and events
        internal SimCamera Camera { get; }
        public IDeviceInfo DeviceInfo { get; }
        public TriggerSet TriggerSet { get; }
        public StreamGrabber StreamGrabber { get; }
        public ParameterCollection ParameterCollection { get; }
        public bool IsOpen { get { return Camera.Owner == this; } }
        public bool IsGrabbing { get { return IsOpen && Camera.IsGrabbing; } }
        public bool IsTriggerOn { get { return Camera.TriggerOn; } }

        public event EventHandler<EventArgs> ConnectionLost;
        public event EventHandler<MsgChannelArgs> MsgChannelArgEvent;
        #endregion

        #region Methods
        public bool Open()
        {
            return Camera.Open(this,
                (data, width, height) => StreamGrabber.Raise(this, data, width, height),
                () => MsgChannelArgEvent?.Invoke(this, new MsgChannelArgs { EventID = 0x9001 }));
        }

        public bool Close()
        {
            if (!IsOpen)
                return false;
            Camera.Close(this);
            return true;
        }

        /// <summary>
        /// Closes the device and drops every handler attached to it.
        /// </summary>
        public void Dispose()
        {
            Close();
            ConnectionLost = null;
            MsgChannelArgEvent = null;
            StreamGrabber.Clear();
        }

        public bool GrabUsingGrabLoopThread()
        {
            return IsOpen && Camera.Start();
        }

        public bool ShutdownGrab()
        {
            if (!IsOpen)
                return false;
            Camera.Stop();
            return true;
        }

        public bool ExecuteSoftwareTrigger()
        {
            return IsOpen && Camera.Trigger();
        }

        internal void Lose()
        {
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }

    public enum TriggerSourceEnum
    {
        Software
    }

    public class TriggerSet
    {
        private readonly IDevice device;

        internal TriggerSet(IDevice device)
        {
            this.device = device;
        }

        public bool Open(TriggerSourceEnum source)
        {
            if (!device.IsOpen)
                return false;
            device.Camera.SetTrigger(true, source == TriggerSourceEnum.Software);
            return true;
        }

        public bool Close()
        {
            if (!device.IsOpen)
                return false;
            device.Camera.SetTrigger(false, device.Camera.SoftwareSource);
            return true;
        }
    }

    public class StreamGrabber
    {
        public event EventHandler<GrabbedEventArgs> ImageGrabbed;

        /// <summary>
        /// The simulated cameras hand each frame over as it is made, so any count of one or more will do.
        /// </summary>
        public bool SetBufferCount(int count)
        {
            return count >= 1;
        }

        internal void Raise(object sender, byte[] data, int width, int height)
        {
            ImageGrabbed?.Invoke(sender, new GrabbedEventArgs { GrabResult = new GrabResult { Image = data, Width = width, Height = height } });
        }

        internal void Clear()
        {
            ImageGrabbed = null;
        }
    }

    public class GrabResult
    {
        public byte[] Image { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public class GrabbedEventArgs : EventArgs
    {
        public GrabResult GrabResult { get; internal set; }
    }

    public class MsgChannelArgs : EventArgs
    {
        public int EventID { get; internal set; }
    }

    #region Parameters
    public class FloatName
    {
        internal FloatName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class IntegerName
    {
        internal IntegerName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class EnumName
    {
        public EnumName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class ParametrizeNameSet
    {
        public static readonly FloatName ExposureTime = new FloatName("ExposureTime");
        public static readonly FloatName GainRaw = new FloatName("GainRaw");
        public static readonly IntegerName ImageWidth = new IntegerName("Width");
        public static readonly IntegerName ImageHeight = new IntegerName("Height");
        public static readonly IntegerName ImageOffsetX = new IntegerName("OffsetX");
        public static readonly IntegerName ImageOffsetY = new IntegerName("OffsetY");
        public static readonly EnumName ImagePixelFormat = new EnumName("PixelFormat");
    }

    public class ParameterCollection
    {
        /// <summary>
        /// In the order of SimCamera.Roi.
        /// </summary>
        static readonly string[] RoiNames = { "Width", "Height", "OffsetX", "OffsetY" };

        private readonly SimCamera camera;

        internal ParameterCollection(SimCamera camera)
        {
            this.camera = camera;
        }

        public IFloatParameter this[FloatName name]
        {
            // In this stub any name other than GainRaw gives the exposure range; the SDK returns
            // the parameter the name stands for.
            get { return new IFloatParameter(name.Name == "GainRaw" ? camera.Gain : camera.Exposure); }
        }

        public IntegerParameter this[IntegerName name]
        {
            get { return new IntegerParameter(camera, Array.IndexOf(RoiNames, name.Name)); }
        }

        /// <summary>
        /// The pixel format takes Mono8 alone; the event names go to the camera.
        /// </summary>
        public EnumParameter this[EnumName name]
        {
            get
            {
                // Here Mono8 is the only pixel format accepted, whatever the camera; the SDK takes
                // any format the camera offers.
                if (name.Name == "PixelFormat")
                    return new EnumParameter(value => value == "Mono8");
                // Every other enumeration name goes to SimCamera.SetEvent, so only the
                // exposure-end event keys take a value here; the SDK sets the named feature
                // itself.
                return new EnumParameter(value => camera.SetEvent(name.Name, value));
            }
        }
    }

    public class IFloatParameter : IDisposable
    {
        private readonly SimRange range;

        internal IFloatParameter(SimRange range)
        {
            this.range = range;
        }

        public double GetMinimum()
        {
            return range.Min;
        }

        public double GetMaximum()
        {
            return range.Max;
        }

        public double GetValue()
        {
            return range.Value;
        }

        public bool SetValue(double value)
        {
            return range.Set(value);
        }

        public void Dispose()
        {
        }
    }

    public class IntegerParameter : IDisposable
    {
        private readonly SimCamera camera;
        private readonly int index;

        internal IntegerParameter(SimCamera camera, int index)
        {
            this.camera = camera;
            this.index = index;
        }

        public long GetMinimum()
        {
            return camera.RoiMin(index);
        }

        public long GetMaximum()
        {
            return camera.RoiMax(index);
        }

        public bool SetValue(long value)
        {
            return camera.SetRoi(index, value);
        }

        public void Dispose()
        {
        }
    }

    public class EnumParameter : IDisposable
    {
        private readonly Func<string, bool> setter;

        internal EnumParameter(Func<string, bool> setter)
        {
            this.setter = setter;
        }

        public bool SetValue(string value)
        {
            return setter(value);
        }

        public void Dispose()
        {
        }
    }
    #endregion
}
