/*
 * Holds the integer settings that Native.SetEncoderConfig casts one by one onto the Concentus
 * encoder. It starts from the voice application, full band, complexity 10 and constrained VBR,
 * with DTX, FEC, loss percent and prediction-off at 0. DeepCopy gives a fully independent copy
 * because every field is an int.
 */
namespace VALMEBEX.IceLink.Opus
{
    /// <summary>
    /// The numeric Opus settings handed to the native codec.
    /// </summary>
    internal sealed class NativeEncoderConfig
    {
        public int Application = ApplicationType.Voip.Value;
        public int ForceChannels = OpusAuto.Value;
        public int MaxBandwidth = Opus.Bandwidth.FullBand.Value;
        public int Bandwidth = Opus.Bandwidth.FullBand.Value;
        public int Dtx;
        public int Complexity = 10;
        public int ForwardErrorCorrection;
        public int PacketLossPercent;
        public int IsVbr = 1;
        public int UseConstrainedVBR = 1;
        public int Signal = Opus.Signal.Voice.Value;
        public int ExpertFrameDuration = Opus.ExpertFrameDuration.Argument.Value;
        public int IsPredictionDisabled;

        public NativeEncoderConfig DeepCopy()
        {
            return (NativeEncoderConfig)MemberwiseClone();
        }
    }
}
