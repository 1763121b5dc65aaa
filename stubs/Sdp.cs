// Stand-in for the IceLink media framework: the SDP media section that the Opus module reads and writes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink.Sdp
{
    public class PacketTimeAttribute
    {
        public int PacketTime { get; set; }
    }

    public class MediaDescription
    {
        private readonly List<string> _Lines;

        private MediaDescription(IEnumerable<string> lines) => _Lines = lines.ToList();

        public static MediaDescription Parse(string text) => new MediaDescription(text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

        public override string ToString() => string.Concat(_Lines.Select(l => l + "\r\n"));

        private int FindLine(string prefix) => _Lines.FindIndex(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        public Rtp.MapAttribute GetRtpMapAttribute(string name, int clockRate, string parameters)
        {
            foreach (string line in _Lines.Where(l => l.StartsWith("a=rtpmap:")))
            {
                string[] parts = line.Substring(9).Split(' ', '/');
                if (parts.Length >= 3 && parts[1].Equals(name, StringComparison.OrdinalIgnoreCase) && parts[2] == clockRate.ToString() && (parts.Length > 3 ? parts[3] : "1") == parameters)
                {
                    return new Rtp.MapAttribute { PayloadType = int.Parse(parts[0]) };
                }
            }
            return null;
        }

        private Dictionary<string, string> GetFormatParameters(int payloadType, out int index)
        {
            index = FindLine("a=fmtp:" + payloadType + " ");
            string parameters = index < 0 ? "" : _Lines[index].Substring(_Lines[index].IndexOf(' ') + 1);
            return parameters.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "", StringComparer.OrdinalIgnoreCase);
        }

        public string GetFormatParameterValue(int payloadType, string name) => GetFormatParameters(payloadType, out _).TryGetValue(name, out string value) ? value : null;

        public void SetFormatParameterValue(int payloadType, string name, string value)
        {
            Dictionary<string, string> parameters = GetFormatParameters(payloadType, out int index);
            parameters[name] = value;
            string line = "a=fmtp:" + payloadType + " " + string.Join(";", parameters.Select(p => p.Key + "=" + p.Value));
            if (index < 0)
            {
                _Lines.Add(line);
            }
            else
            {
                _Lines[index] = line;
            }
        }

        public PacketTimeAttribute GetPacketTimeAttribute()
        {
            int index = FindLine("a=ptime:");
            return index < 0 ? null : new PacketTimeAttribute { PacketTime = int.Parse(_Lines[index].Substring(8)) };
        }
    }
}

namespace VALMEBEX.IceLink.Sdp.Rtp
{
    public class MapAttribute
    {
        public int PayloadType { get; set; }
    }
}
