/*
 * Opens GigE or USB cameras found by the SDK's device enumeration and configures them for the base
 * class. The static constructor reads the device list once and fills CameraList with names and
 * serials from the per-transport info structs. OpenCamera checks for exclusive access, creates and
 * opens the device, tunes the packet size for GigE, and sets up the exposure-end event. A
 * reconnecting exception callback throws if three reopen attempts fail.
 */
using Infrastructure;
using MvCamCtrl.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DordaRel.MixCamera
{
    /// <summary>
    /// 海康相机类 负责连续拍摄和触发拍摄
    /// </summary>
    public class HiKangNorCamera : HIKangCameraBase
    {
        #region 成员变量
        /// <summary>
        /// Shared by all instances and filled once by the static constructor.
        /// </summary>
        private static MyCamera.MV_CC_DEVICE_INFO_LIST m_pDeviceList;

        #endregion
        /// <summary>
        /// 静态构造方法 获取系统可连接相机列表
        /// </summary>
        static HiKangNorCamera()
        {
            CameraList = new List<CameraInfo>();
            // ch:创建设备列表 | en:Create Device List
            int nRet = MyCamera.MV_CC_EnumDevices_NET(
                MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_pDeviceList);
            for (int i = 0; i < m_pDeviceList.nDeviceNum; i++)
            {
                MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                // The transport type decides which byte array in SpecialInfo is read as an info
                // struct; other types are not added to CameraList.
                if (device.nTLayerType == MyCamera.MV_GIGE_DEVICE)
                {
                    // Takes the array's address and reads it back as the GigE info struct.
                    IntPtr buffer = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stGigEInfo, 0);
                    MyCamera.MV_GIGE_DEVICE_INFO gigeInfo = (MyCamera.MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(buffer, typeof(MyCamera.MV_GIGE_DEVICE_INFO));

                    CameraInfo info = new CameraInfo()
                    {
                        Name = gigeInfo.chModelName,
                        SerialNum = gigeInfo.chSerialNumber
                    };
                    if (!string.IsNullOrEmpty(gigeInfo.chUserDefinedName))
                        info.Name = gigeInfo.chUserDefinedName;
                    CameraList.Add(info);
                }
                else if (device.nTLayerType == MyCamera.MV_USB_DEVICE)
                {
                    IntPtr buffer = Marshal.UnsafeAddrOfPinnedArrayElement(device.SpecialInfo.stUsb3VInfo, 0);
                    MyCamera.MV_USB3_DEVICE_INFO usbInfo = (MyCamera.MV_USB3_DEVICE_INFO)Marshal.PtrToStructure(buffer, typeof(MyCamera.MV_USB3_DEVICE_INFO));

                    CameraInfo info = new CameraInfo()
                    {
                        Name = usbInfo.chModelName,
                        SerialNum = usbInfo.chSerialNumber
                    };

                    if (!string.IsNullOrEmpty(usbInfo.chUserDefinedName))
                        info.Name = usbInfo.chUserDefinedName;
                    CameraList.Add(info);
                }
            }
        }

        /// <summary>
        /// 析构方法
        /// </summary>
        ~HiKangNorCamera()
        {
            Dispose();
        }
        /// <summary>
        /// 获取系统可连接相机
        /// </summary>
        public static List<CameraInfo> CameraList { get; private set; }
        /// <summary>
        /// Last opened index, reused by CameraLost; -1 before any open.
        /// </summary>
        private int SelectedIndex = -1;
        /// <summary>
        /// 根据指定索引建立相机连接
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public override bool OpenCamera(int Index)
        {
            if (Index >= m_pDeviceList.nDeviceNum || m_pDeviceList.nDeviceNum == 0 || Index < 0)
                return false;
            SelectedIndex = Index;
            int nRet = -1;
            MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_pDeviceList.pDeviceInfo[Index], typeof(MyCamera.MV_CC_DEVICE_INFO));

            if (m_pMyCamera == null)
            {
                m_pMyCamera = new MyCamera();
                if (null == m_pMyCamera)
                {
                    return false;
                }
            }
            // Returns false before creating anything if the device cannot be opened exclusively.
            bool isAccessible = MyCamera.MV_CC_IsDeviceAccessible_NET(ref device, MyCamera.MV_ACCESS_Exclusive);

            if (!isAccessible) return isAccessible;
            // ch:创建设备 | en:Create device
            nRet = m_pMyCamera.MV_CC_CreateDevice_NET(ref device);
            // Unlike the later steps, a create failure throws instead of returning false.
            if (nRet != MyCamera.MV_OK)
                throw new Exception("Create camera fail");

            // ch:打开设备 | en:Open device
            nRet = m_pMyCamera.MV_CC_OpenDevice_NET();
            if (nRet != MyCamera.MV_OK)
            {
                m_pMyCamera.MV_CC_DestroyDevice_NET();
                return false;
            }
            //register logout call back
            //throw if cable is removed
            pCallBackFunc = new MyCamera.cbExceptiondelegate(CameraLost);
            m_pMyCamera.MV_CC_RegisterExceptionCallBack_NET(pCallBackFunc, IntPtr.Zero);
            GC.KeepAlive(pCallBackFunc);
            ImageCallback = null; // a new device has no image callback until a grab method registers it

            UInt32 nTLayerType = device.nTLayerType;
            if (nTLayerType == MyCamera.MV_GIGE_DEVICE)   // NET_GIGE_DEVICE
            {
                // GigE only: a result of 0 or less is treated as failure. Either failure is just
                // logged and opening continues.
                int nPacketSize = m_pMyCamera.MV_CC_GetOptimalPacketSize_NET();
                if (nPacketSize > 0)
                {
                    nRet = m_pMyCamera.MV_CC_SetIntValue_NET("GevSCPSPacketSize", (uint)nPacketSize);
                    if (nRet != MyCamera.MV_OK)
                    {
                        System.Diagnostics.Debug.WriteLine("Warning: Set Packet Size failed {0:x8}", nRet);
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("Warning: Get Packet Size failed {0:x8}", nPacketSize);
                }
            }

            // Each event-setup failure calls CloseCamera, which nulls the handle, then returns
            // false.
            nRet = m_pMyCamera.MV_CC_SetEnumValueByString_NET("EventSelector", "ExposureEnd");
            if (MyCamera.MV_OK != nRet)
            {
                CloseCamera();
                return false;
            }
            // 打开事件通知
            nRet = m_pMyCamera.MV_CC_SetEnumValueByString_NET("EventNotification", "On");
            if (MyCamera.MV_OK != nRet)
            {
                CloseCamera();
                return false;
            }

            // 注册回调函数
            EventCallback = new MyCamera.cbEventdelegateEx(EventCallbackFunc);
            nRet = m_pMyCamera.MV_CC_RegisterEventCallBackEx_NET("ExposureEnd", EventCallback, IntPtr.Zero);
            if (MyCamera.MV_OK != nRet)
            {
                CloseCamera();
                return false;
            }

            // Grabbing is not started here; the base grab methods start it.
            m_pMyCamera.MV_CC_SetEnumValue_NET("AcquisitionMode", 2);
            m_pMyCamera.MV_CC_SetEnumValue_NET("TriggerMode", 0);
            return true;
        }
        /// <summary>
        /// 根据序列号建立相机连接
        /// </summary>
        /// <param name="SN"></param>
        /// <returns></returns>
        public override bool OpenCamera(string SN)
        {
            if (m_pDeviceList.nDeviceNum == 0 || string.IsNullOrEmpty(SN))
                return false;
            // The first entry with a matching serial number is used.
            var curCamera = CameraList.FirstOrDefault(item => item.SerialNum == SN);
            if (curCamera == null)
                return false;
            int index = CameraList.IndexOf(curCamera);
            return OpenCamera(index);
        }
        private MyCamera.cbExceptiondelegate pCallBackFunc = null;
        /// <summary>
        /// For message 0x8001, releases the device and retries OpenCamera on the last index three
        /// times, one second apart. Unlike the GenTL variant, it throws if all three attempts fail.
        /// </summary>
        private void CameraLost(uint nMsgType, IntPtr pUser)
        {
            if (nMsgType == 0x8001)
            {
                m_pMyCamera.MV_CC_StopGrabbing_NET();
                m_pMyCamera.MV_CC_CloseDevice_NET();
                m_pMyCamera.MV_CC_DestroyDevice_NET();
                int ret = 3;
                while (ret > 0)
                {
                    Thread.Sleep(1000);
                    if (OpenCamera(SelectedIndex)) return;
                    ret--;

                }
                throw new System.Exception("相机掉线，请检查硬件并重启软件");
            }
        }

        private MyCamera.cbEventdelegateEx EventCallback;
        /// <summary>
        /// Sets the flag that GetImgInExpEndByTrigger polls; other events are ignored.
        /// </summary>
        private void EventCallbackFunc(ref MyCamera.MV_EVENT_OUT_INFO pEventInfo, IntPtr pUser)
        {
            if (pEventInfo.EventName == "ExposureEnd")
                IsExpEnd = true;
        }
    }
}
