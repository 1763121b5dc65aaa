/*
 * Runs Encoder and Decoder through the pipe classes and checks the results. Tone builds numbered
 * 20 ms stereo PCM frames, Collect subscribes to a pipe's OnRaiseFrame and gathers the buffer of
 * one format, and each test feeds frames, drops some, applies SDP or loss reports, then checks
 * packet sizes, decoded lengths, FEC and PLC flags, and config values. The assertions right after
 * each loop rely on frames being raised during ProcessFrame itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.IceLink.Sdp;
using Xunit;

namespace VALMEBEX.IceLink.Opus.Tests
{
    public class OpusTests
    {
        private const string Offer = "m=audio 9 RTP/AVP 111\r\na=rtpmap:111 opus/48000/2\r\na=fmtp:111 minptime=10;useinbandfec=1\r\n";

        // 20 ms of a 440 Hz stereo tone, timestamped as the index-th frame.
        private static AudioFrame Tone(int index)
        {
            // 960 samples per channel is 20 ms at 48000 Hz, and each is written to left and right
            // as two bytes, so the buffer is 960 × 2 × 2 = 3840 bytes, the length the decoding
            // tests expect back.
            byte[] data = new byte[960 * 4];
            for (int i = 0; i < 960; i++)
            {
                // The phase uses the absolute sample number, so consecutive frames join without a
                // jump; for example, frame 3 covers samples 2880 to 3839.
                short sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (index * 960 + i) / 48000));
                BitConverter.GetBytes(sample).CopyTo(data, i * 4);
                BitConverter.GetBytes(sample).CopyTo(data, i * 4 + 2);
            }
            // The timestamp is in 48 kHz clock units, so frame 3 is at 2880, which is exactly
            // where AudioDecoder expects it after frame 2 (1920 + 20 × 48000 / 1000).
            return new AudioFrame(20, new AudioBuffer(new DataBuffer(data), new Pcm.Format(Format.DefaultConfig))) { Timestamp = index * 960L };
        }

        /// <summary>
        /// Treats the bytes as interleaved 16-bit samples of both channels, so 3840 bytes give 1920
        /// samples; an empty array gives 0 / 0, which is NaN.
        /// </summary>
        private static double Rms(byte[] data)
        {
            double sum = 0;
            for (int i = 0; i < data.Length; i += 2)
            {
                sum += Math.Pow(BitConverter.ToInt16(data, i), 2);
            }
            return Math.Sqrt(sum / (data.Length / 2));
        }

        private static List<AudioBuffer> Collect(IAudioOutput output, AudioFormat format)
        {
            var buffers = new List<AudioBuffer>();
            // Each raised frame adds the buffer matching this format's name and config, or null
            // when the frame has none, so the list fills only after subscription.
            output.OnRaiseFrame += frame => buffers.Add(frame.GetBuffer(format));
            return buffers;
        }

        private static Encoder FecEncoder()
        {
            var encoder = new Encoder();
            // The offer, which carries useinbandfec=1, is applied as a remote offer (isOffer true,
            // isLocalDescription false).
            encoder.ProcessSdpMediaDescription(MediaDescription.Parse(Offer), true, false);
            return encoder;
        }

        private static void Report(Encoder encoder, long ssrc, double percentLost)
        {
            // Sends one report block per call; only its source and loss value vary between the
            // tests.
            encoder.ProcessControlFrames(new MediaControlFrame[] { new ReportControlFrame(new ReportBlock { SynchronizationSource = ssrc, PercentLost = percentLost }) });
        }

        [Fact]
        public void EncodesPcmIntoSmallOpusPackets()
        {
            var encoder = new Encoder();
            var packets = Collect(encoder, encoder.OutputFormat);
            for (int i = 0; i < 5; i++)
            {
                encoder.ProcessFrame(Tone(i));
            }
            Assert.Equal(5, packets.Count);
            Assert.All(packets, p => Assert.InRange(p.DataBuffer.Length, 1, 400));
            // 32 is the kbps the encoder reports when no SDP or config has changed it.
            Assert.Equal(32, encoder.Bitrate);
        }

        [Fact]
        public void DecodesPacketsBackToPcmOfTheInputsLengthAndLoudness()
        {
            var encoder = new Encoder();
            // Giving the encoder to the constructor makes the decoder receive each packet that the
            // encoder raises, with no direct ProcessFrame call.
            var decoder = new Decoder(encoder);
            var pcm = Collect(decoder, decoder.OutputFormat);
            for (int i = 0; i < 10; i++)
            {
                encoder.ProcessFrame(Tone(i));
            }
            Assert.Equal(10, pcm.Count);
            Assert.All(pcm, b => Assert.Equal(3840, b.DataBuffer.Length));
            // Compares loudness rather than samples, and only on frame 9, since lossy coding
            // changes individual samples.
            Assert.InRange(Rms(pcm[9].DataBuffer.Data) / Rms(Tone(9).GetBuffer(encoder.InputFormat).DataBuffer.Data), 0.7, 1.3);
        }

        [Fact]
        public void RecoversDroppedFramesByFecThenPlc()
        {
            var encoder = FecEncoder();
            var frames = new List<AudioFrame>();
            // Keeps the whole AudioFrames so they can be replayed later into a decoder that has
            // not seen them.
            encoder.OnRaiseFrame += frames.Add;
            for (int i = 0; i < 6; i++)
            {
                encoder.ProcessFrame(Tone(i));
            }
            var decoder = new Decoder();
            var pcm = Collect(decoder, decoder.OutputFormat);
            // Frames 3 and 4 are dropped. When frame 5 arrives at 4800, the expected timestamp is
            // 2880, so the gap is 1920 units (40 ms); the decoder must then emit concealment for
            // frame 3 and frame 4 rebuilt from the FEC data in packet 5, which gives 6 buffers.
            foreach (int i in new[] { 0, 1, 2, 5 })
            {
                decoder.ProcessFrame(frames[i]);
            }
            Assert.True(encoder.CodecConfig.ForwardErrorCorrection);
            Assert.Equal(6, pcm.Count);
            Assert.True(pcm[3].GeneratedByPlc);
            Assert.True(pcm[4].RecoveredByFec);
            Assert.Equal(2 * 3840, pcm[3].DataBuffer.Length + pcm[4].DataBuffer.Length);
            Assert.False(pcm[5].GeneratedByPlc || pcm[5].RecoveredByFec);
        }

        [Fact]
        public void ReadsAndWritesTheOpusPartsOfSdp()
        {
            var encoder = FecEncoder();
            encoder.ProcessFrame(Tone(0));
            Assert.True(encoder.CodecConfig.ForwardErrorCorrection);

            // A local answer with no fmtp line gets one written, with useinbandfec and stereo both
            // set to 1.
            var decoder = new Decoder();
            var local = MediaDescription.Parse("m=audio 9 RTP/AVP 111\r\na=rtpmap:111 opus/48000/2\r\n");
            decoder.ProcessSdpMediaDescription(local, false, true);
            Assert.Equal("1", local.GetFormatParameterValue(111, "useinbandfec"));
            Assert.Equal("1", local.GetFormatParameterValue(111, "stereo"));
            var withoutOpus = MediaDescription.Parse("m=audio 9 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n");
            decoder.ProcessSdpMediaDescription(withoutOpus, false, true);
            // A description with no Opus rtpmap is left exactly as it was parsed.
            Assert.Equal("m=audio 9 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n", withoutOpus.ToString());

            // A remote packet time of 40 ms makes the decoder recover 40 ms at a time.
            decoder.ProcessSdpMediaDescription(MediaDescription.Parse(Offer + "a=ptime:40\r\n"), true, false);
            var pcm = Collect(decoder, decoder.OutputFormat);
            var frames = new List<AudioFrame>();
            encoder.OnRaiseFrame += frames.Add;
            // Tone(0) was raised before this subscription, so frames[0] is Tone(1) at 960 and
            // frames[2] is Tone(3) at 2880. The gap is therefore 960 units (20 ms), yet pcm[1]
            // must hold 7680 bytes, which is 40 ms of 48 kHz stereo 16-bit audio.
            for (int i = 1; i < 4; i++)
            {
                encoder.ProcessFrame(Tone(i));
            }
            decoder.ProcessFrame(frames[0]);
            decoder.ProcessFrame(frames[2]);
            Assert.True(pcm[1].RecoveredByFec);
            Assert.Equal(2 * 3840, pcm[1].DataBuffer.Length);
        }

        [Fact]
        public void LossReportsForOwnStreamTurnFecOnUnlessDisabled()
        {
            var encoder = new Encoder { OutputSynchronizationSource = 1234 };
            encoder.ProcessFrame(Tone(0));
            // Before any SDP has offered FEC, a loss report for the encoder's own source does not
            // enable it.
            Report(encoder, 1234, 0.5);
            Assert.False(encoder.CodecConfig.ForwardErrorCorrection);

            encoder.ProcessSdpMediaDescription(MediaDescription.Parse(Offer), true, false);
            // A report for another source (99) is ignored even after the FEC offer.
            Report(encoder, 99, 0.5);
            Assert.False(encoder.CodecConfig.ForwardErrorCorrection);
            encoder.DisableFec = true;
            Report(encoder, 1234, 0.5);
            Assert.False(encoder.CodecConfig.ForwardErrorCorrection);
            encoder.DisableFec = false;
            Report(encoder, 1234, 0.5);
            Assert.True(encoder.CodecConfig.ForwardErrorCorrection);
            // Each later report updates the encoder's loss estimate, which shapes its FEC data.
            Report(encoder, 1234, 0.5);
            // 34 is the loss estimate expected after two reports of 0.5.
            Assert.Equal(34, encoder.CodecConfig.PacketLossPercent);

            // DisableFec also holds when the remote side offers FEC before the first frame.
            var disabled = FecEncoder();
            // Set before the first frame, so the remote offer applied in FecEncoder must not turn
            // FEC on.
            disabled.DisableFec = true;
            disabled.ProcessFrame(Tone(0));
            Assert.False(disabled.CodecConfig.ForwardErrorCorrection);
        }

        [Fact]
        public void SetCodecConfigAppliesValidConfigsAndKeepsTheOldOnError()
        {
            var encoder = new Encoder();
            var packets = Collect(encoder, encoder.OutputFormat);
            encoder.ProcessFrame(Tone(0));
            EncoderConfig config = encoder.CodecConfig;
            config.IsVbr = false;
            // 0 means the config was applied; turning VBR off is valid.
            Assert.Equal(0, encoder.SetCodecConfig(config));
            config.Complexity = 11;
            // Complexity 11 is above the Opus range of 0 to 10, so a nonzero code comes back and
            // the previous config stays in place.
            Assert.NotEqual(0, encoder.SetCodecConfig(config));
            // CodecConfig hands out a copy: changing it leaves the encoder at complexity 10, and
            // IsVbr stays false from the call that succeeded.
            encoder.CodecConfig.Complexity = 5;
            Assert.Equal(10, encoder.CodecConfig.Complexity);
            Assert.False(encoder.CodecConfig.IsVbr);

            for (int i = 1; i < 4; i++)
            {
                encoder.ProcessFrame(Tone(i));
            }
            // Constant bitrate: 32 kbps over 20 ms is 80 bytes a packet.
            Assert.All(packets.Skip(1), p => Assert.Equal(80, p.DataBuffer.Length));
        }

        [Fact]
        public void DestroyReleasesTheCodecAndTheNextFrameMakesANewOne()
        {
            var encoder = new Encoder();
            var packets = Collect(encoder, encoder.OutputFormat);
            encoder.ProcessFrame(Tone(0));
            encoder.Destroy();
            // After Destroy, the next frame must still give a non-empty packet.
            encoder.ProcessFrame(Tone(1));
            Assert.Equal(2, packets.Count);
            Assert.NotEmpty(packets[1].DataBuffer.Data);
        }

        [Fact]
        public void QualityAndLossTriggerSetBeforeTheFirstFrameAreKeptAndUsed()
        {
            // Both values are set before any codec exists and must read back unchanged.
            var encoder = new Encoder { Quality = 0.3, PercentLossToTriggerFEC = 7 };
            Assert.Equal(0.3, encoder.Quality);
            Assert.Equal(7, encoder.PercentLossToTriggerFEC);

            encoder.ProcessFrame(Tone(0));
            encoder.ProcessSdpMediaDescription(MediaDescription.Parse(Offer), true, false);
            // OutputSynchronizationSource is left at 0, so reports for source 0 count as the
            // encoder's own.
            Report(encoder, 0, 0.2);
            Assert.False(encoder.CodecConfig.ForwardErrorCorrection);
            // Quality 0.3 is expected to give complexity 3.
            Assert.Equal(3, encoder.CodecConfig.Complexity);

            // The trigger is not the encoder's loss estimate: each keeps its own value.
            Assert.Equal(5, encoder.CodecConfig.PacketLossPercent);
            // This larger loss must cross the trigger of 7 and enable FEC, while the trigger
            // itself stays 7.
            Report(encoder, 0, 0.4);
            Assert.True(encoder.CodecConfig.ForwardErrorCorrection);
            Assert.Equal(13, encoder.CodecConfig.PacketLossPercent);
            Assert.Equal(7, encoder.PercentLossToTriggerFEC);
        }
    }
}
