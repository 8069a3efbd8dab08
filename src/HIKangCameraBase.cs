/*
 * Implements ICamera on top of an MvCamCtrl.NET MyCamera handle; derived classes open the device
 * and assign m_pMyCamera. Every grab method registers CallbackEx as the SDK image callback on
 * first use. CallbackEx copies each frame into curBuffer, sets isNewBuffer, runs at most one
 * queued one-shot handler, and raises the continuous handler. The trigger and free-run grabs size
 * their timeouts from the exposure value and poll a flag every 10 ms, making at most five
 * attempts. The flags curBuffer, isNewBuffer and IsExpEnd, and the queue actionque, are shared
 * between callers and the SDK callbacks.
 */
using MvCamCtrl.NET;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DordaRel.MixCamera
{
    /// <summary>
    /// Most members return early while m_pMyCamera is null, so nothing happens until a derived
    /// OpenCamera succeeds.
    /// </summary>
    public abstract class HIKangCameraBase : ICamera
    {
        /// <summary>
        /// Device handle: set by the derived OpenCamera and reset to null by CloseCamera.
        /// </summary>
        protected MyCamera m_pMyCamera = null;

        public abstract bool OpenCamera(int Index);

        public abstract bool OpenCamera(string SN);

        /// <summary>
        /// Asks the SDK whether the device is still connected, and gives false when there is no
        /// handle.
        /// </summary>
        public bool IsUsing
        {
            get
            {
                if (m_pMyCamera != null)
                    return m_pMyCamera.MV_CC_IsDeviceConnected_NET();
                else
                    return false;
            }
        }

        public bool IsContinus
        {
            get
            {
                MyCamera.MVCC_ENUMVALUE trigger = new MyCamera.MVCC_ENUMVALUE();
                // True only while a handler set by Continus is held and the trigger mode reads 0,
                // the value Continus writes.
                if (_imageDele == null || m_pMyCamera == null)
                {
                    return false;
                }
                //检查触发模式
                m_pMyCamera.MV_CC_GetTriggerMode_NET(ref trigger);
                return trigger.nCurValue == 0;
            }
        }

        /// <summary>
        /// One-shot handlers added by GetImgInExpEndByTrigger. CallbackEx dequeues at most one per
        /// frame, so handlers run in FIFO order, one per delivered frame. It is a concurrent queue
        /// because the image callback reads it while callers add to it.
        /// </summary>
        private readonly ConcurrentQueue<Action<ImageBuffer>> actionque = new ConcurrentQueue<Action<ImageBuffer>>();

        /// <summary>
        /// Stops grabbing before closing and destroying the device. Nulling the handle afterwards
        /// makes later calls take their null-guard paths.
        /// </summary>
        public void CloseCamera()
        {
            if (m_pMyCamera != null)
            {
                m_pMyCamera.MV_CC_StopGrabbing_NET();
                m_pMyCamera.MV_CC_CloseDevice_NET();
                m_pMyCamera.MV_CC_DestroyDevice_NET();
                m_pMyCamera = null;
            }
        }

        /// <summary>
        /// Grabbing is not stopped here. Value 0 is the mode that IsContinus treats as continuous.
        /// </summary>
        public void SetCameraTriggeMode(bool IsTrigger)
        {
            if (m_pMyCamera == null) return;
            if (IsTrigger)
            {
                m_pMyCamera.MV_CC_SetEnumValue_NET("TriggerMode", 1);
                m_pMyCamera.MV_CC_SetEnumValue_NET("TriggerSource", 7); //软触发
            }
            else
            {
                m_pMyCamera.MV_CC_SetEnumValue_NET("TriggerMode", 0);
            }
        }

        public void SetCameraROI(long Width, long Height, long XOffset = 0, long YOffset = 0)
        {
            if (m_pMyCamera == null) return;
            // Size and offset can only be written while grabbing is stopped. The region must stay
            // inside the sensor at each step, so offsets are set before and again after width and
            // height; the casts to uint wrap negative values. Grabbing restarts only while the
            // image callback that the SDK calls is still held.
            m_pMyCamera.MV_CC_StopGrabbing_NET();
            m_pMyCamera.MV_CC_SetAOIoffsetX_NET((uint)XOffset);
            m_pMyCamera.MV_CC_SetAOIoffsetY_NET((uint)YOffset);
            m_pMyCamera.MV_CC_SetWidth_NET((uint)Width);
            m_pMyCamera.MV_CC_SetHeight_NET((uint)Height);
            m_pMyCamera.MV_CC_SetAOIoffsetX_NET((uint)XOffset);
            m_pMyCamera.MV_CC_SetAOIoffsetY_NET((uint)YOffset);
            if (ImageCallback != null)
                m_pMyCamera.MV_CC_StartGrabbing_NET();
        }

        /// <summary>
        /// Continuous-mode frame handler. The trigger grabs clear it so that CallbackEx stops
        /// forwarding frames to it.
        /// </summary>
        protected EventHandler<ImageBuffer> _imageDele = null;
        /// <summary>
        /// Newest frame. CallbackEx replaces it with a new object each time, so a buffer returned
        /// earlier is never overwritten.
        /// </summary>
        protected ImageBuffer curBuffer = null;

        /// <summary>
        /// 触发一次拍摄并获取该图像（根据曝光时间等待）
        /// </summary>
        /// <returns></returns>
        public ImageBuffer GetLastImageInTrigger()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // The handler is cleared before the null check, so any continuous delivery ends even
            // when no device is open.
            _imageDele = null;
            if (m_pMyCamera == null) return null;
            {
                // The callback is registered only once; a non-null ImageCallback means it is
                // already registered.
                if (ImageCallback == null)
                {
                    ImageCallback = new MyCamera.cbOutputExdelegate(CallbackEx);
                    m_pMyCamera.MV_CC_RegisterImageCallBackEx_NET(ImageCallback, IntPtr.Zero);

                    m_pMyCamera.MV_CC_StartGrabbing_NET();
                }

                MyCamera.MVCC_ENUMVALUE trigger = new MyCamera.MVCC_ENUMVALUE();
                //检查触发模式
                m_pMyCamera.MV_CC_GetTriggerMode_NET(ref trigger);
                //改成软触发模式
                if (trigger.nCurValue != 1)
                {

                    // Grabbing is stopped around the switch to software trigger and restarted
                    // afterwards.
                    m_pMyCamera.MV_CC_StopGrabbing_NET();
                    m_pMyCamera.MV_CC_SetTriggerMode_NET(1);
                    m_pMyCamera.MV_CC_SetTriggerSource_NET(7); //软触发
                    m_pMyCamera.MV_CC_StartGrabbing_NET();

                    sw.Stop();
                    Debug.WriteLine($"set triger using{sw.ElapsedMilliseconds} ms");
                    sw.Start();
                }
                //获取曝光时间
                MyCamera.MVCC_FLOATVALUE stParam = new MyCamera.MVCC_FLOATVALUE();
                m_pMyCamera.MV_CC_GetExposureTime_NET(ref stParam);
                // Per-attempt timeout: an exposure value of 10000 gives 10200, which
                // WaitForCondition polls as 1020 checks of 10 ms each.
                double time = stParam.fCurValue + 200;

                int tick = 5;
                // Lets pending GetImgInExpEndByTrigger handlers receive their frames before this
                // trigger; the result is ignored.
                WaitForLastBufferAction((int)time + 200, 0);

                // Resetting before the first trigger means only a frame arriving after it ends the
                // wait.
                isNewBuffer = false;
                // Sends up to five triggers. curBuffer is returned even if every wait times out,
                // so the caller may get the previous frame, or null if no frame has ever arrived.
                while (tick > 0)
                {
                    //发送软触发命令
                    m_pMyCamera.MV_CC_TriggerSoftwareExecute_NET();

                    if (WaitForCondition((int)time, ref isNewBuffer))
                    {
                        break;
                    }
                    tick--;
                    Trace.WriteLine($"get buffer fail,try again {tick}");
                }
                sw.Stop();
                Trace.WriteLine($"get buffer using{sw.ElapsedMilliseconds} ms");
                return curBuffer;
            }
        }

        /// <summary>
        /// After this call, every frame reaches ImageDele through CallbackEx until StopContinus or
        /// a trigger grab clears it.
        /// </summary>
        public void Continus(EventHandler<ImageBuffer> ImageDele)
        {
            if (m_pMyCamera == null) return;
            _imageDele = ImageDele;
            if (ImageCallback == null)
            {
                ImageCallback = new MyCamera.cbOutputExdelegate(CallbackEx);
                m_pMyCamera.MV_CC_RegisterImageCallBackEx_NET(ImageCallback, IntPtr.Zero);
            }
            m_pMyCamera.MV_CC_SetTriggerMode_NET(0);
            m_pMyCamera.MV_CC_StartGrabbing_NET();
        }

        /// <summary>
        /// Keeping the delegate in a field keeps it reachable while native code calls it; null
        /// means not registered.
        /// </summary>
        protected MyCamera.cbOutputExdelegate ImageCallback = null;

        /// <summary>
        /// Same wait scheme as the trigger grab but with no trigger command: it waits for the next
        /// free-run frame with exposure + 100. It leaves _imageDele set, so a continuous handler
        /// keeps receiving frames.
        /// </summary>
        public ImageBuffer GetLastImageInFreeRun()
        {
            if (ImageCallback == null)
            {
                ImageCallback = new MyCamera.cbOutputExdelegate(CallbackEx);
                m_pMyCamera.MV_CC_RegisterImageCallBackEx_NET(ImageCallback, IntPtr.Zero);
            }
            m_pMyCamera.MV_CC_SetTriggerMode_NET(0);
            m_pMyCamera.MV_CC_StartGrabbing_NET();

            //获取曝光时间
            MyCamera.MVCC_FLOATVALUE stParam = new MyCamera.MVCC_FLOATVALUE();
            m_pMyCamera.MV_CC_GetExposureTime_NET(ref stParam);
            double time = stParam.fCurValue + 100;

            int tick = 5;
            WaitForLastBufferAction((int)time + 200, 0);
            isNewBuffer = false;
            while (tick > 0)
            {
                if (WaitForCondition((int)time, ref isNewBuffer))
                {
                    break;
                }
                tick--;
            }
            return curBuffer;
        }

        private bool isNewBuffer = false;

        /// <summary>
        /// Allocates width × height bytes, one per pixel: a 1280×1024 frame gives 1310720 bytes.
        /// The new buffer is fully copied before isNewBuffer is set, so a waiting caller sees
        /// complete data.
        /// </summary>
        private void CallbackEx(IntPtr pData, ref MyCamera.MV_FRAME_OUT_INFO_EX pFrameInfo, IntPtr pUser)
        {
            curBuffer = new ImageBuffer()
            {
                DataBuffer = new byte[pFrameInfo.nWidth * pFrameInfo.nHeight],
                Width = pFrameInfo.nWidth,
                Height = pFrameInfo.nHeight,
            };
            Marshal.Copy(pData, curBuffer.DataBuffer, 0, pFrameInfo.nWidth * pFrameInfo.nHeight);
            isNewBuffer = true;
            Action<ImageBuffer> act = null;
            // Only one queued handler runs per frame, and it runs before the continuous handler.
            if (actionque.TryDequeue(out act))
            {
                act?.Invoke(curBuffer);
            }
            _imageDele?.Invoke(this, curBuffer);
        }

        /// <summary>
        /// The flag is passed by ref so each check reads the field that the callback writes. Polls
        /// time/10 times: 150 gives 15 checks, and anything under 10 returns false without
        /// checking.
        /// </summary>
        private bool WaitForCondition(int time, ref bool condition)
        {
            int tick = time / 10;
            while (tick > 0)
            {
                if (condition) return true;
                System.Threading.Thread.Sleep(10);
                tick--;
            }
            return false;
        }

        /// <summary>
        /// Returns true once at most num handlers are still queued, polling the same way as
        /// WaitForCondition.
        /// </summary>
        private bool WaitForLastBufferAction(int time, int num)
        {
            int tick = time / 10;
            while (tick > 0)
            {
                if (actionque.Count <= num) return true;
                System.Threading.Thread.Sleep(10);
                tick--;
            }
            return false;
        }

        /// <summary>
        /// Ends continuous delivery by clearing the handler and stopping grabbing.
        /// </summary>
        public void StopContinus()
        {
            _imageDele = null;
            // Only the managed reference is dropped, so grabbing stays stopped until the next grab
            // method registers a new callback.
            ImageCallback = null;
            if (m_pMyCamera != null)
                m_pMyCamera.MV_CC_StopGrabbing_NET();
        }

        /// <summary>
        /// 设置相机曝光时间
        /// </summary>
        /// <param name="ExpoTime">曝光时间 ms</param>
        public void SetExposure(double ExpoTime)
        {
            if (m_pMyCamera == null) return;
            // Writes the ExposureTime node as a float; a failure is only logged, with no exception
            // or return code.
            int nRet = m_pMyCamera.MV_CC_SetFloatValue_NET("ExposureTime", (float)ExpoTime);
            if (nRet != MyCamera.MV_OK)
            {
                Debug.WriteLine("Set Exposure Time Fail!", nRet);
            }
        }

        /// <summary>
        /// 设置相机增益
        /// </summary>
        /// <param name="gain">增益 范围 0~16 </param>
        public void SetGain(double gain)
        {
            if (m_pMyCamera == null) return;
            // The gain mode is set to 0 before the gain is written; only the gain write's result
            // is checked.
            m_pMyCamera.MV_CC_SetGainMode_NET(0);
            int nRet = m_pMyCamera.MV_CC_SetGain_NET((float)gain);
            if (nRet != MyCamera.MV_OK)
            {
                Debug.WriteLine("Set Gain Fail!", nRet);
            }
        }

        /// <summary>
        /// 获取相机曝光时间范围
        /// </summary>
        /// <param name="maxExp"></param>
        /// <param name="minExp"></param>
        /// <returns></returns>
        public int GetExpTimeRange(out double curExp, out double minExp, out double MaxExp)
        {
            // Outputs are set before any early return, so callers always get defined values. It
            // returns -1 with no device, the SDK code on failure, and 0 on success.
            minExp = -1;
            MaxExp = -1;
            curExp = 0;
            if (m_pMyCamera == null) return -1;
            MyCamera.MVCC_FLOATVALUE stParam = new MyCamera.MVCC_FLOATVALUE();
            int nRet = m_pMyCamera.MV_CC_GetExposureTime_NET(ref stParam);
            if (nRet != MyCamera.MV_OK)
            {
                return nRet;
            }
            else
            {
                curExp = stParam.fCurValue;
                minExp = stParam.fMin;
                MaxExp = stParam.fMax;
                return 0;
            }
        }

        /// <summary>
        /// 获取相机增益范围
        /// </summary>
        /// <param name="maxExp"></param>
        /// <param name="minExp"></param>
        /// <returns></returns>
        public int GetGainRange(out double curGain, out double minGain, out double maxGain)
        {
            // Same contract as GetExpTimeRange: -1 with no device, the SDK code on failure, 0 on
            // success.
            minGain = -1;
            maxGain = -1;
            curGain = 0;
            if (m_pMyCamera == null) return -1;
            MyCamera.MVCC_FLOATVALUE stParam = new MyCamera.MVCC_FLOATVALUE();
            int nRet = m_pMyCamera.MV_CC_GetGain_NET(ref stParam);
            if (nRet != MyCamera.MV_OK)
            {
                return nRet;
            }
            else
            {
                curGain = stParam.fCurValue;
                minGain = stParam.fMin;
                maxGain = stParam.fMax;
                return 0;
            }
        }

        /// <summary>
        /// 释放相机资源
        /// </summary>
        public void Dispose()
        {
            CloseCamera();
            _imageDele = null;
            // Keeps the derived finalizers, which call Dispose, from running a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// imgReady is not called here. CallbackEx calls it when the next frame arrives. This
        /// method returns once an exposure-end event sets IsExpEnd, or after five attempts.
        /// </summary>
        public void GetImgInExpEndByTrigger(Action<ImageBuffer> imgReady)
        {
            _imageDele = null;
            if (m_pMyCamera == null) return;
            if (ImageCallback == null)
            {
                ImageCallback = new MyCamera.cbOutputExdelegate(CallbackEx);
                m_pMyCamera.MV_CC_RegisterImageCallBackEx_NET(ImageCallback, IntPtr.Zero);

                m_pMyCamera.MV_CC_StartGrabbing_NET();
            }
            MyCamera.MVCC_ENUMVALUE trigger = new MyCamera.MVCC_ENUMVALUE();
            //检查触发模式
            m_pMyCamera.MV_CC_GetTriggerMode_NET(ref trigger);
            //改成软触发模式
            if (trigger.nCurValue != 1)
            {
                m_pMyCamera.MV_CC_StopGrabbing_NET();
                m_pMyCamera.MV_CC_SetTriggerMode_NET(1);
                m_pMyCamera.MV_CC_SetTriggerSource_NET(7); //软触发

                m_pMyCamera.MV_CC_StartGrabbing_NET();
            }

            MyCamera.MVCC_FLOATVALUE stParam = new MyCamera.MVCC_FLOATVALUE();

            m_pMyCamera.MV_CC_GetExposureTime_NET(ref stParam);
            double time = stParam.fCurValue + 200;

            int tick = 5;

            actionque.Enqueue(imgReady);
            // A num of 1 waits until only this call's handler is left, so earlier handlers have
            // received their frames.
            if (!WaitForLastBufferAction((int)time + 200, 1))
                Debug.WriteLine("wait for last trigger fail");
            isNewBuffer = false;
            while (tick > 0)
            {
                // Reset before every trigger, so only the event that follows that trigger counts.
                IsExpEnd = false;
                m_pMyCamera.MV_CC_TriggerSoftwareExecute_NET();

                if (WaitForCondition((int)time, ref IsExpEnd))
                {
                    break;
                }
                tick--;
            }
        }

        /// <summary>
        /// Set by the derived classes' ExposureEnd event handlers and polled by
        /// GetImgInExpEndByTrigger.
        /// </summary>
        protected bool IsExpEnd = false;
    }
}
