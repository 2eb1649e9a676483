// Stand-in for the Godot engine's C# API (GodotSharp 4.5), written from the calls 003_D2Godot makes:
// audio and video streams and players, and the AudioServer's buses. Nothing is heard or shown:
// players keep their state and raise Finished from the frame pump once the stream's length has
// played (never inside Play()); lengths come from the files' headers (WAV, Ogg Vorbis/Theora, MP3).
namespace Godot;

public abstract partial class AudioStream : Resource
{
    /// <summary>Length in seconds (0 when unknown).</summary>
    internal double Seconds { get; init; }
}

public partial class AudioStreamOggVorbis : AudioStream
{
    /// <summary>
    /// The stream holds no samples, only a length read from the file's header. When that header
    /// can't be read the length is a fixed one second, whereas Godot decodes the file itself.
    /// </summary>
    public static AudioStreamOggVorbis LoadFromFile(string path)
        => new() { Seconds = MediaLength.Ogg(ProjectSettings.GlobalizePath(path)) ?? 1.0 };
}

public partial class AudioStreamMP3 : AudioStream
{
    public static AudioStreamMP3 LoadFromFile(string path)
        => new() { Seconds = MediaLength.Mp3(ProjectSettings.GlobalizePath(path)) ?? 1.0 };
}

public partial class AudioStreamWav : AudioStream
{
    /// <summary>
    /// The options argument is ignored here, while Godot applies these import settings when loading
    /// the file.
    /// </summary>
    public static AudioStreamWav LoadFromFile(string path, Collections.Dictionary? options = null)
        => new() { Seconds = MediaLength.Wav(ProjectSettings.GlobalizePath(path)) ?? 1.0 };
}

public partial class AudioStreamPlayer : Node, IPlaybackClock
{
    private double _position;
    private bool _playing;

    public AudioStream? Stream { get; set; }
    /// <summary>
    /// Bus and VolumeDb are only stored and nothing is mixed, unlike Godot, which sends the output
    /// to that bus at that volume.
    /// </summary>
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }

    public bool Playing
    {
        get => _playing;
        set { if (value) Play(); else Stop(); }
    }

    public event Action? Finished;

    public void Play(float fromPosition = 0f)
    {
        if (Stream == null) return;
        if (!IsInsideTree())
        {
            GD.PushError("Playback can only happen when a node is inside the scene tree.");
            return;
        }
        _position = fromPosition;
        _playing = true;
    }

    public void Stop()
    {
        _playing = false;
        _position = 0;
    }

    public float GetPlaybackPosition() => _playing ? (float)_position : 0f;

    void IPlaybackClock.Advance(double delta)
    {
        if (!_playing) return;
        _position += delta;
        if (_position < (Stream?.Seconds ?? 0)) return;
        _playing = false;
        _position = 0;
        SceneTree.Guard(() => Finished?.Invoke());
        ResumeAwaiters("finished");
    }
}

public partial class AudioEffect : Resource { }

public partial class AudioEffectPanner : AudioEffect
{
    public float Pan { get; set; }
}

/// <summary>The mixer's buses: names, sends and effect lists.</summary>
public static class AudioServer
{
    private sealed class BusData
    {
        public string Name = "";
        public string Send = "Master";
        public readonly List<AudioEffect> Effects = new();
    }

    private static readonly List<BusData> Buses = new() { new BusData { Name = "Master", Send = "" } };

    internal static void Reset()
    {
        lock (Buses)
        {
            Buses.Clear();
            Buses.Add(new BusData { Name = "Master", Send = "" });
        }
    }

    public static int BusCount
    {
        get { lock (Buses) return Buses.Count; }
        set
        {
            lock (Buses)
            {
                while (Buses.Count < Math.Max(1, value)) Buses.Add(new BusData { Name = "Bus " + Buses.Count });
                while (Buses.Count > Math.Max(1, value)) Buses.RemoveAt(Buses.Count - 1);
            }
        }
    }

    public static void AddBus(int atPosition = -1)
    {
        lock (Buses)
        {
            var bus = new BusData { Name = "New Bus" };
            if (atPosition < 0 || atPosition >= Buses.Count) Buses.Add(bus);
            else Buses.Insert(Math.Max(1, atPosition), bus);
            bus.Name = UniqueName(bus, bus.Name);
        }
    }

    public static void SetBusName(int busIdx, string name)
    {
        lock (Buses) Buses[busIdx].Name = UniqueName(Buses[busIdx], name);
    }

    public static void SetBusSend(int busIdx, StringName send)
    {
        lock (Buses) Buses[busIdx].Send = send!;
    }

    public static int GetBusIndex(StringName busName)
    {
        lock (Buses) return Buses.FindIndex(b => b.Name == (string)busName!);
    }

    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        lock (Buses)
        {
            var effects = Buses[busIdx].Effects;
            if (atPosition < 0 || atPosition >= effects.Count) effects.Add(effect);
            else effects.Insert(atPosition, effect);
        }
    }

    public static AudioEffect GetBusEffect(int busIdx, int effectIdx)
    {
        lock (Buses) return Buses[busIdx].Effects[effectIdx];
    }

    private static string UniqueName(BusData bus, string name)
    {
        string candidate = name;
        for (int i = 2; Buses.Any(b => b != bus && b.Name == candidate); i++) candidate = $"{name} {i}";
        return candidate;
    }
}

public partial class VideoStream : Resource
{
    public string File { get; set; } = "";
}

public partial class VideoStreamTheora : VideoStream { }

public partial class VideoStreamPlayer : Control, IPlaybackClock
{
    private double _position;
    private double _length;
    private bool _playing;

    public VideoStream? Stream { get; set; }
    public bool Expand { get; set; }
    public bool Loop { get; set; }

    public event Action? Finished;

    public void Play()
    {
        if (Stream == null) return;
        if (!IsInsideTree())
        {
            GD.PushError("Video playback can only happen when the node is inside the scene tree.");
            return;
        }
        // The play length is read from the Theora headers each time Play is called, and it falls
        // back to a fixed one second when they can't be read. Godot instead plays until the
        // decoded video ends.
        _length = MediaLength.Theora(ProjectSettings.GlobalizePath(Stream.File)) ?? 1.0;
        _position = 0;
        _playing = true;
    }

    void IPlaybackClock.Advance(double delta)
    {
        if (!_playing) return;
        _position += delta;
        if (_position < _length) return;
        if (Loop)
        {
            _position -= _length;
            return;
        }
        _playing = false;
        SceneTree.Guard(() => Finished?.Invoke());
        ResumeAwaiters("finished");
    }
}

/// <summary>Play lengths read from media headers.</summary>
internal static class MediaLength
{
    public static double? Wav(string path)
    {
        try
        {
            using var reader = new BinaryReader(System.IO.File.OpenRead(path));
            if (new string(reader.ReadChars(4)) != "RIFF") return null;
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return null;
            int byteRate = 0;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                string id = new(reader.ReadChars(4));
                int size = reader.ReadInt32();
                long next = reader.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    reader.ReadInt16();
                    reader.ReadInt16();
                    reader.ReadInt32();
                    byteRate = reader.ReadInt32();
                }
                else if (id == "data") return byteRate > 0 ? (double)size / byteRate : null;
                reader.BaseStream.Position = next;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or EndOfStreamException) { }
        return null;
    }

    /// <summary>Ogg Vorbis: the last page's granule position over the sample rate.</summary>
    public static double? Ogg(string path)
    {
        var pages = OggPages(path);
        if (pages == null) return null;
        var first = pages.FirstOrDefault(p => p.Packet.Length >= 16 && p.Packet[0] == 1 && p.Packet.AsSpan(1, 6).SequenceEqual("vorbis"u8));
        if (first.Packet == null) return null;
        int rate = BitConverter.ToInt32(first.Packet, 12);
        long granule = pages.Where(p => p.Serial == first.Serial).Max(p => p.Granule);
        return rate > 0 ? (double)granule / rate : null;
    }

    /// <summary>Ogg Theora: frames of the last page's granule (keyframe shift) over the frame rate.</summary>
    public static double? Theora(string path)
    {
        var pages = OggPages(path);
        if (pages == null) return null;
        var first = pages.FirstOrDefault(p => p.Packet.Length >= 42 && p.Packet[0] == 0x80 && p.Packet.AsSpan(1, 6).SequenceEqual("theora"u8));
        if (first.Packet == null) return null;
        var h = first.Packet;
        uint frn = (uint)(h[22] << 24 | h[23] << 16 | h[24] << 8 | h[25]);
        uint frd = (uint)(h[26] << 24 | h[27] << 16 | h[28] << 8 | h[29]);
        int shift = ((h[40] & 0x03) << 3) | (h[41] >> 5);
        long granule = pages.Where(p => p.Serial == first.Serial).Max(p => p.Granule);
        long frames = (granule >> shift) + (granule & ((1L << shift) - 1));
        return frn > 0 && frd > 0 ? frames * (double)frd / frn : null;
    }

    private static List<(int Serial, long Granule, byte[] Packet)>? OggPages(string path)
    {
        try
        {
            var data = System.IO.File.ReadAllBytes(path);
            var pages = new List<(int, long, byte[])>();
            int at = 0;
            while (at + 27 <= data.Length && data.AsSpan(at, 4).SequenceEqual("OggS"u8))
            {
                long granule = BitConverter.ToInt64(data, at + 6);
                int serial = BitConverter.ToInt32(data, at + 14);
                int segments = data[at + 26];
                int body = 0;
                for (int i = 0; i < segments; i++) body += data[at + 27 + i];
                int start = at + 27 + segments;
                pages.Add((serial, granule, data.AsSpan(start, Math.Min(body, data.Length - start)).ToArray()));
                at = start + body;
            }
            return pages.Count > 0 ? pages : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    private static readonly int[] Mpeg1Layer3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
    private static readonly int[] Mpeg2Layer3 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 };

    /// <summary>MP3: the audio bytes over the first frame's bit rate (exact for constant bit rate).</summary>
    public static double? Mp3(string path)
    {
        try
        {
            var data = System.IO.File.ReadAllBytes(path);
            int at = 0;
            if (data.Length > 10 && data.AsSpan(0, 3).SequenceEqual("ID3"u8))
                at = 10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]);
            for (; at + 4 <= data.Length; at++)
            {
                if (data[at] != 0xFF || (data[at + 1] & 0xE0) != 0xE0) continue;
                bool mpeg1 = (data[at + 1] & 0x18) == 0x18;
                int kbps = (mpeg1 ? Mpeg1Layer3 : Mpeg2Layer3)[data[at + 2] >> 4];
                if (kbps == 0) continue;
                return (data.Length - at) * 8.0 / (kbps * 1000.0);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }
}
