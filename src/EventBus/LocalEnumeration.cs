namespace DepthTransformer.EventBus
{
    /// <summary>
    /// The states the program shares through GlobalStatusManager and the event bus.
    /// </summary>
    public static class LocalEnumeration
    {
        /// <summary>
        /// The content's mode. The values are the ones sent over the event bus: 1 side-by-side 3D,
        /// 2 2D content converted to stereo by the AI engine.
        /// </summary>
        public enum InterWaveType
        {
            InterWave_None = 0,
            InterWave_SBS = 1,
            InterWave_AI = 2
        }

        /// <summary>
        /// Where the 3D conversion is between being switched on and off.
        /// </summary>
        public enum InterWaveStatus
        {
            InterWaveStatus_Idle,
            InterWaveStatus_Starting,
            InterWaveStatus_Started,
            InterWaveStatus_Stopping
        }

        /// <summary>
        /// The eye tracker's state; only its default is held so far.
        /// </summary>
        public enum EyeStatus
        {
            EyeStatus_Idle
        }

        /// <summary>
        /// The lens raster's state; only its default is held so far.
        /// </summary>
        public enum RasterStatus
        {
            RasterStatus_Idle
        }
    }
}
