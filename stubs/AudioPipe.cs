// Stand-in for the IceLink media framework: the audio pipe that the Opus module plugs into.
using System;

namespace VALMEBEX.IceLink
{
    public interface IAudioOutput
    {
        AudioConfig Config { get; }
        event Action<AudioFrame> OnRaiseFrame;
    }

    public abstract class AudioPipe : IAudioOutput
    {
        protected AudioPipe(AudioFormat inputFormat, AudioFormat outputFormat)
        {
            InputFormat = inputFormat;
            OutputFormat = outputFormat;
        }

        public event Action<AudioFrame> OnRaiseFrame;
        public abstract string Label { get; }
        public AudioFormat InputFormat { get; }
        public AudioFormat OutputFormat { get; }
        public AudioConfig OutputConfig => OutputFormat.Config;
        public AudioConfig Config => OutputConfig;

        public void AddInput(IAudioOutput input) => input.OnRaiseFrame += ProcessFrame;

        public virtual void ProcessFrame(AudioFrame frame) => DoProcessFrame(frame, frame.GetBuffer(InputFormat));

        protected abstract void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer);

        protected void RaiseFrame(AudioFrame frame) => OnRaiseFrame?.Invoke(frame);

        public Error ProcessSdpMediaDescription(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription) => DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);

        protected virtual Error DoProcessSdpMediaDescription(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription) => null;

        public void ProcessControlFrames(MediaControlFrame[] controlFrames) => DoProcessControlFrames(controlFrames);

        protected virtual void DoProcessControlFrames(MediaControlFrame[] controlFrames) { }

        public void Destroy() => DoDestroy();

        protected abstract void DoDestroy();
    }

    public abstract class AudioEncoder : AudioPipe
    {
        protected AudioEncoder(AudioFormat inputFormat, AudioFormat outputFormat) : base(inputFormat, outputFormat) { }

        public int Bitrate { get; set; }
        public int TargetBitrate { get; set; }
        public int TargetOutputBitrate => TargetBitrate;
        public long OutputSynchronizationSource { get; set; }
    }

    public abstract class AudioDecoder : AudioPipe
    {
        private long _NextTimestamp = -1;

        protected AudioDecoder(AudioFormat inputFormat, AudioFormat outputFormat) : base(inputFormat, outputFormat) { }

        public bool DisablePlc { get; set; }
        public int MissingDuration { get; set; }

        public override void ProcessFrame(AudioFrame frame)
        {
            long gap = _NextTimestamp < 0 ? 0 : frame.Timestamp - _NextTimestamp;
            MissingDuration = gap > 0 ? (int)(gap * 1000 / InputFormat.ClockRate) : 0;
            _NextTimestamp = frame.Timestamp + (long)(frame.Duration * InputFormat.ClockRate / 1000);
            base.ProcessFrame(frame);
        }

        protected AudioBuffer GeneratePlc(int duration)
        {
            byte[] silence = new byte[duration * OutputFormat.ClockRate / 1000 * OutputConfig.ChannelCount * 2];
            return new AudioBuffer(new DataBuffer(silence), OutputFormat) { GeneratedByPlc = true };
        }
    }
}
