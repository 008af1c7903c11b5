/*
 * CameraButtons and CameraFlags hold integer bit values for camera input. Each nonzero value is a
 * single power of two, so values combine with bitwise OR (Forward | Sprint = 130) and are tested
 * with AND.
 */
namespace JalteTec.RustPlus {
    public static class CameraButtons {
        public const int None = 0;
        public const int Forward = 2;
        public const int Backward = 4;
        public const int Left = 8;
        public const int Right = 16;
        public const int Jump = 32;
        public const int Duck = 64;
        public const int Sprint = 128;
        public const int Use = 256;
        public const int FirePrimary = 1024;
        public const int FireSecondary = 2048;
        public const int Reload = 8192;
        /// <summary>
        /// Equals 2 to the 27th power, still a single bit like the others.
        /// </summary>
        public const int FireThird = 134217728;
    }
    public static class CameraFlags {
        public const int None = 0;
        public const int Movement = 1;
        public const int Mouse = 2;
        public const int SprintAndDuck = 4;
        public const int Fire = 8;
        public const int Reload = 16;
        public const int Crosshair = 32;
    }
}
