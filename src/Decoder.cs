using System.Collections.Generic;

namespace VALMEBEX.IceLink.Opus
{
	/// <summary>
	/// An Opus decoder.
	/// </summary>
	public class Decoder : AudioDecoder
	{
		/// <summary>
		/// -1 means no packet time yet. A remote description or the first frame's duration replaces
		/// it, and 20 ms is used if neither has one.
		/// </summary>
		private double _PacketTime = -1;
		private Native _Decoder;

		public override string Label
		{
			get
			{
				return "Opus Decoder";
			}
		}

		/// <summary>
		/// Creates a new instance of Decoder.
		/// </summary>
		public Decoder() : this(Format.DefaultConfig) { }

		/// <summary>
		/// Creates a new instance of Decoder.
		/// </summary>
		public Decoder(AudioConfig config) : base(new Format(config), new VALMEBEX.IceLink.Pcm.Format(config))
		{
			DisablePlc = true;
		}

		/// <summary>
		/// Creates a new instance of Decoder.
		/// </summary>
		public Decoder(IAudioOutput input) : this(input.Config)
        {
			AddInput(input);
        }

		#region Header/Body Parsing

		/// <summary>
		/// Returns null when there is no encoded buffer. Otherwise the list holds any concealment
		/// buffers first, then an FEC-recovered buffer, then the normally decoded one.
		/// </summary>
		private List<AudioBuffer> Decode(AudioFrame frame, AudioBuffer encodedBuffer)
		{
			//If we have an encoded Opus frame, decode.
			if (encodedBuffer != null)
			{
                //Create opus decoder if we don't already have one.
                if (_Decoder == null)
                {
                    //Determine packet time if not supplied.
                    if (_PacketTime == -1)
                    {
                        if (frame.Duration > 0)
                        {
                            _PacketTime = frame.Duration;
                        }
                        else
                        {
                            _PacketTime = 20;
                        }
                    }

                    // The native decoder is created on the first encoded buffer, so a packet time
                    // cached from the remote SDP beforehand is used. Later packet time changes do
                    // not reach an existing decoder.
                    _Decoder = new Native(false, Config.ClockRate, Config.ChannelCount, _PacketTime);
                }

				//Create a list to hold the buffers we'll be providing to the user.
				List<AudioBuffer> buffers = new List<AudioBuffer>();

				//Try for forward error correction (only if data was loss encountered).
				int missingDurationOffset = 0;
				// In-band FEC rebuilds lost audio from the current packet and is tried before
				// concealment. Example: with 60 ms missing and 20 ms recovered, 40 ms is left for
				// PLC.
				if (MissingDuration > 0)
				{
					AudioBuffer decodedBuffer = DecodeFec(encodedBuffer);
					if (decodedBuffer != null)
					{
						missingDurationOffset = SoundUtility.CalculateDuration(decodedBuffer.DataBuffer.Length, Config);

                        if (Log.IsVerboseEnabled)
                        {
                            Log.Verbose("Opus decoder recovered " + missingDurationOffset.ToString() + "ms of audio using forward error correction (FEC).");
                        }
					
						MissingDuration -= missingDurationOffset;
						buffers.Add(decodedBuffer);
					}
				}

				//Try for packet loss concealment.
				while (MissingDuration > 0)
				{
					// Each pass must yield a buffer with a nonzero duration, or MissingDuration
					// never reaches zero. If the native concealment returns nothing, GeneratePlc
					// covers the whole remaining gap.
					AudioBuffer decodedBuffer = DecodePlc();
					if (decodedBuffer == null)
					{
						decodedBuffer = GeneratePlc(MissingDuration);
					}
					int decodedDuration = SoundUtility.CalculateDuration(decodedBuffer.DataBuffer.Length, Config);

                    if (Log.IsVerboseEnabled)
                    {
                        Log.Verbose("Opus decoder generated " + decodedDuration.ToString() + "ms of audio using packet loss concealment (PLC).");
                    }

					MissingDuration -= decodedDuration;
					// Inserting at index 0 puts concealed audio ahead of the FEC and normal
					// buffers in delivery order.
					buffers.Insert(0, decodedBuffer);
				}

				//Handle the frame normally.
				buffers.Add(DecodeNormal(encodedBuffer));

				//Done, return buffers.
				return buffers;
			}
            return null;
		}

		private AudioBuffer DecodePlc()
		{
			AudioBuffer buffer = Decode(null, false);
			if (buffer != null)
			{
				buffer.GeneratedByPlc = true;
			}
			return buffer;
		}

		private AudioBuffer DecodeFec(AudioBuffer encodedFrame)
		{
			AudioBuffer buffer = Decode(encodedFrame, true);
			if (buffer != null)
			{
				buffer.RecoveredByFec = true;
			}
            return buffer;
		}

		private AudioBuffer DecodeNormal(AudioBuffer encodedFrame)
		{
            return Decode(encodedFrame, false);
		}

        /// <summary>
        /// A null encoded frame asks the native decoder for concealment. fec asks it to decode the
        /// FEC data carried in the packet instead of the packet's own audio.
        /// </summary>
        private AudioBuffer Decode(AudioBuffer encodedFrame, bool fec)
        {
			AudioBuffer outputBuffer = _Decoder.Decode(encodedFrame, OutputFormat, fec);
			if (outputBuffer != null)
			{
				outputBuffer.DataBuffer.LittleEndian = OutputFormat.LittleEndian;
				return outputBuffer;
			}
            return null;
        }

		#endregion

		protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer) //inputBuffer = encodedFrame
		{
			List<AudioBuffer> buffers = Decode(frame, inputBuffer);
			if (buffers != null)
			{
				foreach (AudioBuffer buffer in buffers)
				{
					if (buffer != null)
					{
						//Create the destination frame.
						AudioFrame frameToDeliver;
						// A single buffer means nothing was recovered or concealed, so the
						// incoming frame can carry it. With several buffers, each one needs its
						// own clone.
						if (buffers.Count == 1)
						{
							//This is a normal frame, so just reuse it.
							frameToDeliver = frame;
						}
						else
						{
							//This is PLC or FEC frame, so we need a new frame.
							frameToDeliver = frame.Clone();
						}

						//Set the duration of the new frame.
						frameToDeliver.Duration = SoundUtility.CalculateDuration(buffer.DataBuffer.Length, OutputConfig);

						//Add the buffer to the new frame.
						frameToDeliver.AddBuffer(buffer);

						//Deliver!
						RaiseFrame(frameToDeliver);
					}
				}

				//Free all unused buffers.
				foreach (AudioBuffer buffer in buffers)
				{
					if (buffer != null)
					{
						// Buffers are freed only after every frame has been raised, so their data
						// stays valid through delivery.
						buffer.DataBuffer.Free();
					}
				}
			}
		}

		protected override void DoDestroy()
		{
			if (_Decoder != null)
			{
				_Decoder.Destroy();
				// Clearing the field lets a later encoded buffer build a fresh native decoder.
				_Decoder = null;
			}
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
			if (isLocalDescription)
			{
				//Find the Opus format.
				Sdp.Rtp.MapAttribute opusMap = mediaDescription.GetRtpMapAttribute(InputFormat.Name, InputFormat.ClockRate, InputFormat.Parameters);
				if (opusMap != null)
				{
					//Enable FEC for this format.
					mediaDescription.SetFormatParameterValue(opusMap.PayloadType, "useinbandfec", "1");

                    //Enable stereo if format is stereo.
                    if (OutputConfig.ChannelCount > 1)
                    {
                        mediaDescription.SetFormatParameterValue(opusMap.PayloadType, "stereo", "1");
                    }
				}
			}
			else
			{
				//Cache packet time.
				int packetTime = 20;
				Sdp.PacketTimeAttribute packetTimeAttribute = mediaDescription.GetPacketTimeAttribute();
				if (packetTimeAttribute != null)
				{
					packetTime = packetTimeAttribute.PacketTime;
				}
				// This only affects a native decoder that is created after this point.
				_PacketTime = packetTime;
			}

			//Return success.
			return null;
		}

		#endregion
	}
}
