/*
 * Runs the same sequence against each of the three camera types through the ICamera interface.
 * CameraList only reads the static camera list of the matching model class.
 * CameraService.CreateCamera is then asked for a camera of the same type, and that camera is
 * opened with the first listed serial number. Every printed line and saved file is tagged with the
 * type's name.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;

namespace DordaRel.MixCamera.Example
{
    /// <summary>
    /// The calling program's part: for each camera type, list the cameras, open the first by its
    /// serial number, set exposure and gain, take one triggered capture, save it and close.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Any type other than the two HiKang ones, DaHua included, falls to the DaHuaCamera list.
        /// </summary>
        static List<CameraInfo> CameraList(CameraType type)
        {
            switch (type)
            {
                case CameraType.HiKangNor:
                    return HiKangNorCamera.CameraList;
                case CameraType.HiKangWithKaya:
                    return HiKangCameraWithKaya.CameraList;
                default:
                    return DaHuaCamera.CameraList;
            }
        }

        static void Main()
        {
            foreach (CameraType type in new[] { CameraType.HiKangNor, CameraType.HiKangWithKaya, CameraType.DaHua })
            {
                List<CameraInfo> list = CameraList(type);
                Console.WriteLine($"{type}: {list.Count} camera(s)");
                foreach (CameraInfo info in list)
                    Console.WriteLine($"  {info.Name}, SN {info.SerialNum}");
                // A type with no cameras is only reported; no camera object is created for it.
                if (list.Count == 0)
                    continue;

                // The using block disposes the camera even when it fails to open, because the
                // continue below leaves through it.
                using (ICamera camera = CameraService.CreateCamera(type))
                {
                    if (!camera.OpenCamera(list[0].SerialNum))
                    {
                        Console.WriteLine($"  {list[0].SerialNum} did not open");
                        continue;
                    }
                    camera.SetExposure(8000);
                    camera.SetGain(2);
                    // The ranges are read after the two settings, so the printed current values
                    // are the ones left after those calls.
                    camera.GetExpTimeRange(out double exposure, out double minExposure, out double maxExposure);
                    camera.GetGainRange(out double gain, out double minGain, out double maxGain);
                    Console.WriteLine($"  exposure {exposure} ({minExposure} to {maxExposure}), gain {gain} ({minGain} to {maxGain})");

                    camera.SetCameraTriggeMode(true);
                    ImageBuffer frame = camera.GetLastImageInTrigger();
                    // The file is named after the type, for example HiKangNor.png in the current
                    // directory, so each type writes only its own file.
                    string file = Path.GetFullPath(type + ".png");
                    frame.Bitmap.Save(file, ImageFormat.Png);
                    Console.WriteLine($"  frame {frame.Width} x {frame.Height} saved to {file}");
                    camera.CloseCamera();
                }
            }
        }
    }
}
