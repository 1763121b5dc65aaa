namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// The type of signal being encoded.
    /// </summary>
    public sealed class Signal
    {
        /// <summary>
        /// Let the encoder decide.
        /// </summary>
        public static readonly Signal Auto = new Signal(OpusAuto.Value);

        /// <summary>
        /// The signal is mostly voice.
        /// </summary>
        public static readonly Signal Voice = new Signal(3001);

        /// <summary>
        /// The signal is mostly music.
        /// </summary>
        public static readonly Signal Music = new Signal(3002);

        /// <summary>
        /// Native casts Value straight to OpusSignal, so the numbers must equal that enum's values.
        /// Auto shares OpusAuto's value.
        /// </summary>
        private Signal(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the Opus value.
        /// </summary>
        public int Value { get; private set; }
    }
}
