/*
 * Wraps a native Opus encoder that is created lazily on the first frame and rebuilt whenever the
 * incoming frame duration changes. Each PCM frame is encoded, attached to the same frame and
 * raised, and the encoded data is freed once `RaiseFrame` returns. The remote SDP description
 * records whether the peer accepts in-band FEC. Incoming RTCP report blocks for this stream feed a
 * smoothed loss estimate that updates the packet-loss hint and can switch FEC on at runtime.
 * `_CodecConfig` is the single stored configuration; changes go through `SetCodecConfig`, which
 * pushes them to the native encoder when one exists.
 */
namespace VALMEBEX.IceLink.Opus
{
	/// <summary>
	/// An Opus encoder.
	/// </summary>
	public class Encoder : AudioEncoder
	{
		/// <summary>
		/// Holds the frame duration the native encoder was built for; `Encode` rebuilds the encoder
		/// when a frame's duration differs from it.
		/// </summary>
		private double _PacketTime = -1;
		/// <summary>
		/// Weight given to the previous smoothed value in the exponential moving average of the
		/// loss figure.
		/// </summary>
		private double _PercentLossAlpha = .75;
		private Native _Encoder;
		private EncoderConfig _CodecConfig;
		private double _PercentLossVariance = -1;
		private bool _RemoteSupportsFec;
		private long _ReportsReceived;
		private double _SmoothedFractionLoss;
		private double _LastPercentLoss;
		private int _PercentLossToTriggerFEC;
		public EncoderConfig CodecConfig
		{
			get
			{
				// Returns a copy, so changing the result has no effect until it is passed back to
				// `SetCodecConfig`.
				return _CodecConfig.DeepCopy();
			}
		}

		public override string Label
		{
			get
			{
				return "Opus Encoder";
			}
		}

		/// <summary>
		/// Creates a new instance of Encoder.
		/// </summary>
		public Encoder() : this(Format.DefaultConfig) { }

		/// <summary>
		/// Creates a new instance of Encoder.
		/// </summary>
		public Encoder(AudioConfig config) : base(new VALMEBEX.IceLink.Pcm.Format(config), new Format(config))
		{
			_CodecConfig = new EncoderConfig();
			TargetBitrate = 32;
		}

		/// <summary>
		/// Creates a new instance of Encoder.
		/// </summary>
		public Encoder(IAudioOutput input) : this(input.Config)
        {
			AddInput(input);
        }

		/// <summary>
		/// Gets or sets the encode quality level to use.
		/// </summary>
		public double Quality
		{
			get
			{
				return (double)_CodecConfig.Complexity / 10;
			}
			set
			{
				EncoderConfig config = CodecConfig;
				// Clamps to 0..1 before scaling, so the complexity is always between 0 and 10. For
				// example, 0.55 gives complexity 5, and the getter then returns 0.5.
				double quality = (value < 0 ? 0 : value > 1 ? 1 : value);
				config.Complexity = (int)(quality * 10);
				SetCodecConfig(config);
			}
		}

		/// <summary>
		/// Gets or sets the percent packet loss to trigger FEC.
		/// </summary>
		public int PercentLossToTriggerFEC
		{
			get
			{
				return _PercentLossToTriggerFEC;
			}
			set
			{
				_PercentLossToTriggerFEC = value;
			}
		}

        public bool DisableFec
        {
            get;
            set;
        }

		/// <summary>
		/// With no native encoder yet, the config is only stored and is applied when `Encode`
		/// creates one. A nonzero native error leaves the stored config unchanged and is returned
		/// to the caller.
		/// </summary>
		public int SetCodecConfig(EncoderConfig config)
		{
			int error = 0;
			if (_Encoder != null)
			{
				error = _Encoder.SetEncoderConfig(config.GetNativeConfig());
			}
			if (error == 0)
			{
				_CodecConfig = config.DeepCopy();
			}
			return error;
		}

        #region Sdp

		protected override Error DoProcessSdpMediaDescription(VALMEBEX.IceLink.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
		{
			//Process base first.
			Error error = base.DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
			if (error != null)
			{
				return error;
			}

			//Check to see if we're dealing with a local or remote description.
			if (!isLocalDescription)
			{
				//Find the Opus format.
				Sdp.Rtp.MapAttribute opusMap = mediaDescription.GetRtpMapAttribute(OutputFormat.Name, OutputFormat.ClockRate, OutputFormat.Parameters);
				if (opusMap != null)
				{
					//Determine if remote party supports FEC using the Opus format.
					_RemoteSupportsFec = (mediaDescription.GetFormatParameterValue(opusMap.PayloadType, "useinbandfec") == "1");
				}
			}

			//Return success.
			return null;
		}

		#endregion

		protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
		{
			AudioBuffer encodedFrame = Encode(inputBuffer, OutputFormat, frame.Duration, _RemoteSupportsFec);
			if (encodedFrame != null)
			{
				frame.AddBuffer(encodedFrame);

				RaiseFrame(frame);
				encodedFrame.DataBuffer.Free();
			}
		}

		private AudioBuffer Encode(AudioBuffer buffer, AudioFormat outputFormat, double bufferDuration, bool enableFec)
		{
			// The first frame creates the encoder. A frame whose duration differs from the
			// previous one destroys the encoder and builds a new one for that duration.
			if (_Encoder == null || bufferDuration != _PacketTime)
			{
                if (_Encoder != null)
                {
                    _Encoder.Destroy();
                }

                _PacketTime = bufferDuration;
                if (_Encoder == null)
                {
                    Log.Debug("Creating new Opus native encoder.");
                }
                else
                {
                    Log.Debug("Recreating Opus native encoder.");
                }
                _Encoder = new Native(true, Config.ClockRate, Config.ChannelCount, _PacketTime);
                EncoderConfig config = CodecConfig;
                // FEC starts enabled only when the peer advertised it and it is not disabled
                // locally.
                config.ForwardErrorCorrection = enableFec && !DisableFec;
                SetCodecConfig(config);
                // A rebuilt encoder gets the last applied bitrate, so a rebuild does not reset it.
                _Encoder.Bitrate = Bitrate;
			}

			int currBitrate = Bitrate;
			int newBitrate = TargetOutputBitrate;
			// A non-positive target is ignored. Both the native encoder and `Bitrate` are updated,
			// so the same target is applied only once.
			if (newBitrate > 0 && newBitrate != currBitrate)
			{
				if (currBitrate > 0)
				{
					Log.Debug("Changing " + Label + " bitrate from " + currBitrate.ToString() + "kbps to " + newBitrate.ToString() + "kbps.");
				}
				_Encoder.Bitrate = newBitrate;
				Bitrate = newBitrate;
			}

			AudioBuffer encodedBuffer = _Encoder.Encode(buffer, outputFormat);
			if (encodedBuffer != null)
			{
				encodedBuffer.DataBuffer.LittleEndian = outputFormat.LittleEndian;
				return encodedBuffer;
			}

            return null;
		}

		protected override void DoDestroy()
		{
			if (_Encoder != null)
			{
				_Encoder.Destroy();
				_Encoder = null;
			}
		}

        protected override void DoProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            // Before the first frame there is no encoder, so reports are counted nowhere and only
            // the base class sees them.
            if (_Encoder != null)
            {
				EncoderConfig config = CodecConfig;
                bool reconfigure = false;
                foreach (MediaControlFrame controlFrame in controlFrames)
                {
                    ReportControlFrame report = controlFrame as ReportControlFrame;
					if (report != null)
					{
						_ReportsReceived++;
                        foreach (var reportBlock in report.ReportBlocks)
                        {
                            //Only process report blocks for our own stream.
                            if (reportBlock.SynchronizationSource == OutputSynchronizationSource)
                            {
                               _PercentLossVariance = MathAssistant.Abs(reportBlock.PercentLost - _LastPercentLoss);
							   // Example: a smoothed value of 0 and a new value of 0.2 give 0.75 ×
							   // 0 + 0.25 × 0.2 = 0.05, so `PacketLossPercent` becomes 5.
							   _SmoothedFractionLoss = _PercentLossAlpha * _SmoothedFractionLoss + (1.0 - _PercentLossAlpha) * _PercentLossVariance;
							   config.PacketLossPercent = (int)(_SmoothedFractionLoss * 100);

                                if (!DisableFec)
                                {
                                    // This path only turns FEC on; nothing here turns it off again
                                    // once it is active.
                                    if (!config.ForwardErrorCorrection && _RemoteSupportsFec)
                                    {
                                        if ((_SmoothedFractionLoss * 100) >= PercentLossToTriggerFEC)
                                        {
                                            Log.Debug("Activating FEC for " + Label + ".");

                                            config.ForwardErrorCorrection = true;
                                            reconfigure = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Native reconfiguration happens only when FEC was activated or the rounded loss
                // percent changed. This avoids a native call for every report.
                if (reconfigure || config.PacketLossPercent != _CodecConfig.PacketLossPercent)
                {
                    SetCodecConfig(config);
                }
            }

            base.DoProcessControlFrames(controlFrames);
        }
	}
}
