using System;

namespace DordaRel.MixCamera
{
    /// <summary>
    /// Shared contract for all camera types; methods return quietly when no camera is open.
    /// </summary>
    public interface ICamera:IDisposable
    {
        /// <summary>
        /// 判断当前相机是否已连接
        /// </summary>
        bool IsUsing { get; }

        /// <summary>
        /// True when frames are delivered to a registered handler in free run.
        /// </summary>
        bool IsContinus { get; }
        /// <summary>
        /// 根据指定索引建立相机连接
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        bool OpenCamera(int Index);

        /// <summary>
        /// 根据序列号建立相机连接
        /// </summary>
        /// <param name="SN"></param>
        /// <returns></returns>
        bool OpenCamera(string SN);

        /// <summary>
        /// 关闭相机连接
        /// </summary>

        void CloseCamera();

        void SetCameraTriggeMode(bool IsTrigger);

        void SetCameraROI(long Width, long Height, long XOffset = 0, long YOffset = 0);
        /// <summary>
        /// 触发一次拍摄并获取该图像（根据曝光时间等待）
        /// </summary>
        /// <returns></returns>
        ImageBuffer GetLastImageInTrigger();

        /// <summary>
        /// Frames arrive on the SDK callback thread.
        /// </summary>
        void Continus(EventHandler<ImageBuffer> ImageDele);

        ImageBuffer GetLastImageInFreeRun();

        /// <summary>
        /// Returns at exposure end; imgReady gets the image later.
        /// </summary>
        void GetImgInExpEndByTrigger(Action<ImageBuffer> imgReady);

        void StopContinus();

        /// <summary>
        /// 设置相机曝光时间
        /// </summary>
        /// <param name="ExpoTime">曝光时间 ms</param>
         void SetExposure(double ExpoTime);

        /// <summary>
        /// 设置相机增益
        /// </summary>
        /// <param name="gain">增益 范围 0~16 </param>
        void SetGain(double gain);

        /// <summary>
        /// Returns 0 on success, otherwise an error code.
        /// </summary>
        int GetExpTimeRange(out double curExp, out double minExp, out double MaxExp);

        int GetGainRange(out double curGain, out double minGain, out double maxGain);
    }
}
