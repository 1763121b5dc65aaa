namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// An Opus audio bandwidth.
    /// </summary>
    public sealed class Bandwidth
    {
        /// <summary>
        /// Let the encoder decide.
        /// </summary>
        public static readonly Bandwidth Auto = new Bandwidth(OpusAuto.Value);

        /// <summary>
        /// 4 kHz passband.
        /// </summary>
        public static readonly Bandwidth NarrowBand = new Bandwidth(1101);

        /// <summary>
        /// 6 kHz passband.
        /// </summary>
        public static readonly Bandwidth MediumBand = new Bandwidth(1102);

        /// <summary>
        /// 8 kHz passband.
        /// </summary>
        public static readonly Bandwidth WideBand = new Bandwidth(1103);

        /// <summary>
        /// 12 kHz passband.
        /// </summary>
        public static readonly Bandwidth SuperWideBand = new Bandwidth(1104);

        /// <summary>
        /// 20 kHz passband.
        /// </summary>
        public static readonly Bandwidth FullBand = new Bandwidth(1105);

        /// <summary>
        /// Native casts Value straight to OpusBandwidth, so the numbers must equal that enum's
        /// values, and Auto reuses the shared OpusAuto value. The private constructor allows only
        /// these six instances.
        /// </summary>
        private Bandwidth(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the Opus value.
        /// </summary>
        public int Value { get; private set; }
    }
}
