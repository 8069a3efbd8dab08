/*
 * Serial number and display name pair for one enumerated camera.
 */
namespace DordaRel.MixCamera
{
    public class CameraInfo
    {

        public string Name { get; set; }
        public string SerialNum { get; set; }



    }
}
