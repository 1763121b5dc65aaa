// Stand-in for the IceLink media framework: formats, frames, buffers and helpers used by the Opus module.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VALMEBEX.IceLink
{
    public record AudioConfig(int ClockRate, int ChannelCount);

    public class AudioFormat
    {
        public AudioFormat(string name, AudioConfig config)
        {
            Name = name;
            Config = config;
        }

        public string Name { get; }
        public AudioConfig Config { get; }
        public int ClockRate => Config.ClockRate;
        public string Parameters => Config.ChannelCount.ToString();
        public bool LittleEndian { get; protected set; }
    }

    public class DataBuffer
    {
        public DataBuffer(byte[] data) => Data = data;

        public byte[] Data { get; }
        public int Length => Data.Length;
        public bool LittleEndian { get; set; }

        // Memory is left to the garbage collector.
        public void Free() { }
    }

    public class AudioBuffer
    {
        public AudioBuffer(DataBuffer dataBuffer, AudioFormat format)
        {
            DataBuffer = dataBuffer;
            Format = format;
        }

        public DataBuffer DataBuffer { get; }
        public AudioFormat Format { get; }
        public bool GeneratedByPlc { get; set; }
        public bool RecoveredByFec { get; set; }
    }

    public class AudioFrame
    {
        private List<AudioBuffer> _Buffers = new List<AudioBuffer>();

        public AudioFrame(double duration, AudioBuffer buffer)
        {
            Duration = duration;
            AddBuffer(buffer);
        }

        public double Duration { get; set; }
        public long Timestamp { get; set; }

        public void AddBuffer(AudioBuffer buffer)
        {
            _Buffers.Remove(GetBuffer(buffer.Format));
            _Buffers.Add(buffer);
        }

        public AudioBuffer GetBuffer(AudioFormat format) => _Buffers.Find(b => b.Format.Name == format.Name && b.Format.Config == format.Config);

        public AudioFrame Clone()
        {
            AudioFrame clone = (AudioFrame)MemberwiseClone();
            clone._Buffers = new List<AudioBuffer>(_Buffers);
            return clone;
        }
    }

    public class Error
    {
        public Error(string description) => Description = description;

        public string Description { get; }
    }

    public static class Log
    {
        public static bool IsVerboseEnabled { get; set; }
        public static void Debug(string message) => Trace.WriteLine(message, "DEBUG");
        public static void Verbose(string message) => Trace.WriteLine(message, "VERBOSE");
    }

    public static class MathAssistant
    {
        public static double Abs(double value) => Math.Abs(value);
    }

    public static class SoundUtility
    {
        public static int CalculateDuration(int byteLength, AudioConfig config) => byteLength * 1000 / (2 * config.ChannelCount * config.ClockRate);
    }

    public abstract class MediaControlFrame { }

    public class ReportBlock
    {
        public long SynchronizationSource { get; set; }
        public double PercentLost { get; set; }
    }

    public class ReportControlFrame : MediaControlFrame
    {
        public ReportControlFrame(params ReportBlock[] reportBlocks) => ReportBlocks = reportBlocks;

        public ReportBlock[] ReportBlocks { get; }
    }
}

namespace VALMEBEX.IceLink.Pcm
{
    public class Format : AudioFormat
    {
        public Format(AudioConfig config) : base("pcm", config) => LittleEndian = true;
    }
}
