namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// Exposed to callers through EncoderConfig.Auto.
    /// </summary>
    internal static class OpusAuto
    {
        public static int Value
        {
            get
            {
                return -1000;
            }
        }
    }

    /// <summary>
    /// An Opus encoder configuration.
    /// </summary>
    public sealed class EncoderConfig
    {
        private NativeEncoderConfig _Config = new NativeEncoderConfig();
        private ApplicationType _Application;
        private Signal _Signal;
        private ExpertFrameDuration _ExpertFrameDuration;
        private Bandwidth _MaxBandwidth;
        private Bandwidth _Bandwidth;

        public EncoderConfig()
        {
            _Application = ApplicationType.Voip;
            _Signal = Signal.Voice;
            _ExpertFrameDuration = ExpertFrameDuration.Argument;
            _MaxBandwidth = Bandwidth.FullBand;
            _Bandwidth = Bandwidth.FullBand;
        }

        /// <summary>
        /// Auto constant.
        /// </summary>
        public static int Auto
        {
            get
            {
                return OpusAuto.Value;
            }
        }

        /// <summary>
        /// Get or set the encoder application (defaults to ApplicationType.Voip).
        /// </summary>
        public ApplicationType Application
        {
            get
            {
                return _Application;
            }
            set
            {
                _Application = value;
                _Config.Application = value.Value;
            }
        }

        /// <summary>
        /// Get or set the number of channels to be encoded.
        /// </summary>
        public int ForceChannels
        {
            get
            {
                return _Config.ForceChannels;
            }
            set
            {
                _Config.ForceChannels = value;
            }
        }

        /// <summary>
        /// Get or set the maximum, band-independent, reduction in codec bandwidth.
        /// </summary>
        public Bandwidth MaxBandwidth
        {
            get
            {
                return _MaxBandwidth;
            }
            set
            {
                _MaxBandwidth = value;
                _Config.MaxBandwidth = value.Value;
            }
        }

        /// <summary>
        /// Get or set the current reduction in codec bandwidth.
        /// </summary>
        public Bandwidth Bandwidth
        {
            get
            {
                return _Bandwidth;
            }
            set
            {
                _Bandwidth = value;
                _Config.Bandwidth = value.Value;
            }
        }

        /// <summary>
        /// Get or set the usage of discontinuous transmission (DTX).
        /// </summary>
        public int Dtx
        {
            get
            {
                return _Config.Dtx;
            }
            set
            {
                _Config.Dtx = value;
            }
        }

        /// <summary>
        /// Get or set the encoder computational complexity.
        /// </summary>
        public int Complexity
        {
            get
            {
                return _Config.Complexity;
            }
            set
            {
                _Config.Complexity = value;
            }
        }

        /// <summary>
        /// Get or set the usage of forward error correction (FEC).
        /// </summary>
        public bool ForwardErrorCorrection
        {
            get
            {
                // Booleans are stored as 1 or 0. Any other native value reads as false.
                return (_Config.ForwardErrorCorrection == 1);
            }
            set
            {
                _Config.ForwardErrorCorrection = (value ? 1 : 0);
            }
        }

        /// <summary>
        /// Get or set the estimated packet loss.
        /// </summary>
        public int PacketLossPercent
        {
            get
            {
                return _Config.PacketLossPercent;
            }
            set
            {
                _Config.PacketLossPercent = value;
            }
        }

        /// <summary>
        /// Get or set usage of variable bit rate (VBR).
        /// </summary>
        public bool IsVbr
        {
            get
            {
                return (_Config.IsVbr == 1);
            }
            set
            {
                _Config.IsVbr = (value ? 1 : 0);
            }
        }

        /// <summary>
        /// Get or set usage of constrained VBR (CVBR).
        /// </summary>
        public bool UseConstrainedVBR
        {
            get
            {
                return (_Config.UseConstrainedVBR == 1);
            }
            set
            {
                _Config.UseConstrainedVBR = (value ? 1 : 0);
            }
        }
        
        /// <summary>
        /// Get or set the type of signal being encoded. 
        /// </summary>
        public Signal Signal
        {
            get
            {
                return _Signal;
            }
            set
            {
                _Signal = value;
                _Config.Signal = value.Value;
            }
        }

        /// <summary>
        /// Get or set the frame duration enumeration.
        /// </summary>
        public ExpertFrameDuration ExpertFrameDuration
        {
            get
            {
                return _ExpertFrameDuration;
            }
            set
            {
                _ExpertFrameDuration = value;
                _Config.ExpertFrameDuration = value.Value;
            }
        }

        /// <summary>
        /// Get or set usage of inter-frame prediction.
        /// </summary>
        public bool IsPredictionDisabled
        {
            get
            {
                return (_Config.IsPredictionDisabled == 1);
            }
            set
            {
                _Config.IsPredictionDisabled = (value ? 1 : 0);
            }
        }

        /// <summary>
        /// Returns the live native config rather than a copy, so changes through it alter this
        /// instance.
        /// </summary>
        internal NativeEncoderConfig GetNativeConfig()
        {
            return _Config;
        }

		/// <summary>
		/// The object initializer runs after the constructor, so its defaults are overwritten.
		/// Native values come from copying _Config, not from re-running the setters.
		/// </summary>
		public EncoderConfig DeepCopy()
		{
			return new EncoderConfig()
			{
				_Application = _Application,
				_Signal = _Signal,
				_ExpertFrameDuration = _ExpertFrameDuration,
				_MaxBandwidth = _MaxBandwidth,
				_Bandwidth = _Bandwidth,
				_Config = _Config.DeepCopy()
			};
		}
    }
}
