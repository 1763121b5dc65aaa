using System;
using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;

namespace VALMEBEX.IceLink.Opus
{
	/// <summary>
	/// The Opus codec, handing on to Concentus.
	/// </summary>
	internal class Native
	{
		private IOpusEncoder _Encoder;
		private IOpusDecoder _Decoder;
		private int _ChannelCount;
		private int _FrameSize;

		/// <summary>
		/// Creates an Opus encoder or decoder for frames of the given packet time (ms).
		/// </summary>
		public Native(bool encoder, int clockRate, int channelCount, double packetTime)
		{
			_ChannelCount = channelCount;
			// Samples per channel in one frame: 48000 Hz at 20 ms gives 960, and at 2.5 ms gives
			// 120.
			_FrameSize = (int)(clockRate * packetTime / 1000);
			if (encoder)
			{
				_Encoder = OpusCodecFactory.CreateEncoder(clockRate, channelCount, OpusApplication.OPUS_APPLICATION_VOIP);
			}
			else
			{
				_Decoder = OpusCodecFactory.CreateDecoder(clockRate, channelCount);
			}
		}

		/// <summary>
		/// Sets the bitrate in kbps; 0 or less leaves Opus's own.
		/// </summary>
		public int Bitrate
		{
			set
			{
				if (value > 0)
				{
					// Kbps to bit/s, so 32 becomes 32000.
					_Encoder.Bitrate = value * 1000;
				}
			}
		}

		/// <summary>
		/// Applies the configuration to the encoder; returns 0 or an Opus error code.
		/// </summary>
		public int SetEncoderConfig(NativeEncoderConfig config)
		{
			try
			{
				// Setters run in order and none is undone, so one that throws leaves the earlier
				// ones applied.
				_Encoder.Application = (OpusApplication)config.Application;
				_Encoder.ForceChannels = config.ForceChannels;
				_Encoder.MaxBandwidth = (OpusBandwidth)config.MaxBandwidth;
				_Encoder.Bandwidth = (OpusBandwidth)config.Bandwidth;
				_Encoder.UseDTX = config.Dtx != 0;
				_Encoder.Complexity = config.Complexity;
				_Encoder.UseInbandFEC = config.ForwardErrorCorrection != 0;
				_Encoder.PacketLossPercent = config.PacketLossPercent;
				_Encoder.UseVBR = config.IsVbr != 0;
				_Encoder.UseConstrainedVBR = config.UseConstrainedVBR != 0;
				_Encoder.SignalType = (OpusSignal)config.Signal;
				_Encoder.ExpertFrameDuration = (OpusFramesize)config.ExpertFrameDuration;
				_Encoder.PredictionDisabled = config.IsPredictionDisabled != 0;
				return 0;
			}
			catch (OpusException ex)
			{
				return ex.OpusErrorCode;
			}
			catch (ArgumentException)
			{
				return (int)OpusError.OPUS_BAD_ARG;
			}
		}

		/// <summary>
		/// Encodes one frame of 16-bit little-endian PCM; null when Opus fails.
		/// </summary>
		public AudioBuffer Encode(AudioBuffer pcm, AudioFormat outputFormat)
		{
			byte[] data = pcm.DataBuffer.Data;
			// Interleaved 16-bit samples: 3840 bytes of stereo give 1920 values, 960 per channel.
			short[] samples = new short[data.Length / 2];
			for (int i = 0; i < samples.Length; i++)
			{
				samples[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i * 2));
			}
			byte[] packet = new byte[4000];
			try
			{
				// Always encodes _FrameSize samples per channel, whatever the buffer holds; the
				// packet is then trimmed to the written length.
				int length = _Encoder.Encode(samples, _FrameSize, packet, packet.Length);
				return new AudioBuffer(new DataBuffer(packet.AsSpan(0, length).ToArray()), outputFormat);
			}
			catch (Exception ex) when (ex is OpusException || ex is ArgumentException)
			{
				return null;
			}
		}

		/// <summary>
		/// Decodes one packet time of PCM: concealment (PLC) when encoded is null, or the FEC data the packet carries.
		/// </summary>
		public AudioBuffer Decode(AudioBuffer encoded, AudioFormat outputFormat, bool fec)
		{
			short[] samples = new short[_FrameSize * _ChannelCount];
			int count;
			try
			{
				// Concentus returns samples per channel; times the channel count this gives the
				// values to copy, e.g. 960 × 2 = 1920, which is 3840 bytes.
				count = _Decoder.Decode(encoded == null ? null : encoded.DataBuffer.Data, samples, _FrameSize, fec) * _ChannelCount;
			}
			catch (Exception ex) when (ex is OpusException || ex is ArgumentException)
			{
				return null;
			}
			byte[] data = new byte[count * 2];
			for (int i = 0; i < count; i++)
			{
				BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(i * 2), samples[i]);
			}
			return new AudioBuffer(new DataBuffer(data), outputFormat);
		}

		/// <summary>
		/// Releases the codec.
		/// </summary>
		public void Destroy()
		{
			_Encoder?.Dispose();
			_Decoder?.Dispose();
			// Nulling the fields lets Destroy run again without disposing twice.
			_Encoder = null;
			_Decoder = null;
		}
	}
}
