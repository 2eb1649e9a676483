/*
 * Loads the sound banks and unit sound table from a sound folder beside the rules directory, each
 * on first use. Load looks a record up by archive and name, resolves its file under the assets
 * sound root and caches the stream per path.
 */
using Godot;
using D2.Data.Sound;

namespace D2.Godot;

/// <summary>the game's sound banks, loaded on first use, streams cached by path</summary>
public static class GameSound
{
    static readonly Dictionary<string, AudioStream?> Streams = [];

    static SoundAssets? _assets;
    static UnitSounds? _units;

    public static SoundAssets Assets =>
        _assets ??= SoundAssets.Load(Path.Combine(Path.GetDirectoryName(GameData.RulesDir) ?? "", "sound"));

    public static UnitSounds Units => _units ??= UnitSounds.Load(
        Path.Combine(Path.GetDirectoryName(GameData.RulesDir) ?? "", "sound", "UnitSounds.json"));

    static string Root => Path.Combine(GameData.AssetsRoot, "sound");

    /// <summary>a record's stream and seconds, named across every bank — silence (null, 0) if missing</summary>
    public static (AudioStream? Stream, double Seconds) Load(string archive, string name)
    {
        var info = Assets.Find(archive, name);
        if (info is null) return (null, 0);
        var path = SoundAssets.PathOf(info, Root);
        // a missing file is cached as null so it isn't checked again; codec "mp3" picks the MP3
        // loader, anything else WAV.
        if (!Streams.TryGetValue(path, out var stream))
            Streams[path] = stream = File.Exists(path)
                ? info.Codec == "mp3"
                    ? AudioStreamMP3.LoadFromFile(path)
                    : AudioStreamWav.LoadFromFile(path)
                : null;
        // seconds are zeroed when no stream loaded, so callers see silence.
        return (stream, stream is null ? 0 : info.Seconds);
    }
}
