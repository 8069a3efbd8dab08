namespace DordaRel.MixCamera
{
    /// <summary>
    /// 相机类型
    /// </summary>
    public enum CameraType
    {
        /// <summary>
        /// 海康
        /// </summary>
        HiKangNor,
        /// <summary>
        /// 海康&amp;Kaya
        /// </summary>
        HiKangWithKaya,
        /// <summary>
        /// 大华
        /// </summary>
        DaHua,
        /// <summary>
        /// 巴斯勒
        /// </summary>
        Basler
    }

}
