/*
 * Holds process-wide status flags and calibration values in one lazily created shared instance;
 * the volatile fields let threads read each other's latest writes without locks.
 */
using System;

namespace DepthTransformer
{
    internal class GlobalStatusManager
    {
        public volatile EventBus.LocalEnumeration.InterWaveType _iInterWaveType;
        public volatile EventBus.LocalEnumeration.InterWaveStatus _iInterWaveStatus;
        public volatile EventBus.LocalEnumeration.EyeStatus _iEyeStatus;
        public volatile EventBus.LocalEnumeration.RasterStatus _iRasterStatus;
        public volatile float _calibration_a=1.0f;
        public volatile float _calibration_b=0.0f;
        public volatile bool _bInterWaveRet = false;
        public volatile bool _bEyeCrackrRet = false;
        public volatile bool _bRasterRet = false;
        public string _uuid = "";

        private GlobalStatusManager() { }


        /// <summary>
        /// Both instance and Instance return the same object; Lazy creates it once even under
        /// concurrent first access.
        /// </summary>
        public static GlobalStatusManager instance=>_lazyInstance.Value;

        private static readonly Lazy<GlobalStatusManager> _lazyInstance =
        new Lazy<GlobalStatusManager>(() => new GlobalStatusManager());

        public static GlobalStatusManager Instance=>instance;
    }
}
