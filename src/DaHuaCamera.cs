/*
 * Drives one area camera through the ThridLibray SDK and delivers 8-bit frames as ImageBuffer
 * objects. A static constructor lists the attached cameras once. OpenCamera finds a device, puts
 * it in software-trigger Mono8 mode, caches the exposure, gain and size ranges, and starts the SDK
 * grab loop. Frames arrive on the grab thread in OnImageGrabbed, which stores the latest frame,
 * raises the isNewBuffer flag, runs at most one queued one-shot callback and then the continuous
 * callback. The capture methods switch between trigger, free-run and continuous mode by detaching
 * the handler, stopping the grab, changing the trigger and restarting. They then poll shared flags
 * in 10 ms steps until a frame or an exposure-end message arrives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

using ThridLibray;
using System.Diagnostics;
namespace DordaRel.MixCamera
{
    /// <summary>
    /// 大华相机
    /// </summary>
    public class DaHuaCamera : ICamera, IDisposable
    {
        /// <summary>
        /// Runs once, before the type is first used, so CameraList is a snapshot. A camera attached
        /// later is missing from it, but OpenCamera enumerates again and can still find it.
        /// </summary>
        static DaHuaCamera()
        {
            CameraList = new List<CameraInfo>();
            List<IDeviceInfo> listDevices = Enumerator.EnumerateDevices();
            foreach (var item in listDevices)
            {
                CameraList.Add(new CameraInfo() { Name = item.Name, SerialNum = item.SerialNumber });

            }

        }

        #region Fields

        /// <summary>
        /// Callback for continuous output. Null means no continuous delivery, and IsContinus
        /// depends on it being set.
        /// </summary>
        private EventHandler<ImageBuffer> _ContinusEvent = null;
        /// <summary>
        /// Only OnImageGrabbed takes this mutex, around the writes to curFrame and isNewBuffer.
        /// </summary>
        private Mutex m_mutex = new Mutex();
        private IDevice _dev = null;
        private ImageBuffer curFrame = null;
        /// <summary>
        /// isNewBuffer is raised by the frame handler and cleared by a getter before it waits.
        /// isExpEnd is raised by the message-channel handler.
        /// </summary>
        bool isNewBuffer = false;
        bool isExpEnd = false;


        /// <summary>
        /// These ranges are filled by OpenCamera and stay zero until then. SetCameraROI,
        /// SetExposure and SetGain check their input against them.
        /// </summary>
        long minImgWidth, maxImgWidth;
        long minImgHeight, maxImgHeight;
        double minExp, maxExp;
        double minGain, maxGain;

        #endregion
        /// <summary>
        /// One-shot frame callbacks in FIFO order. Each grabbed frame removes and runs at most one
        /// of them.
        /// </summary>
        readonly ConcurrentQueue<Action<ImageBuffer>> actionque =
    new ConcurrentQueue<Action<ImageBuffer>>();//直接将工位预处理 并拷贝到该工位Bitmap中

        /// <summary>
        /// The finalizer closes the device. Dispose suppresses this finalizer after it has already
        /// closed the device.
        /// </summary>
        ~DaHuaCamera()
        {
            CloseCamera();
        }

        #region Properties
        public bool IsUsing
        {
            get { return _dev != null && _dev.IsOpen; }
        }

        public bool IsContinus
        {
            get
            {
                // Continuous mode means all three hold: the device is grabbing, a callback is set,
                // and the trigger is off.
                if (_dev == null || _ContinusEvent == null || !_dev.IsGrabbing)
                {
                    return false;
                }
                else
                    return !_dev.IsTriggerOn;
            }
        }
        public static List<CameraInfo> CameraList { get; private set; }


        #endregion

        #region Methods
        /// <summary>
        /// 打开相机
        /// </summary>
        /// <returns></returns>
        public bool OpenCamera(string CameraSerialNumber)
        {
            // The index comes from the device info, not from the list position. If several devices
            // report the same serial number, the last match wins.
            int index = -1;
            List<IDeviceInfo> listDevices = Enumerator.EnumerateDevices();
            foreach (var item in listDevices)
            {
                if (item.SerialNumber == CameraSerialNumber)
                {
                    index = item.Index;
                }
            }
            if (index == -1)
            {
                return false;
            }
            else
                return OpenCamera(index);

        }
        public bool OpenCamera(int Index)
        {
            List<IDeviceInfo> listDevices = Enumerator.EnumerateDevices();
            if (Index >= listDevices.Count)
                return false;
            IDevice dev = Enumerator.GetDeviceByIndex(Index);
            // A device that is already open returns false without replacing _dev.
            if (dev.IsOpen)
            {
                return false;
            }
            // _dev is assigned before Open, so after a failed Open it stays set while IsUsing
            // reports false.
            _dev = dev;
            _dev.ConnectionLost += OnConnectLoss;
            bool res = _dev.Open();
            if (!res)
            {
                return false;
            }


            // The camera starts in software-trigger mode, so no frames come until one is triggered
            // or another mode is chosen.
            _dev.TriggerSet.Open(TriggerSourceEnum.Software);



            // 目前只支持8位相机
            using (var val = _dev.ParameterCollection[ParametrizeNameSet.ImagePixelFormat])
            {
                // Mono8 gives one byte per pixel, which is the layout ImageBuffer.Fill expects.
                val.SetValue("Mono8");
            }

            // 获取曝光时间范围
            using (var val = _dev.ParameterCollection[ParametrizeNameSet.ExposureTime])
            {
                minExp = val.GetMinimum();
                maxExp = val.GetMaximum();
            }


            //获取增益范围
            using (var val = _dev.ParameterCollection[ParametrizeNameSet.GainRaw])
            {

                minGain = val.GetMinimum();
                maxGain = val.GetMaximum();
                // Gain is reset to 1 on every open, after its range is read.
                val.SetValue(1);
            }


            minImgWidth = _dev.ParameterCollection[ParametrizeNameSet.ImageWidth].GetMinimum();
            maxImgWidth = _dev.ParameterCollection[ParametrizeNameSet.ImageWidth].GetMaximum();
            minImgHeight = _dev.ParameterCollection[ParametrizeNameSet.ImageHeight].GetMinimum();
            maxImgHeight = _dev.ParameterCollection[ParametrizeNameSet.ImageHeight].GetMaximum();

            // Turns on exposure-end event notification. These messages reach
            // _dev_MsgChannelArgEvent, which is subscribed below.
            _dev.ParameterCollection[new EnumName("EventSelector")].SetValue("ExposureEnd");
            _dev.ParameterCollection[new EnumName("EventNotification")].SetValue("On");

            _dev.StreamGrabber.SetBufferCount(8);
            _dev.StreamGrabber.ImageGrabbed += OnImageGrabbed;
            _dev.MsgChannelArgEvent += _dev_MsgChannelArgEvent;

            // If the grab loop fails to start, the method returns false but the device stays open.
            if (!_dev.GrabUsingGrabLoopThread())
            {
                return false;
            }

            return true;
        }
        public void CloseCamera()
        {
            // Does nothing unless the device is open. The frame handler is detached before the
            // grab stops and the device closes, and _dev is nulled, so a second call does nothing.
            if (_dev != null && _dev.IsOpen)
            {
                _dev.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
                _dev.ShutdownGrab();
                _dev.Close();
                _dev.Dispose();
                _dev = null;
            }
        }
        public void SetCameraTriggeMode(bool IsTrigger)
        {
            if (_dev == null)
                return;
            // Turning the trigger on stops grabbing and does not restart it; SetTriggerPrepare
            // restarts it later. Turning it off leaves the grab state as it was.
            if (IsTrigger && !_dev.IsTriggerOn)
            {
                _dev.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
                _dev.ShutdownGrab();
                _dev.TriggerSet.Open(TriggerSourceEnum.Software);
            }
            else if (!IsTrigger && _dev.IsTriggerOn)
            {
                _dev.TriggerSet.Close();
            }

        }

        public void SetCameraROI(long Width, long Height, long Xoffset = 0, long Yoffset = 0)
        {
            if (_dev == null || !_dev.IsOpen)
                return;
            // Invalid sizes return silently instead of throwing. Offsets are checked only against
            // the maximum size, not against offset plus width.
            if (Width < minImgWidth || Width > maxImgWidth || Height < minImgHeight || Height > maxImgHeight)
            {
                return;
            }
            if (Xoffset < 0 || Yoffset < 0 || Xoffset >= maxImgWidth || Yoffset >= maxImgHeight)
            {
                return;
            }

            // Image size can only be changed while the stream is stopped, so grabbing stops first
            // and restarts after, always with the frame handler attached.
            if (_dev.IsGrabbing)
            {
                _dev.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
                _dev.ShutdownGrab();
            }

            _dev.ParameterCollection[ParametrizeNameSet.ImageWidth].SetValue(Width);
            _dev.ParameterCollection[ParametrizeNameSet.ImageHeight].SetValue(Height);
            _dev.ParameterCollection[ParametrizeNameSet.ImageOffsetX].SetValue(Xoffset);
            _dev.ParameterCollection[ParametrizeNameSet.ImageOffsetY].SetValue(Yoffset);
            // The region must stay inside the sensor at each step, so a size that the old offset
            // refused is set again once the new offset is in.
            _dev.ParameterCollection[ParametrizeNameSet.ImageWidth].SetValue(Width);
            _dev.ParameterCollection[ParametrizeNameSet.ImageHeight].SetValue(Height);

            _dev.StreamGrabber.ImageGrabbed += OnImageGrabbed;
            _dev.GrabUsingGrabLoopThread();
        }

        public ImageBuffer GetLastImageInTrigger()
        {
            //泛指主动控制的采图模式 (触发与free)
            if (_dev == null)
            {
                throw new InvalidOperationException("Device is invalid");
            }
            // Clears the continuous callback so triggered frames are not also sent there, then
            // makes sure trigger mode and grabbing are both on.
            _ContinusEvent = null;
            SetTriggerPrepare();
            int times = 0;
            using (var val = _dev.ParameterCollection[ParametrizeNameSet.ExposureTime])
            {
                // The exposure value is divided by 1000 to get a millisecond budget. Example:
                // 20000 gives times = 20, so queued callbacks get 220 ms and each trigger attempt
                // is polled for 1020 ms.
                times = (int)(val.GetValue() / 1000);
            }
            // The flag is cleared before triggering, so only a frame that arrives after this point
            // ends the wait.
            isNewBuffer = false;
            int count = 0;

            // Waits until every queued one-shot callback has been used up, so this frame is not
            // handed to an earlier caller. The result is ignored.
            WaitForLastBufferAction(times + 200, 0);
            while (count < 3)
            {
                // Triggers again on each attempt, for at most three attempts.
                _dev.ExecuteSoftwareTrigger();
                if (WaitForCondition(times + 1000, ref isNewBuffer))
                {
                    break;
                }
                count++;
            }
            // If all three attempts time out, this returns whatever curFrame already holds, which
            // may be an older frame or null.
            return curFrame;
        }
        /// <summary>
        /// 连续采集 结果输出到回调中 不会因为切换相机丢图
        /// </summary>
        /// <param name="ImageDele"></param>
        public void Continus(EventHandler<ImageBuffer> ImageDele)
        {
            if (_dev == null || !_dev.IsOpen)
                return;
            // The callback is stored before grabbing restarts, so the first free-running frame
            // already reaches it.
            _ContinusEvent = ImageDele;
            if (_dev.IsGrabbing)
            {
                _dev.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
                _dev.ShutdownGrab();
            }
            if (_dev.IsTriggerOn)
            {
                _dev.TriggerSet.Close();
            }
            _dev.StreamGrabber.ImageGrabbed += OnImageGrabbed;
            _dev.GrabUsingGrabLoopThread();
        }
        public ImageBuffer GetLastImageInFreeRun()
        {
            if (_dev == null || !_dev.IsOpen)
                return null;
            // Free-run mode turns the trigger off and only waits for the next streamed frame. It
            // does not clear _ContinusEvent, so a continuous callback keeps receiving frames.
            if (_dev.IsTriggerOn)
            {
                _dev.TriggerSet.Close();
            }

            if (!_dev.IsGrabbing)
            {
                _dev.StreamGrabber.ImageGrabbed += OnImageGrabbed;
                _dev.GrabUsingGrabLoopThread();
            }
           
            isNewBuffer = false;
            int times = 0;
            using (var val = _dev.ParameterCollection[ParametrizeNameSet.ExposureTime])
            {
                times = (int)(val.GetValue() / 1000);
            }
            int count = 0;
            WaitForLastBufferAction(times + 200, 0);
            while (count < 3)
            {
                if (WaitForCondition(times + 1000, ref isNewBuffer))
                {
                    break;
                }
                count++;
            }
            return curFrame;
        }

        /// <summary>
        /// 曝光结束再图像完整输出后调用输出函数
        /// </summary>
        /// <param name="imgReady"></param>
        public void GetImgInExpEndByTrigger(Action<ImageBuffer> imgReady)
        {
            //泛指主动控制的采图模式 (触发与free)
            if (_dev == null)
            {
                throw new InvalidOperationException("Device is invalid");
            }
            _ContinusEvent = null;
            SetTriggerPrepare();
            int times = 0;
            using (var val = _dev.ParameterCollection[ParametrizeNameSet.ExposureTime])
            {
                times = (int)(val.GetValue() / 1000);
            }
            // Enqueued before waiting, so the wait below allows one entry to remain: this
            // callback.
            actionque.Enqueue(imgReady);
            // Waits for earlier callbacks to be used up, until at most this one is left. On
            // timeout it only logs and carries on.
            if (!WaitForLastBufferAction(times + 200, 1))
                Debug.WriteLine("wait for last trigger fail");
           
            int count = 0;
            while (count < 3)
            {
                // This method waits for the exposure-end message rather than the frame. It returns
                // once exposure has ended, and imgReady runs later on the grab thread when the
                // frame arrives.
                isExpEnd = false;
                // A failed trigger breaks into an attached debugger. Otherwise the failure only
                // shows as a timed-out wait.
                if (!_dev.ExecuteSoftwareTrigger() && Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                if (WaitForCondition(times + 1000, ref isExpEnd))
                {
                    break;
                }
                count++;
            }


        }
        public void StopContinus()
        {
            // The callback is cleared even when the device is closed. The trigger setting is left
            // unchanged.
            _ContinusEvent = null;
            if (_dev == null || !_dev.IsOpen)
                return;
            _dev.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
            if (_dev.IsGrabbing)
            {
                _dev.ShutdownGrab();
            }
        }


        public void SetExposure(double ExpoTime)
        {
            //曝光值
            if (_dev == null || !_dev.IsOpen)
                return;
            // Out-of-range values throw here, unlike SetCameraROI, which returns silently. On a
            // closed device the method returns before the check.
            if (ExpoTime < minExp || ExpoTime > maxExp)
            {
                throw new ArgumentOutOfRangeException(string.Format("ExpoTime={0},range is min={1},max={2}", ExpoTime, minExp, maxExp));
            }

            using (IFloatParameter val = _dev.ParameterCollection[ParametrizeNameSet.ExposureTime])
            {
                val.SetValue(ExpoTime);
            }


        }

        public void SetGain(double gain)
        {
            if (_dev == null || !_dev.IsOpen)
                return;
            if (gain < minGain || gain > maxGain)
            {
                throw new ArgumentOutOfRangeException(string.Format("ExpoTime={0},range is min={1},max={2}", gain, minGain, maxGain));
            }
            using (IFloatParameter val = _dev.ParameterCollection[ParametrizeNameSet.GainRaw])
            {
                val.SetValue(gain);
            }


        }
        public int GetExpTimeRange(out double curExp, out double minExp, out double maxExp)
        {
            // All outputs are zeroed first, so a closed device returns -1 with zeros. The out
            // parameters hide the cached fields of the same name, so those fields are not updated.
            minExp = maxExp = curExp = 0;
            if (_dev == null || !_dev.IsOpen)
                return -1;
            using (IFloatParameter val = _dev.ParameterCollection[ParametrizeNameSet.ExposureTime])
            {
                minExp = val.GetMinimum();
                maxExp = val.GetMaximum();
                // Reads the live value and range from the device, not the values cached at open.
                curExp = val.GetValue();
            }
            return 0;
        }

        public int GetGainRange(out double curGain, out double minGain, out double maxGain)
        {
            minGain = maxGain = curGain = 0;
            if (_dev == null || !_dev.IsOpen)
                return -1;
            using (IFloatParameter val = _dev.ParameterCollection[ParametrizeNameSet.GainRaw])
            {
                minGain = val.GetMinimum();
                maxGain = val.GetMaximum();
                curGain = val.GetValue();
            }
            return 0;
        }

        public void Dispose()
        {
            CloseCamera();
            _ContinusEvent = null;
            GC.SuppressFinalize(this);
        }

        #endregion

        #region EventHandling

        /// <summary>
        /// Runs on the SDK grab thread. The queued callback and the continuous callback receive the
        /// same ImageBuffer instance, in that order, after the flag is raised.
        /// </summary>
        private void OnImageGrabbed(object sender, GrabbedEventArgs eventArgs)
        {
            m_mutex.WaitOne();
            curFrame = new ImageBuffer() { DataBuffer = eventArgs.GrabResult.Image, Width = eventArgs.GrabResult.Width, Height = eventArgs.GrabResult.Height };
            isNewBuffer = true;
            m_mutex.ReleaseMutex();
            Action<ImageBuffer> action = null;
            if (actionque.TryDequeue(out action))
                action?.Invoke(curFrame);

            _ContinusEvent?.Invoke(this, curFrame);// 全局分发
        }

        void OnConnectLoss(object sender, EventArgs eventArgs)
        {
            // Throws from the SDK's connection-lost event, with the device serial number in the
            // message.
            throw new Exception("Camera Lossed ,SN:" + _dev.DeviceInfo.SerialNumber + " !");
        }
        bool WaitForCondition(int time, ref bool condition)
        {
            // Polls every 10 ms for time/10 rounds. Example: 1020 gives 102 checks, about one
            // second plus sleep overhead. A time below 10 returns false without checking. The ref
            // parameter reads the field's current value on each check.
            int count = time / 10;
            while (count > 0)
            {
                if (condition)
                    return true;
                Thread.Sleep(10);
                count--;
            }
            return false;
        }
        bool WaitForLastBufferAction(int time, int num)
        {
            // Same polling as WaitForCondition, but waits until the callback queue holds at most
            // num entries. It logs the rounds left on each step.
            int count = time / 10;
            while (count > 0)
            {
                if (actionque.Count <= num)
                    return true;
                Thread.Sleep(10);
                count--;
                Debug.WriteLine(string.Format("{0} ms", count));
            }
            return false;
        }

        void SetTriggerPrepare()
        {
            if (_dev == null)
                return;
            // Switching to trigger requires a stopped grab. The second check then restarts
            // grabbing, whether it was just stopped or already off.
            if (!_dev.IsTriggerOn)
            {
                _dev.StreamGrabber.ImageGrabbed -= OnImageGrabbed;
                _dev.ShutdownGrab();
                _dev.TriggerSet.Open(TriggerSourceEnum.Software);
            }
            if (!_dev.IsGrabbing)
            {
                _dev.StreamGrabber.ImageGrabbed += OnImageGrabbed;
                _dev.GrabUsingGrabLoopThread();
            }
        }

        private void _dev_MsgChannelArgEvent(object sender, MsgChannelArgs e)
        {
            // Only a message with this event ID raises isExpEnd, which GetImgInExpEndByTrigger
            // polls.
            if (e.EventID == 0x00009001)
            {
                isExpEnd = true;
               
            }
        }
        #endregion
    }

}
