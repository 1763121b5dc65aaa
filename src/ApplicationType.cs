namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// An Opus encoder application.
    /// </summary>
    public sealed class ApplicationType
    {
        /// <summary>
        /// Best for most VoIP/videoconference applications.
        /// </summary>
        public static readonly ApplicationType Voip = new ApplicationType(2048);

        /// <summary>
        /// Best for broadcast/high-fidelity applications.
        /// </summary>
        public static readonly ApplicationType Audio = new ApplicationType(2049);

        /// <summary>
        /// Only when the lowest possible delay is wanted.
        /// </summary>
        public static readonly ApplicationType RestrictedLowDelay = new ApplicationType(2051);

        /// <summary>
        /// Native casts Value straight to Concentus's OpusApplication, so each number must equal
        /// that enum's value. The private constructor limits values to these three.
        /// </summary>
        private ApplicationType(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the Opus value.
        /// </summary>
        public int Value { get; private set; }
    }
}
