/*
 * Factory that maps a camera type to an ICamera implementation. The int overload casts the number
 * to CameraType and calls the enum overload, so any value without a matching case returns null
 * instead of throwing.
 */
namespace DordaRel.MixCamera
{
    public class CameraService
    {
        public static ICamera CreateCamera(CameraType cameraType)
        {
            switch (cameraType)
            {
                case CameraType.HiKangNor:
                    return new HiKangNorCamera();
                case CameraType.HiKangWithKaya:
                    return new HiKangCameraWithKaya();
                case CameraType.DaHua:
                    return new DaHuaCamera();
                default:
                    return null;
            }

        }
        public static ICamera CreateCamera(int cameraType)
        {
            CameraType type = (CameraType)cameraType;
            return CreateCamera(type);
        }
    }
}
