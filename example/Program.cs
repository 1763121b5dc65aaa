using System;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.Opus;
using VALMEBEX.IceLink.Sdp;

// Encodes a second of a 440 Hz tone in 20 ms frames, loses one packet and decodes the rest.
var encoder = new Encoder();
// The remote offer's useinbandfec=1 turns FEC on, so the decoder can rebuild a lost frame from the
// packet after it.
encoder.ProcessSdpMediaDescription(MediaDescription.Parse("m=audio 9 RTP/AVP 111\r\na=rtpmap:111 opus/48000/2\r\na=fmtp:111 useinbandfec=1\r\n"), true, false);
encoder.OnRaiseFrame += frame => Console.Write($"packet {frame.GetBuffer(encoder.OutputFormat).DataBuffer.Length,4} bytes");
// Built from the encoder, the decoder receives every packet the encoder raises.
var decoder = new Decoder(encoder);
decoder.OnRaiseFrame += frame =>
{
    AudioBuffer pcm = frame.GetBuffer(decoder.OutputFormat);
    Console.WriteLine($" -> {frame.Duration} ms{(pcm.RecoveredByFec ? " recovered by FEC" : pcm.GeneratedByPlc ? " concealed" : "")}");
};

for (int index = 0; index < 50; index++)
{
    if (index == 25)
    {
        // This frame's packet never reaches the decoder, which sees a gap in the timestamps.
        Console.WriteLine("packet lost");
        continue;
    }
    // 960 stereo 16-bit samples: 20 ms at 48 kHz, 960 × 2 × 2 = 3840 bytes.
    byte[] data = new byte[960 * 4];
    for (int i = 0; i < 960; i++)
    {
        // Phase comes from the absolute sample index, so frames join without a jump.
        short sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (index * 960 + i) / 48000));
        BitConverter.GetBytes(sample).CopyTo(data, i * 4);
        BitConverter.GetBytes(sample).CopyTo(data, i * 4 + 2);
    }
    // Timestamps are in 48 kHz ticks, so skipping frame 25 leaves a 20 ms gap.
    encoder.ProcessFrame(new AudioFrame(20, new AudioBuffer(new DataBuffer(data), encoder.InputFormat)) { Timestamp = index * 960L });
}
Console.WriteLine($"bitrate {encoder.Bitrate} kbps, FEC {encoder.CodecConfig.ForwardErrorCorrection}");
