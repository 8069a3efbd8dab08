// Stand-in for the camera maker's MvCamCtrl.NET SDK and its cameras: it holds only the members that
// src/ calls, plus the cable pair for tests and tries, and simulates the cameras with SimCamera.
// Error codes and layer values are this stand-in's own.
using Simulation;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MvCamCtrl.NET
{
    public class MyCamera
    {
        #region Constants
        public const int MV_OK = 0;
        public const uint MV_GIGE_DEVICE = 0x1;
        public const uint MV_USB_DEVICE = 0x2;
        public const uint MV_ACCESS_Exclusive = 1;
        const uint GenTLDevice = 0x4;
        const int ErrorHandle = -1;
        const int ErrorParameter = -2;
        const int ErrorAccess = -3;
        const int ErrorNotSupported = -4;
        const int NameLength = 64;
        const string InterfaceId = "GenTL-IF0";
        #endregion

        /// <summary>
        /// The rig: one GigE camera with a user-defined name, one USB camera without one, one GenTL
        /// camera behind the frame grabber's producer file.
        /// </summary>
        static readonly SimCamera[] Rig =
        {
            new SimCamera(MV_GIGE_DEVICE, "GigE-M320", "GE0001", "LeftStation", 320, 240),
            new SimCamera(MV_USB_DEVICE, "USB3-M256", "U30001", "", 256, 200),
            new SimCamera(GenTLDevice, "CXP-M400", "CX0001", "", 400, 300),
        };

        #region Structs and delegates
        public struct MV_CC_DEVICE_INFO_LIST
        {
            public uint nDeviceNum;
            public IntPtr[] pDeviceInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO
        {
            public uint nTLayerType;
            public SPECIAL_INFO SpecialInfo;
        }

        /// <summary>
        /// The bytes of an MV_GIGE_DEVICE_INFO or an MV_USB3_DEVICE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SPECIAL_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3 * NameLength)]
            public byte[] stGigEInfo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3 * NameLength)]
            public byte[] stUsb3VInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_GIGE_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chModelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chSerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chUserDefinedName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_USB3_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chModelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chSerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chUserDefinedName;
        }

        public struct MV_GENTL_IF_INFO_LIST
        {
            public uint nInterfaceNum;
            public IntPtr[] pIFInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_GENTL_IF_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chInterfaceID;
        }

        public struct MV_GENTL_DEV_INFO_LIST
        {
            public uint nDeviceNum;
            public IntPtr[] pDeviceInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_GENTL_DEV_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chModelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chSerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)]
            public string chUserDefinedName;
        }

        public struct MVCC_ENUMVALUE
        {
            public uint nCurValue;
        }

        public struct MVCC_FLOATVALUE
        {
            public float fCurValue;
            public float fMin;
            public float fMax;
        }

        public struct MV_FRAME_OUT_INFO_EX
        {
            public int nWidth;
            public int nHeight;
        }

        public struct MV_EVENT_OUT_INFO
        {
            public string EventName;
        }

        public delegate void cbOutputExdelegate(IntPtr pData, ref MV_FRAME_OUT_INFO_EX pFrameInfo, IntPtr pUser);
        public delegate void cbExceptiondelegate(uint nMsgType, IntPtr pUser);
        public delegate void cbEventdelegateEx(ref MV_EVENT_OUT_INFO pEventInfo, IntPtr pUser);
        #endregion

        #region Fields
        private SimCamera camera;
        private bool isOpen;
        private cbOutputExdelegate imageCallback;
        private IntPtr imageUser;
        private cbExceptiondelegate exceptionCallback;
        private IntPtr exceptionUser;
        private cbEventdelegateEx eventCallback;
        private IntPtr eventUser;
        #endregion

        #region Enumeration
        public static int MV_CC_EnumDevices_NET(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
        {
            var found = Rig.Where(c => (c.Layer & nTLayerType) != 0 && c.Layer != GenTLDevice).ToArray();
            stDevList.nDeviceNum = (uint)found.Length;
            stDevList.pDeviceInfo = found.Select(c =>
            {
                var info = new MV_CC_DEVICE_INFO
                {
                    nTLayerType = c.Layer,
                    SpecialInfo = new SPECIAL_INFO { stGigEInfo = new byte[3 * NameLength], stUsb3VInfo = new byte[3 * NameLength] }
                };
                byte[] names = ToBytes(new MV_GIGE_DEVICE_INFO { chModelName = c.Model, chSerialNumber = c.Serial, chUserDefinedName = c.UserName });
                Array.Copy(names, c.Layer == MV_GIGE_DEVICE ? info.SpecialInfo.stGigEInfo : info.SpecialInfo.stUsb3VInfo, names.Length);
                return ToUnmanaged(info);
            }).ToArray();
            return MV_OK;
        }

        public static bool MV_CC_IsDeviceAccessible_NET(ref MV_CC_DEVICE_INFO stDevInfo, uint nAccessMode)
        {
            SimCamera c = Find(stDevInfo);
            return c != null && c.Present && c.Owner == null;
        }

        /// <summary>
        /// Fails when the producer file does not exist, otherwise lists its one interface.
        /// </summary>
        public static int MV_CC_EnumInterfacesByGenTL_NET(ref MV_GENTL_IF_INFO_LIST stIFInfoList, string pGenTLPath)
        {
            if (!File.Exists(pGenTLPath))
                return ErrorParameter;
            stIFInfoList.nInterfaceNum = 1;
            stIFInfoList.pIFInfo = new[] { ToUnmanaged(new MV_GENTL_IF_INFO { chInterfaceID = InterfaceId }) };
            return MV_OK;
        }

        public static int MV_CC_EnumDevicesByGenTL_NET(ref MV_GENTL_IF_INFO stIFInfo, ref MV_GENTL_DEV_INFO_LIST stDevList)
        {
            if (stIFInfo.chInterfaceID != InterfaceId)
                return ErrorParameter;
            var found = Rig.Where(c => c.Layer == GenTLDevice).ToArray();
            stDevList.nDeviceNum = (uint)found.Length;
            stDevList.pDeviceInfo = found.Select(c => ToUnmanaged(new MV_GENTL_DEV_INFO
            {
                chModelName = c.Model,
                chSerialNumber = c.Serial,
                chUserDefinedName = c.UserName
            })).ToArray();
            return MV_OK;
        }
        #endregion

        #region Cable (tests and tries only)
        /// <summary>
        /// Marks the camera gone and, on this thread, calls its open handle's exception callback.
        /// </summary>
        public static void PullCable(string serialNumber)
        {
            SimCamera c = Rig.First(item => item.Serial == serialNumber);
            c.SetPresent(false);
            MyCamera owner = c.Owner as MyCamera;
            owner?.exceptionCallback?.Invoke(0x8001, owner.exceptionUser);
        }

        public static void PutCableBack(string serialNumber)
        {
            Rig.First(item => item.Serial == serialNumber).SetPresent(true);
        }
        #endregion

        #region Device
        public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDevInfo)
        {
            return Create(Find(stDevInfo));
        }

        public int MV_CC_CreateDeviceByGenTL_NET(ref MV_GENTL_DEV_INFO stDevInfo)
        {
            string serial = stDevInfo.chSerialNumber;
            return Create(Rig.FirstOrDefault(c => c.Layer == GenTLDevice && c.Serial == serial));
        }

        public int MV_CC_OpenDevice_NET()
        {
            if (camera == null || isOpen)
                return ErrorHandle;
            isOpen = camera.Open(this, OnFrame, OnExposureEnd);
            return isOpen ? MV_OK : ErrorAccess;
        }

        public int MV_CC_CloseDevice_NET()
        {
            if (!isOpen)
                return ErrorHandle;
            camera.Close(this);
            isOpen = false;
            return MV_OK;
        }

        /// <summary>
        /// Drops the handle and all that was registered on it.
        /// </summary>
        public int MV_CC_DestroyDevice_NET()
        {
            if (camera == null)
                return ErrorHandle;
            MV_CC_CloseDevice_NET();
            camera = null;
            imageCallback = null;
            exceptionCallback = null;
            eventCallback = null;
            return MV_OK;
        }

        public bool MV_CC_IsDeviceConnected_NET()
        {
            return isOpen && camera.Present;
        }

        public int MV_CC_StartGrabbing_NET()
        {
            return Run(() => camera.Start());
        }

        public int MV_CC_StopGrabbing_NET()
        {
            return Run(() =>
            {
                camera.Stop();
                return true;
            });
        }

        public int MV_CC_RegisterImageCallBackEx_NET(cbOutputExdelegate cbOutput, IntPtr pUser)
        {
            if (camera == null)
                return ErrorHandle;
            imageCallback = cbOutput;
            imageUser = pUser;
            return MV_OK;
        }

        public int MV_CC_RegisterExceptionCallBack_NET(cbExceptiondelegate cbException, IntPtr pUser)
        {
            if (camera == null)
                return ErrorHandle;
            exceptionCallback = cbException;
            exceptionUser = pUser;
            return MV_OK;
        }

        public int MV_CC_RegisterEventCallBackEx_NET(string pEventName, cbEventdelegateEx cbEvent, IntPtr pUser)
        {
            if (camera == null)
                return ErrorHandle;
            // This stub accepts only ExposureEnd; the SDK registers a callback for any event name
            // the camera offers.
            if (pEventName != "ExposureEnd")
                return ErrorNotSupported;
            eventCallback = cbEvent;
            eventUser = pUser;
            return MV_OK;
        }

        public int MV_CC_GetOptimalPacketSize_NET()
        {
            if (!isOpen)
                return ErrorHandle;
            // This stub always gives 1500 for a GigE camera; the SDK works the size out from the
            // camera's network link.
            return camera.Layer == MV_GIGE_DEVICE ? 1500 : ErrorNotSupported;
        }

        public int MV_CC_SetIntValue_NET(string strKey, uint nValue)
        {
            // This stub accepts only GevSCPSPacketSize, on a GigE camera, from 576 up; the SDK
            // sets any integer feature of the camera by its name.
            return Run(() => strKey == "GevSCPSPacketSize" && camera.Layer == MV_GIGE_DEVICE && nValue >= 576);
        }
        #endregion

        #region Trigger and events
        public int MV_CC_SetEnumValue_NET(string strKey, uint nValue)
        {
            // This stub knows only these three keys and gives ErrorNotSupported for any other; the
            // SDK sets any enumeration feature by its name.
            switch (strKey)
            {
                case "TriggerMode":
                    return MV_CC_SetTriggerMode_NET(nValue);
                case "TriggerSource":
                    return MV_CC_SetTriggerSource_NET(nValue);
                case "AcquisitionMode":
                    // 2 is continuous acquisition, the only mode grabbing knows.
                    return Run(() => nValue == 2);
                default:
                    return ErrorNotSupported;
            }
        }

        public int MV_CC_SetEnumValueByString_NET(string strKey, string strValue)
        {
            // Here only the event selector and notification keys work, through SimCamera.SetEvent;
            // the SDK sets any enumeration feature from its symbolic value.
            return Run(() => camera.SetEvent(strKey, strValue));
        }

        public int MV_CC_SetTriggerMode_NET(uint nValue)
        {
            return Run(() =>
            {
                if (nValue > 1)
                    return false;
                camera.SetTrigger(nValue == 1, camera.SoftwareSource);
                return true;
            });
        }

        /// <summary>
        /// 7 is the software source; the others wait for a line that the rig does not have.
        /// </summary>
        public int MV_CC_SetTriggerSource_NET(uint nValue)
        {
            return Run(() =>
            {
                if (nValue > 7)
                    return false;
                camera.SetTrigger(camera.TriggerOn, nValue == 7);
                return true;
            });
        }

        public int MV_CC_GetTriggerMode_NET(ref MVCC_ENUMVALUE pstValue)
        {
            if (!isOpen)
                return ErrorHandle;
            pstValue.nCurValue = camera.TriggerOn ? 1u : 0u;
            return MV_OK;
        }

        public int MV_CC_TriggerSoftwareExecute_NET()
        {
            return Run(() => camera.Trigger());
        }
        #endregion

        #region Exposure, gain and region
        public int MV_CC_SetFloatValue_NET(string strKey, float fValue)
        {
            // This stub accepts only ExposureTime; the SDK writes any float feature by its name.
            return Run(() => strKey == "ExposureTime" && camera.Exposure.Set(fValue));
        }

        public int MV_CC_GetExposureTime_NET(ref MVCC_FLOATVALUE pstValue)
        {
            return Read(camera?.Exposure, ref pstValue);
        }

        /// <summary>
        /// Only 0, the manual mode, is supported.
        /// </summary>
        public int MV_CC_SetGainMode_NET(uint nValue)
        {
            return Run(() => nValue == 0);
        }

        public int MV_CC_SetGain_NET(float fValue)
        {
            return Run(() => camera.Gain.Set(fValue));
        }

        public int MV_CC_GetGain_NET(ref MVCC_FLOATVALUE pstValue)
        {
            return Read(camera?.Gain, ref pstValue);
        }

        public int MV_CC_SetWidth_NET(uint nValue)
        {
            return Run(() => camera.SetRoi(0, nValue));
        }

        public int MV_CC_SetHeight_NET(uint nValue)
        {
            return Run(() => camera.SetRoi(1, nValue));
        }

        public int MV_CC_SetAOIoffsetX_NET(uint nValue)
        {
            return Run(() => camera.SetRoi(2, nValue));
        }

        public int MV_CC_SetAOIoffsetY_NET(uint nValue)
        {
            return Run(() => camera.SetRoi(3, nValue));
        }
        #endregion

        #region Helpers
        private int Create(SimCamera found)
        {
            if (found == null || camera != null)
                return ErrorParameter;
            camera = found;
            return MV_OK;
        }

        /// <summary>
        /// Runs a setting on the open device: MV_OK when it took, an error code when it was refused.
        /// </summary>
        private int Run(Func<bool> action)
        {
            if (!isOpen)
                return ErrorHandle;
            return action() ? MV_OK : ErrorParameter;
        }

        private int Read(SimRange range, ref MVCC_FLOATVALUE pstValue)
        {
            if (!isOpen)
                return ErrorHandle;
            pstValue.fCurValue = (float)range.Value;
            pstValue.fMin = (float)range.Min;
            pstValue.fMax = (float)range.Max;
            return MV_OK;
        }

        private void OnFrame(byte[] data, int width, int height)
        {
            cbOutputExdelegate callback = imageCallback;
            if (callback == null)
                return;
            var info = new MV_FRAME_OUT_INFO_EX { nWidth = width, nHeight = height };
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                callback(pinned.AddrOfPinnedObject(), ref info, imageUser);
            }
            finally
            {
                pinned.Free();
            }
        }

        private void OnExposureEnd()
        {
            var info = new MV_EVENT_OUT_INFO { EventName = "ExposureEnd" };
            eventCallback?.Invoke(ref info, eventUser);
        }

        private static SimCamera Find(MV_CC_DEVICE_INFO info)
        {
            byte[] names = info.nTLayerType == MV_GIGE_DEVICE ? info.SpecialInfo.stGigEInfo : info.SpecialInfo.stUsb3VInfo;
            if (names == null)
                return null;
            GCHandle pinned = GCHandle.Alloc(names, GCHandleType.Pinned);
            string serial = ((MV_GIGE_DEVICE_INFO)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(MV_GIGE_DEVICE_INFO))).chSerialNumber;
            pinned.Free();
            return Rig.FirstOrDefault(c => c.Layer == info.nTLayerType && c.Serial == serial);
        }

        private static byte[] ToBytes(object structure)
        {
            IntPtr p = ToUnmanaged(structure);
            byte[] bytes = new byte[Marshal.SizeOf(structure)];
            Marshal.Copy(p, bytes, 0, bytes.Length);
            Marshal.FreeHGlobal(p);
            return bytes;
        }

        /// <summary>
        /// An unmanaged copy for the device lists; the lists live as long as the program.
        /// </summary>
        private static IntPtr ToUnmanaged(object structure)
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(structure));
            Marshal.StructureToPtr(structure, p, false);
            return p;
        }
        #endregion
    }
}
