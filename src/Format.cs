namespace VALMEBEX.IceLink.Opus
{
	/// <summary>
	/// The Opus audio format.
	/// </summary>
	public class Format : AudioFormat
	{
		/// <summary>
		/// Gets the default Opus configuration (48000 Hz, 2 channels).
		/// </summary>
		public static AudioConfig DefaultConfig
		{
			get
			{
				// A fresh AudioConfig on each call; being a record, it still equals other copies.
				return new AudioConfig(48000, 2);
			}
		}

		/// <summary>
		/// Creates a new instance of Format.
		/// </summary>
		public Format(AudioConfig config) : base("opus", config) { }
	}
}
