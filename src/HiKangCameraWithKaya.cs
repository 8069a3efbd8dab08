/*
 * Opens a camera found through a GenTL producer file and configures it for the base class. The
 * static constructor enumerates once: it takes the first interface, reads its devices, and fills
 * CameraList in device order. OpenCamera creates and opens the device at an index, registers a
 * reconnecting exception callback, and routes ExposureEnd events into IsExpEnd. The device list is
 * static, so every instance indexes into the same enumeration.
 */
using Infrastructure;
using MvCamCtrl.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DordaRel.MixCamera
{
    public class HiKangCameraWithKaya:HIKangCameraBase
    {

        /// <summary>
        /// Filled once by the static constructor and shared by all instances.
        /// </summary>
        private static MyCamera.MV_GENTL_DEV_INFO_LIST m_stDeviceList;
        private static MyCamera.MV_GENTL_IF_INFO_LIST m_stIFInfoList;

        const string KayaConfig = @"Kaya.cti";  // CTI file need to be manually copied to this dir


        static MyCamera.MV_GENTL_IF_INFO SelectedInterface;
        /// <summary>
        /// 获取系统可连接相机
        /// </summary>
        public static List<CameraInfo> CameraList { get; private set; }
        static HiKangCameraWithKaya()
        {
            m_stDeviceList = new MyCamera.MV_GENTL_DEV_INFO_LIST();
            m_stIFInfoList = new MyCamera.MV_GENTL_IF_INFO_LIST();
            
            CameraList = new List<CameraInfo>();

            // ch:创建接口列表 | en:Create Interface List
            int nRet = MyCamera.MV_CC_EnumInterfacesByGenTL_NET(ref m_stIFInfoList, KayaConfig);

            // On a failed enumeration CameraList stays empty and the device count stays 0, so
            // OpenCamera returns false.
            if (MyCamera.MV_OK != nRet)
            {
                System.Diagnostics.Debug.WriteLine("Enumerate interface fail!");
                return;
            }

            // Only the first interface is used. With none, SelectedInterface keeps its default
            // value and is still passed to device enumeration.
            if (0 != m_stIFInfoList.nInterfaceNum)
            {
                SelectedInterface = (MyCamera.MV_GENTL_IF_INFO)Marshal.PtrToStructure(m_stIFInfoList.pIFInfo[0], typeof(MyCamera.MV_GENTL_IF_INFO));
            }

            // ch:创建设备列表 | en:Create Device List
            nRet = MyCamera.MV_CC_EnumDevicesByGenTL_NET(ref SelectedInterface, ref m_stDeviceList);
            if (MyCamera.MV_OK != nRet)
            {
                System.Diagnostics.Debug.WriteLine("Enumerate devices fail!");
                return;
            }

            for (int i = 0; i < m_stDeviceList.nDeviceNum; i++)
            {
                MyCamera.MV_GENTL_DEV_INFO device = (MyCamera.MV_GENTL_DEV_INFO)Marshal.PtrToStructure(m_stDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_GENTL_DEV_INFO));                

                // Uses the model name, replaced by the user-defined name when that is not empty.
                // OpenCamera(string) matches on the serial number.
                CameraInfo info = new CameraInfo()
                {
                    Name = device.chModelName,
                    SerialNum = device.chSerialNumber
                };
                if (!string.IsNullOrEmpty(device.chUserDefinedName))
                    info.Name = device.chUserDefinedName;
                // Every device is added in order, so a CameraList index is also a device-list
                // index.
                CameraList.Add(info);
            }
        }

        /// <summary>
        /// 析构方法
        /// </summary>
        ~HiKangCameraWithKaya()
        {
            // Finalizer path; an explicit Dispose suppresses it through the base class.
            Dispose();
        }


        /// <summary>
        /// Last opened index, reused by CameraLost to reconnect; -1 before any open.
        /// </summary>
        private int SelectedIndex = -1;
        /// <summary>
        /// 根据指定索引建立相机连接
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public override bool OpenCamera(int Index)
        {
            // Accepts 0 to count - 1: with two devices, only 0 and 1 pass.
            if (Index >= m_stDeviceList.nDeviceNum || m_stDeviceList.nDeviceNum == 0 || Index < 0)
                return false;
            SelectedIndex = Index;
            int nRet = -1;
            MyCamera.MV_GENTL_DEV_INFO device = (MyCamera.MV_GENTL_DEV_INFO)Marshal.PtrToStructure(m_stDeviceList.pDeviceInfo[Index], typeof(MyCamera.MV_GENTL_DEV_INFO));
            if (m_pMyCamera == null)
            {
                m_pMyCamera = new MyCamera();
                if (null == m_pMyCamera)
                {
                    LogHelper.Info("\r\n 相机出错1:");
                    return false;
                }
            }
            //ch:创建设备 | en:Create device
            nRet = m_pMyCamera.MV_CC_CreateDeviceByGenTL_NET(ref device);
            if (nRet != MyCamera.MV_OK)
            {
                LogHelper.Info("\r\n 相机出错2:" + nRet.ToString());
                return false;
            }

            //ch:打开设备 | en:Open device
            nRet = m_pMyCamera.MV_CC_OpenDevice_NET();
            if (nRet != MyCamera.MV_OK)
            {
                LogHelper.Info("\r\n 相机出错3:" + nRet.ToString());
                // Destroys the created device but keeps the handle object for the next attempt.
                m_pMyCamera.MV_CC_DestroyDevice_NET();
                return false;
            }
            //register logout call back
            //throw if cable is removed
            pCallBackFunc = new MyCamera.cbExceptiondelegate(CameraLost);
            m_pMyCamera.MV_CC_RegisterExceptionCallBack_NET(pCallBackFunc, IntPtr.Zero);
            GC.KeepAlive(pCallBackFunc);
            ImageCallback = null; // a new device has no image callback until a grab method registers it


            // Each setup step after the device opens calls CloseCamera on failure, which releases
            // the device and nulls the handle.
            nRet = m_pMyCamera.MV_CC_SetEnumValueByString_NET("EventSelector", "ExposureEnd");
            if (MyCamera.MV_OK != nRet)
            {
                LogHelper.Info("\r\n 相机出错4:" + nRet.ToString());
                CloseCamera();
                return false;
            }
            //ch:打开事件通知 | en:open event notification
            nRet = m_pMyCamera.MV_CC_SetEnumValueByString_NET("EventNotification", "On");
            if (MyCamera.MV_OK != nRet)
            {
                LogHelper.Info("\r\n 相机出错5:" + nRet.ToString());
                CloseCamera();
                return false;
            }

            //ch:注册回调函数 | en:Register event callback 
            EventCallback = new MyCamera.cbEventdelegateEx(EventCallbackFunc);
            nRet = m_pMyCamera.MV_CC_RegisterEventCallBackEx_NET("ExposureEnd", EventCallback, IntPtr.Zero);
            if (MyCamera.MV_OK != nRet)
            {
                LogHelper.Info("\r\n 相机出错6:" + nRet.ToString());
                CloseCamera();
                return false;
            }

            // Grabbing is not started here; it starts in the base grab methods.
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
            if (m_stDeviceList.nDeviceNum == 0 || string.IsNullOrEmpty(SN))
                return false;
            // If serial numbers repeat, the first match wins.
            var curCamera = CameraList.FirstOrDefault(item => item.SerialNum == SN);
            if (curCamera == null)
                return false;
            int index = CameraList.IndexOf(curCamera);
            return OpenCamera(index);
        }

        private MyCamera.cbExceptiondelegate pCallBackFunc = null;
        /// <summary>
        /// For message 0x8001, releases the device and tries OpenCamera on the last index three
        /// times, one second apart. The handle is not nulled, so OpenCamera reuses it. After three
        /// failures it returns silently.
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
                    System.Threading.Thread.Sleep(1000);
                    if (OpenCamera(SelectedIndex)) return;
                    ret--;

                }
            }
        }


        private MyCamera.cbEventdelegateEx EventCallback;
        /// <summary>
        /// Other event names are ignored; only ExposureEnd sets the flag.
        /// </summary>
        private void EventCallbackFunc(ref MyCamera.MV_EVENT_OUT_INFO pEventInfo, IntPtr pUser)
        {
            if (pEventInfo.EventName == "ExposureEnd")
                IsExpEnd = true;
            
        }


       
    }
}
