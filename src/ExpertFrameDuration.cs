namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// An Opus encoder frame duration.
    /// </summary>
    public sealed class ExpertFrameDuration
    {
        /// <summary>
        /// Use the duration of the frame handed to the encoder.
        /// </summary>
        public static readonly ExpertFrameDuration Argument = new ExpertFrameDuration(5000);

        /// <summary>
        /// 2.5 ms frames.
        /// </summary>
        public static readonly ExpertFrameDuration TwoPointFiveMs = new ExpertFrameDuration(5001);

        /// <summary>
        /// 5 ms frames.
        /// </summary>
        public static readonly ExpertFrameDuration FiveMs = new ExpertFrameDuration(5002);

        /// <summary>
        /// 10 ms frames.
        /// </summary>
        public static readonly ExpertFrameDuration TenMs = new ExpertFrameDuration(5003);

        /// <summary>
        /// 20 ms frames.
        /// </summary>
        public static readonly ExpertFrameDuration TwentyMs = new ExpertFrameDuration(5004);

        /// <summary>
        /// 40 ms frames.
        /// </summary>
        public static readonly ExpertFrameDuration FortyMs = new ExpertFrameDuration(5005);

        /// <summary>
        /// 60 ms frames.
        /// </summary>
        public static readonly ExpertFrameDuration SixtyMs = new ExpertFrameDuration(5006);

        /// <summary>
        /// Variable frame durations (experimental).
        /// </summary>
        public static readonly ExpertFrameDuration Variable = new ExpertFrameDuration(5010);

        /// <summary>
        /// Native casts Value straight to OpusFramesize, so the numbers must equal that enum's
        /// values. With Argument, the frame size Native derives from the packet time decides; 20 ms
        /// at 48000 Hz is 960 samples per channel.
        /// </summary>
        private ExpertFrameDuration(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the Opus value.
        /// </summary>
        public int Value { get; private set; }
    }
}
