using Xunit;

namespace DordaRel.MixCamera.Tests
{
    public class CameraServiceTests
    {
        [Fact]
        public void EachCameraTypeGivesItsClassAndTheRestGiveNull()
        {
            Assert.IsType<HiKangNorCamera>(CameraService.CreateCamera(CameraType.HiKangNor));
            Assert.IsType<HiKangCameraWithKaya>(CameraService.CreateCamera(CameraType.HiKangWithKaya));
            Assert.IsType<DaHuaCamera>(CameraService.CreateCamera(CameraType.DaHua));
            Assert.Null(CameraService.CreateCamera(CameraType.Basler));
            // The int overload maps the same numbers as the enum; an undefined number such as 99
            // gives null rather than throwing.
            Assert.IsType<DaHuaCamera>(CameraService.CreateCamera((int)CameraType.DaHua));
            Assert.Null(CameraService.CreateCamera(99));
        }
    }
}
