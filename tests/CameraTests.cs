using MvCamCtrl.NET;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThridLibray;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordaRel.MixCamera.Tests
{
    /// <summary>
    /// The camera jobs, run on every camera of the stand-ins' rig, each reached through CameraService.
    /// </summary>
    public class CameraTests
    {
        public static TheoryData<CameraType> AllTypes = new TheoryData<CameraType> { CameraType.HiKangNor, CameraType.HiKangWithKaya, CameraType.DaHua };
        /// <summary>
        /// Only these types run on the MvCamCtrl rig, whose cable calls the HiKang tests use.
        /// </summary>
        public static TheoryData<CameraType> HiKangTypes = new TheoryData<CameraType> { CameraType.HiKangNor, CameraType.HiKangWithKaya };

        #region Helpers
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

        /// <summary>
        /// Runs the job on each camera of the type, opened by its serial number and disposed after.
        /// </summary>
        static void OnEachCamera(CameraType type, Action<ICamera, string> job)
        {
            // A type with no cameras fails here instead of passing without running the job.
            Assert.NotEmpty(CameraList(type));
            foreach (CameraInfo info in CameraList(type))
            {
                // Later tests open the same serials, so each camera object is disposed before the
                // next is made.
                using (ICamera camera = CameraService.CreateCamera(type))
                {
                    Assert.True(camera.OpenCamera(info.SerialNum));
                    job(camera, info.SerialNum);
                }
            }
        }

        /// <summary>
        /// A new frame, whole: its last pixel follows from its first, and its first differs from the
        /// previous frame's.
        /// </summary>
        static void AssertNewFrame(ImageBuffer previous, ImageBuffer next)
        {
            Assert.NotNull(next);
            Assert.NotSame(previous, next);
            Assert.Equal(next.Width * next.Height, next.DataBuffer.Length);
            // Holds when each pixel is the first plus x plus y, wrapped to a byte: a 320 x 240
            // frame starting at 5 gives 5 + 319 + 239 = 563, which wraps to 51.
            Assert.Equal((byte)(next.DataBuffer[0] + next.Width - 1 + next.Height - 1), next.DataBuffer[next.DataBuffer.Length - 1]);
            Assert.NotEqual(previous.DataBuffer[0], next.DataBuffer[0]);
        }
        #endregion

        #region Jobs
        [Fact]
        public void CameraListsNameTheRigsCamerasWithSerialNumbers()
        {
            Func<List<CameraInfo>, string[]> names = list => list.Select(c => c.Name + "/" + c.SerialNum).ToArray();
            // HiKangNor names a camera by its user-defined name when it has one and by its model
            // otherwise; the GenTL camera shows up only in the Kaya list.
            Assert.Equal(new[] { "LeftStation/GE0001", "USB3-M256/U30001" }, names(HiKangNorCamera.CameraList));
            Assert.Equal(new[] { "CXP-M400/CX0001" }, names(HiKangCameraWithKaya.CameraList));
            Assert.Equal(new[] { "DH-M320/DH0001", "DH-M300/DH0002" }, names(DaHuaCamera.CameraList));
        }

        [Theory]
        [MemberData(nameof(AllTypes))]
        public void OpensByIndexAndSerialClosesAndOpensAgain(CameraType type)
        {
            List<CameraInfo> list = CameraList(type);
            for (int i = 0; i < list.Count; i++)
            {
                using (ICamera camera = CameraService.CreateCamera(type))
                {
                    // Opening by index, closing, then opening by serial on the same object checks
                    // that CloseCamera lets the camera go.
                    Assert.True(camera.OpenCamera(i));
                    Assert.True(camera.IsUsing);
                    ImageBuffer first = camera.GetLastImageInTrigger();
                    camera.CloseCamera();
                    Assert.False(camera.IsUsing);
                    Assert.True(camera.OpenCamera(list[i].SerialNum));
                    Assert.True(camera.IsUsing);
                    // The reopened camera must give a new frame, not the one taken before the
                    // close.
                    AssertNewFrame(first, camera.GetLastImageInTrigger());
                }
            }
        }

        [Theory]
        [MemberData(nameof(AllTypes))]
        public void TriggeredCapturesAreNewFramesOfTheCurrentSize(CameraType type)
        {
            OnEachCamera(type, (camera, serial) =>
            {
                camera.SetCameraTriggeMode(true);
                ImageBuffer first = camera.GetLastImageInTrigger();
                ImageBuffer second = camera.GetLastImageInTrigger();
                AssertNewFrame(first, second);
                Assert.Equal(first.Width, second.Width);
                Assert.Equal(first.Height, second.Height);
            });
        }

        [Theory]
        [MemberData(nameof(AllTypes))]
        public void ContinuousCaptureStreamsUntilStopped(CameraType type)
        {
            OnEachCamera(type, (camera, serial) =>
            {
                var frames = new ConcurrentQueue<ImageBuffer>();
                camera.Continus((sender, frame) => frames.Enqueue(frame));
                // Frames may arrive on another thread, hence the concurrent queue and a wait of up
                // to 5 seconds.
                Assert.True(SpinWait.SpinUntil(() => frames.Count >= 3, 5000));
                Assert.True(camera.IsContinus);
                camera.StopContinus();
                Assert.False(camera.IsContinus);
                int count = frames.Count;
                // No frame may arrive in these 100 ms, so StopContinus must have stopped the
                // stream before it returned.
                Thread.Sleep(100);
                Assert.Equal(count, frames.Count);
                ImageBuffer[] got = frames.ToArray();
                AssertNewFrame(got[0], got[1]);
            });
        }

        [Theory]
        [MemberData(nameof(AllTypes))]
        public void FreeRunCaptureReturnsANewFrame(CameraType type)
        {
            OnEachCamera(type, (camera, serial) =>
            {
                ImageBuffer first = camera.GetLastImageInFreeRun();
                AssertNewFrame(first, camera.GetLastImageInFreeRun());
            });
        }

        [Theory]
        [MemberData(nameof(AllTypes))]
        public void ExposureEndCapturesEachGetTheirOwnFrameInOrder(CameraType type)
        {
            OnEachCamera(type, (camera, serial) =>
            {
                var frames = new ConcurrentQueue<ImageBuffer>();
                for (int i = 0; i < 3; i++)
                    camera.GetImgInExpEndByTrigger(frame => frames.Enqueue(frame));
                // Each of the three calls must deliver its own frame.
                Assert.True(SpinWait.SpinUntil(() => frames.Count == 3, 5000));
                ImageBuffer[] got = frames.ToArray();
                for (int i = 1; i < got.Length; i++)
                {
                    AssertNewFrame(got[i - 1], got[i]);
                    // First pixels rise by one from frame to frame, for example 7, 8, 9, so the
                    // frames came in order with none skipped.
                    Assert.Equal((byte)(got[i - 1].DataBuffer[0] + 1), got[i].DataBuffer[0]);
                }
            });
        }

        /// <summary>
        /// From the whole sensor to a region away from the origin, and back.
        /// </summary>
        [Theory]
        [MemberData(nameof(AllTypes))]
        public void RegionOfInterestSetsTheSizeAndOriginOfTheNextFrames(CameraType type)
        {
            OnEachCamera(type, (camera, serial) =>
            {
                camera.SetCameraTriggeMode(true);
                ImageBuffer full = camera.GetLastImageInTrigger();
                camera.SetCameraROI(64, 48, 10, 20);
                ImageBuffer region = camera.GetLastImageInTrigger();
                AssertNewFrame(full, region);
                Assert.Equal(64, region.Width);
                Assert.Equal(48, region.Height);
                // The next frame adds 1, and the origin adds 10 + 20: a full frame starting at 5
                // gives a region starting at 36.
                Assert.Equal((byte)(full.DataBuffer[0] + 1 + 10 + 20), region.DataBuffer[0]);

                camera.SetCameraROI(full.Width, full.Height, 0, 0);
                ImageBuffer back = camera.GetLastImageInTrigger();
                Assert.Equal(full.Width, back.Width);
                Assert.Equal(full.Height, back.Height);
                // Moving the origin back takes off the 30 again: 36 + 1 - 30 = 7.
                Assert.Equal((byte)(region.DataBuffer[0] + 1 - 10 - 20), back.DataBuffer[0]);

                // From free run into trigger mode, with the region set before the next capture.
                camera.GetLastImageInFreeRun();
                camera.SetCameraTriggeMode(true);
                camera.SetCameraROI(64, 48, 10, 20);
                Assert.Equal(64, camera.GetLastImageInTrigger().Width);
            });
        }

        [Theory]
        [MemberData(nameof(AllTypes))]
        public void ExposureAndGainAreSetAndReadBackWithTheirRanges(CameraType type)
        {
            using (ICamera closed = CameraService.CreateCamera(type))
            {
                // -1 from a camera that was never opened; 0 below from an open one.
                Assert.Equal(-1, closed.GetExpTimeRange(out _, out _, out _));
                Assert.Equal(-1, closed.GetGainRange(out _, out _, out _));
            }
            OnEachCamera(type, (camera, serial) =>
            {
                camera.SetExposure(8000);
                camera.SetGain(4);
                Assert.Equal(0, camera.GetExpTimeRange(out double exposure, out double minExposure, out double maxExposure));
                Assert.Equal(0, camera.GetGainRange(out double gain, out double minGain, out double maxGain));
                // Exposure 20 to 100000 and gain 0 to 16 are the ranges of every camera in the
                // rigs.
                Assert.Equal(new[] { 8000.0, 20, 100000, 4, 0, 16 }, new[] { exposure, minExposure, maxExposure, gain, minGain, maxGain });
            });
        }

        [Fact]
        public void HiKangWithKayaWritesAFailedOpenToTheLog()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
            string serial = HiKangCameraWithKaya.CameraList[0].SerialNum;
            using (ICamera holder = CameraService.CreateCamera(CameraType.HiKangWithKaya))
            using (ICamera other = CameraService.CreateCamera(CameraType.HiKangWithKaya))
            {
                Assert.True(holder.OpenCamera(serial));
                // Only the text written after this offset is read, and a log that does not exist
                // yet counts from 0.
                long before = File.Exists(log) ? new FileInfo(log).Length : 0;
                Assert.False(other.OpenCamera(serial));
                using (var reader = new StreamReader(log))
                {
                    reader.BaseStream.Position = before;
                    Assert.Contains("相机出错3", reader.ReadToEnd());
                }
            }
        }
        #endregion

        #region Error paths
        [Theory]
        [MemberData(nameof(AllTypes))]
        public void RefusesAWrongIndexAnUnknownSerialAndACameraAnotherObjectHolds(CameraType type)
        {
            List<CameraInfo> list = CameraList(type);
            using (ICamera camera = CameraService.CreateCamera(type))
            {
                // list.Count is one past the last valid index.
                Assert.False(camera.OpenCamera(list.Count));
                Assert.False(camera.OpenCamera("NO-SUCH-SN"));
                Assert.False(camera.OpenCamera(""));
                Assert.False(camera.IsUsing);

                Assert.True(camera.OpenCamera(list[0].SerialNum));
                ICamera other = CameraService.CreateCamera(type);
                Assert.False(other.OpenCamera(list[0].SerialNum));
                // While one object holds the camera, its index is refused as well as its serial.
                Assert.False(other.OpenCamera(0));
                Assert.False(other.IsUsing);
                // Disposing an object that never opened must leave the holder's camera open.
                other.Dispose();
                Assert.True(camera.IsUsing);
            }
        }

        [Theory]
        [MemberData(nameof(HiKangTypes))]
        public void HiKangLeavesExposureAndGainAsTheyWereWhenTheCameraRefuses(CameraType type)
        {
            OnEachCamera(type, (camera, serial) =>
            {
                camera.GetExpTimeRange(out double exposure, out _, out double maxExposure);
                camera.GetGainRange(out double gain, out _, out double maxGain);
                // One past the maximum; HiKang must refuse it without changing the stored value.
                camera.SetExposure(maxExposure + 1);
                camera.SetGain(maxGain + 1);
                camera.GetExpTimeRange(out double exposureAfter, out _, out _);
                camera.GetGainRange(out double gainAfter, out _, out _);
                Assert.Equal(exposure, exposureAfter);
                Assert.Equal(gain, gainAfter);
            });
        }

        [Fact]
        public void DaHuaThrowsOnExposureOrGainOutOfRange()
        {
            OnEachCamera(CameraType.DaHua, (camera, serial) =>
            {
                camera.GetGainRange(out double gain, out _, out _);
                Assert.Equal(1, gain);
                // One past the 100000 maximum, and gain one below its 0 minimum.
                Assert.Throws<ArgumentOutOfRangeException>(() => camera.SetExposure(100001));
                Assert.Throws<ArgumentOutOfRangeException>(() => camera.SetGain(-1));
                camera.GetGainRange(out double gainAfter, out _, out _);
                Assert.Equal(gain, gainAfter);
            });
        }

        [Fact]
        public void DaHuaIgnoresARegionOutOfRange()
        {
            OnEachCamera(CameraType.DaHua, (camera, serial) =>
            {
                ImageBuffer full = camera.GetLastImageInTrigger();
                // Too wide by one, a negative X origin, and a Y origin equal to the height; each
                // is ignored, so the size stays whole.
                camera.SetCameraROI(full.Width + 1, 48);
                camera.SetCameraROI(64, 48, -1, 0);
                camera.SetCameraROI(64, 48, 0, full.Height);
                ImageBuffer next = camera.GetLastImageInTrigger();
                Assert.Equal(full.Width, next.Width);
                Assert.Equal(full.Height, next.Height);
            });
        }

        [Theory]
        [MemberData(nameof(HiKangTypes))]
        public void HiKangReconnectsWhenTheCableComesBackWithinItsTries(CameraType type)
        {
            OnEachCamera(type, (camera, serial) =>
            {
                ImageBuffer before = camera.GetLastImageInTrigger();
                // PullCable runs the exception callback on this thread, so the cable has to come
                // back from another one; 1.5 seconds is within HiKang's tries.
                Task back = Task.Run(() =>
                {
                    Thread.Sleep(1500);
                    MyCamera.PutCableBack(serial);
                });
                MyCamera.PullCable(serial);
                back.Wait();
                Assert.True(camera.IsUsing);
                AssertNewFrame(before, camera.GetLastImageInTrigger());
            });
        }

        [Fact]
        public void HiKangNorThrowsWhenTheCableStaysOut()
        {
            OnEachCamera(CameraType.HiKangNor, (camera, serial) =>
            {
                try
                {
                    // The exception from the callback reaches the test through PullCable, since
                    // both run on this thread.
                    Exception lost = Assert.Throws<Exception>(() => MyCamera.PullCable(serial));
                    Assert.Contains("相机掉线", lost.Message);
                    Assert.False(camera.IsUsing);
                }
                finally
                {
                    // The rig is static, so the cable must go back in, or later tests would find
                    // the camera gone.
                    MyCamera.PutCableBack(serial);
                }
            });
        }

        [Fact]
        public void HiKangWithKayaGivesUpQuietlyWhenTheCableStaysOut()
        {
            OnEachCamera(CameraType.HiKangWithKaya, (camera, serial) =>
            {
                try
                {
                    MyCamera.PullCable(serial);
                    Assert.False(camera.IsUsing);
                }
                finally
                {
                    MyCamera.PutCableBack(serial);
                }
            });
        }

        [Fact]
        public void DaHuaThrowsNamingTheSerialWhenTheCableIsPulled()
        {
            OnEachCamera(CameraType.DaHua, (camera, serial) =>
            {
                try
                {
                    // The exception is raised from the ConnectionLost handler and comes out of
                    // PullCable on this thread.
                    Exception lost = Assert.Throws<Exception>(() => Enumerator.PullCable(serial));
                    Assert.Contains(serial, lost.Message);
                }
                finally
                {
                    Enumerator.PutCableBack(serial);
                }
            });
        }
        #endregion
    }
}
