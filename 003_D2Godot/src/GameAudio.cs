// Поток музыки, затухание, эффекты. Узлом, не автозагрузкой:
// создаётся по первому запросу.

using D2.Data;
using D2.Data.Diagnostics;
using D2.Data.Map;
using D2.Data.Sound;
using D2.Data.Ui;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace D2.Godot;

/// <summary>
/// Музыка и звуковые эффекты. Одна музыка и сменяемые эффекты.
/// </summary>
public partial class GameAudio : Node
{
    /// <summary>Имя узла внутри дерева — по нему же ищем уже созданный.</summary>
    const string NodeName = "GameAudio";

    /// <summary>
    /// Сколько звуков эффектов играет сразу
    /// </summary>
    const int FxPlayers = 8;

    /// <summary>
    /// Тишина в децибелах.
    /// </summary>
    const float Silence = -80f;

    readonly List<AudioStreamPlayer> _fx = [];
    AudioStreamPlayer _music;

    float _fxVolume = 1f;
    float _musicVolume = 1f;
    MusicPlan _plan = new();
    /// <summary>Выбор следующих треков карты, боя и столиц.</summary>
    MusicRotation _rotation;

    /// <summary>
    /// Track opened in the trace; it is cleared on stop and end so each track is reported closed
    /// only once. It can differ from MusicNow while a stop fades out.
    /// </summary>
    string _loaded = "";

    /// <summary>
    /// Куда вернуться после временной музыки (бой, столица).
    /// </summary>
    readonly MusicReturn _return = new();
    /// <summary>Подбор подтверждения в окне параметров.</summary>
    readonly Random _previewRandom = new();

    Tween _fade;

    /// <summary>
    /// Следующий трек основного листа.
    /// </summary>
    Func<string> _main;

    /// <summary>
    /// Следующий трек временной музыки.
    /// </summary>
    Func<string> _temporary;

    static GameAudio _instance;

    /// <summary>Множитель затуханий: 0 — прогон проверки, затухания мгновенные.</summary>
    int _fadeScale = 1;
    /// <summary>
    /// Null until the first Apply, so the first call reports every volume and plays no preview.
    /// </summary>
    MapSettings _applied;

    /// <summary>
    /// Юнит, чьё подтверждение звучит при смене громкости голоса в параметрах.
    /// </summary>
    const string PreviewVoiceUnit = "G000UU0021";
    const string PreviewVoiceTag = "options-ack";
    const string PreviewFxTag = "options-fx";

    /// <summary>Папка звуков брифинга: звук берётся из ролика без видео.</summary>
    const string BriefingFolder = "Briefing";
    /// <summary>
    /// Что вызвать, когда отдельный трек доиграл.
    /// </summary>
    Action _tuneEnded;

    const string TagMeta = "tag";
    const int Center = 64;
    const int RegionSlots = 4;
    const float RegionFadeSeconds = 0.25f;

    /// <summary>Имя играющего трека; пустое — тишина.</summary>
    public string MusicNow { get; private set; } = "";

    public static GameAudio Of(Node anyNode)
    {
        ArgumentNullException.ThrowIfNull(anyNode);
        // Уже созданный и ещё живой экземпляр.
        if (_instance is { } own && GodotObject.IsInstanceValid(own) && !own.IsQueuedForDeletion())
            return own;

        var root = anyNode.GetTree().Root;
        if (root.GetNodeOrNull<GameAudio>(NodeName) is { } found)
            return _instance = found;

        var audio = new GameAudio { Name = NodeName };
        // The cache is assigned before the node enters the tree, because the tree lookup above
        // cannot find it until then.
        _instance = audio;
        root.CallDeferred(Node.MethodName.AddChild, audio);
        // Build runs while the node is still outside the tree, which is why Start, FadeThen and
        // PlayFx defer themselves until it enters.
        audio.Build();
        return audio;
    }

    public override void _Notification(int what)
    {
        // Clearing the cache on deletion makes the next Of build a fresh node instead of returning
        // a freed one.
        if (what == NotificationPredelete && _instance == this)
            _instance = null;
    }

    void Build()
    {
        _music = new AudioStreamPlayer { Name = "Music" };
        _music.Finished += TrackEnded;
        AddChild(_music);

        for (int i = 0; i < FxPlayers; i++)
        {
            var player = new AudioStreamPlayer { Name = $"Fx{i}" };
            // Each iteration declares its own player, so each handler closes its trace on its own
            // player.
            player.Finished += () => SoundEnded(player, "end");
            AddChild(player);
            _fx.Add(player);
        }

        BuildRegions();

        _plan = MusicPlan.Load(GameData.FromRoot(Path.Combine("data", "music", "playlists.json")));
        _rotation = new MusicRotation(_plan, new Random());

        // При прогоне проверки затухания мгновенные, а настройки пользователя не читаются.
        var args = OS.GetCmdlineUserArgs();
        bool check = args.Contains("--check") || args.Contains("--input");
        // With the scale at 0, every fade becomes instant, and the volumes stay at their defaults
        // of 1.
        _fadeScale = check ? 0 : 1;
        if (!check)
            Apply(MapSettings.Load(
                ProjectSettings.GlobalizePath("user://settings.json")));
    }

    /// <summary>
    /// Применяет громкости из параметров. С preview после первого применения
    /// проигрывает образец изменившейся громкости.
    /// </summary>
    public void Apply(MapSettings settings, bool preview = false)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var before = _applied;
        _applied = settings;
        bool fxChanged = before == null || before.FxVolume != settings.FxVolume;
        bool voiceChanged = before == null || before.Acknowledgements != settings.Acknowledgements;
        if (fxChanged)
            PortProbe.Av?.VolumeSet("fx", settings.FxVolume);
        if (before == null || before.MusicVolume != settings.MusicVolume)
            PortProbe.Av?.VolumeSet("music", settings.MusicVolume);
        if (voiceChanged)
            PortProbe.Av?.VolumeSet("voice", settings.Acknowledgements);
        // Settings use a 0-127 scale: a music volume of 64 gives 64/127, about 0.504.
        FxVolume = settings.FxVolume / 127f;
        MusicVolume = settings.MusicVolume / 127f;
        // Первое применение только запоминает настройки.
        if (before == null || !preview)
            return;
        if (fxChanged)
        {
            // Stopping the previous preview first keeps repeated slider moves from stacking
            // sounds.
            StopFx(PreviewFxTag);
            PlayFx("Midgard", "SOUNDFX", 1f, PreviewFxTag);
        }
        if (voiceChanged)
        {
            // Одно из трёх подтверждений юнита, наугад.
            StopFx(PreviewVoiceTag);
            int take = _previewRandom.Next(100);
            var archive = "Midgard";
            // Take 0-24 gives ACK1, 25-49 gives ACK2 and 50-99 gives ACK3, so the third plays half
            // the time.
            PlayFx(archive, $"{PreviewVoiceUnit}ACK{(take < 25 ? 1 : take < 50 ? 2 : 3)}",
                   settings.Acknowledgements / 100f, PreviewVoiceTag);
        }
    }

    /// <summary>План треков и затуханий из данных.</summary>
    public MusicPlan Plan => _plan;

    /// <summary>Громкость эффектов, 0-1.</summary>
    public float FxVolume
    {
        get => _fxVolume;
        set => _fxVolume = Math.Clamp(value, 0, 1);
    }

    /// <summary>
    /// Громкость музыки, 0-1. Ноль останавливает музыку, подъём с нуля запускает основной лист заново.
    /// </summary>
    public float MusicVolume
    {
        get => _musicVolume;
        set
        {
            var before = _musicVolume;
            _musicVolume = Math.Clamp(value, 0, 1);
            // Only a track that is actually loaded gets a traced volume change.
            if (_loaded.Length > 0 && before != _musicVolume)
                PortProbe.Av?.MusicVolume(_loaded, Volume127(before), Volume127(_musicVolume), 0, 1);
            if (_musicVolume <= 0)
            {
                StopTraced();
                MusicNow = "";
            }
            else
            {
                _music.VolumeDb = Db(_musicVolume);
                // Start refuses to play at zero volume, so raising the volume from zero has to
                // restart the main list itself.
                if (before <= 0 && _main != null)
                    Later(() => Start(_main(), 0));
            }
        }
    }

    /// <summary>
    /// Музыка меню: треки меню по кругу. Если трек меню уже играет — ничего не меняется.
    /// </summary>
    public void PlayMenu()
    {
        var menu = _plan.Menu;
        // An empty MusicNow is not in the menu list, so silence always restarts the menu.
        if (menu.Count > 0 && _temporary == null
            && menu.Contains(MusicNow, StringComparer.OrdinalIgnoreCase))
            return;
        _temporary = null;
        _tuneEnded = null;
        _return.Reset();
        var next = 0;
        // The counter lives in this closure and wraps with the modulo: with three tracks it plays
        // 0, 1, 2, 0. An empty list yields null, and Start then stays silent.
        _main = () => menu.Count == 0 ? null : menu[next++ % menu.Count];
        FadeThen(_plan.Fades.MenuOut, () => Start(_main?.Invoke(), _plan.Fades.MenuIn));
    }

    /// <summary>
    /// Брифинг: с именем — отдельный звук брифинга, без имени — музыка брифинга из плана.
    /// </summary>
    public void PlayBriefing(string? voice = null)
    {
        if (voice != null)
        {
            // Тот же звук уже играет — не перезапускаем.
            if (MusicNow.Equals(voice, StringComparison.OrdinalIgnoreCase))
                return;
            _temporary = null;
            _tuneEnded = null;
            _return.Reset();
            // With no main list, the voice plays once, and TrackEnded then leaves silence.
            _main = null;
            FadeThen(_plan.Fades.BriefingOut, () => Start(voice, _plan.Fades.TempIn, 0, BriefingFolder));
            return;
        }
        // Delegates made from the same instance method compare equal, so this detects that the
        // briefing list is already active.
        if (_main == BriefingNext && MusicNow.Length > 0)
            return;
        _temporary = null;
        _tuneEnded = null;
        _return.Reset();
        _main = BriefingNext;
        FadeThen(_plan.Fades.BriefingOut, () => Start(_main(), _plan.Fades.TempIn, 0, "Music"));
    }

    /// <summary>Звук брифинга по имени ролика без видео, как ogg.</summary>
    static AudioStream? BriefingVoice(string name)
    {
        if (!GameData.Content.VideosByName.TryGetValue(name, out var video) || video.HasVideo)
            return null; // видео уже само несёт звук
        var path = UiVideos.PathOf(video, GameData.VideoRoot);
        return File.Exists(path) ? AudioStreamOggVorbis.LoadFromFile(path) : null;
    }

    /// <summary>
    /// This always returns the first entry, so the briefing music repeats one track.
    /// </summary>
    string? BriefingNext() => _plan.Briefing.Count > 0 ? _plan.Briefing[0] : null;

    /// <summary>Музыка карты.</summary>
    public void PlayMap()
    {
        // Музыка карты уже идёт (или прервана временной) — не перезапускаем.
        if (_main == MapNext && (_temporary != null || MusicNow.Length > 0))
            return;
        _temporary = null;
        _tuneEnded = null;
        _return.Reset();
        _main = MapNext;
        FadeThen(_plan.Fades.MenuOut, () => Start(_main(), _plan.Fades.TempIn));
    }

    string MapNext() => _rotation.NextMap();

    /// <summary>
    /// Отдельный трек без цикла и без главного листа. fadeMs — затухание того, что играло.
    /// ended вызывается, когда трек доиграл, или сразу, если трек не запустился.
    /// </summary>
    public void PlayTune(string name, int fadeMs, Action ended)
    {
        ArgumentNullException.ThrowIfNull(ended);
        _main = null;
        _temporary = null;
        _return.Reset();
        // Clearing the old handler before the fade keeps a track that ends during the fade from
        // calling it.
        _tuneEnded = null;
        FadeThen(fadeMs, () =>
        {
            Start(name, 0);
            // An empty name here means Start did not play: a missing track, or music volume at
            // zero.
            if (MusicNow.Length == 0)
                ended();
            else
                _tuneEnded = ended;
        });
    }

    /// <summary>Замолчать совсем после затухания.</summary>
    public void StopMusic(int fadeMs)
    {
        _main = null;
        _temporary = null;
        _return.Reset();
        _tuneEnded = null;
        // Cleared before the fade so the PlayMap and PlayBriefing guards treat the music as
        // stopped while it fades out.
        MusicNow = "";
        FadeThen(fadeMs, () =>
        {
            StopTraced();
            MusicNow = "";
            GD.Print("music stop");
        });
    }

    /// <summary>Старт боя: из боя возвращается.</summary>
    public void BeginBattle() => BeginTemporary(_rotation.NextBattle, _plan.Fades.BattleOut);

    /// <summary>Вход в замок: пока сидит, не кончается.</summary>
    public void BeginCapital(int raceType) => BeginTemporary(() => _rotation.NextCapital(raceType), _plan.Fades.CapitalOut);

    /// <summary>Выход — обратно туда, где отпустили (через отдельный fade).</summary>
    public void EndTemporary(bool battle)
    {
        // Without an active temporary there is nothing to return to, and the current music goes
        // on.
        if (_temporary == null)
            return;
        _temporary = null;
        _return.End();
        FadeThen(battle ? _plan.Fades.BattleEnd : _plan.Fades.CapitalEnd,
            () =>
            {
                _return.Resumed();
                Start(_return.Track, _plan.Fades.ResumeIn, _return.At);
            });
    }

    void BeginTemporary(Func<string> next, int fadeOutMs)
    {
        // The position is taken before the fade-out starts, so the track resumes from the point
        // where it was interrupted.
        _return.Begin(MusicNow, _music.Playing ? _music.GetPlaybackPosition() : 0);
        _temporary = next;
        FadeThen(fadeOutMs, () => Start(next(), _plan.Fades.TempIn));
    }

    /// <summary>
    /// Трек доиграл сам: отдельный трек зовёт свой обработчик, иначе идёт следующий
    /// трек временной музыки или основного листа.
    /// </summary>
    void TrackEnded()
    {
        if (_loaded.Length > 0)
            PortProbe.Av?.Music("end", _loaded);
        _loaded = "";
        if (_tuneEnded is { } end)
        {
            // Cleared before the call, so a handler that starts another tune keeps its new
            // handler.
            _tuneEnded = null;
            MusicNow = "";
            GD.Print("music tune ended");
            end();
            return;
        }
        // Temporary music takes precedence over the main list until EndTemporary clears it.
        var next = _temporary ?? _main;
        if (next != null)
            Start(next(), 0);
        else
            MusicNow = "";
    }

    /// <summary>
    /// Начать трек с позиции from (секунды). fadeInMs больше нуля — подъём из тишины.
    /// </summary>
    void Start(string? track, int fadeInMs, float from = 0, string folder = "Music")
    {
        // Узел ещё не в дереве — повторим позже.
        if (!IsInsideTree())
        {
            Later(() => Start(track, fadeInMs, from, folder));
            return;
        }
        StopTraced();
        // Cleared before loading, so a track that fails to load leaves MusicNow empty.
        MusicNow = "";
        if (track is null || _musicVolume <= 0)
            return;
        var loaded = folder == BriefingFolder ? BriefingVoice(track) : GameSound.Load("Music", track).Stream;
        if (loaded is null)
            return;
        _music.Stream = loaded;
        // A fade-in starts from silence; without one the track starts at full volume.
        _music.VolumeDb = fadeInMs > 0 ? Silence : Db(_musicVolume);
        _music.Play(from);
        MusicNow = track;
        _loaded = track;
        var av = PortProbe.Av;
        if (av != null)
        {
            av.Music("open", track, $"{folder}/{track}");
            if (from > 0)
                av.Music("seek", track, null, (long)Math.Round(from * 1000f));
            av.Music("start", track);
            if (fadeInMs > 0)
            {
                av.MusicFade(track, "in", "none", fadeInMs, Volume127(_musicVolume));
                av.MusicVolume(track, 0, Volume127(_musicVolume), fadeInMs * _fadeScale, 1);
            }
        }
        if (fadeInMs > 0)
            Fade(Silence, Db(_musicVolume), fadeInMs, null);
        GD.Print(FormattableString.Invariant(
            $"music {track} с={from:0.#} временная={(_temporary != null ? 1 : 0)}"));
    }

    /// <summary>Затухание текущего трека, потом then (сразу, если трек не играет).</summary>
    void FadeThen(int ms, Action then)
    {
        // The scale is only 0 or 1, so scaling again on the deferred retry leaves the value
        // unchanged.
        ms *= _fadeScale;
        if (!IsInsideTree())
        {
            Later(() => FadeThen(ms, then));
            return;
        }
        // With nothing playing, or no fade time, the continuation runs at once, in the same call.
        if (!_music.Playing || ms <= 0)
        {
            then();
            return;
        }
        if (_loaded.Length > 0)
        {
            var av = PortProbe.Av;
            if (av != null)
            {
                av.MusicFade(_loaded, "out", "call", ms / Math.Max(1, _fadeScale), null);
                av.MusicVolume(_loaded, (int)Math.Round(Mathf.DbToLinear(_music.VolumeDb) * 127f),
                               0, ms, 1);
            }
        }
        Fade(_music.VolumeDb, Silence, ms, then);
    }

    /// <summary>Плавно ведёт громкость музыки; без времени — сразу.</summary>
    void Fade(float fromDb, float toDb, int ms, Action? then)
    {
        // In check runs the scale is 0, so every fade lands here.
        if (ms * _fadeScale <= 0)
        {
            _fade?.Kill();
            // An instant fade to silence leaves the level as it is, because the continuation
            // usually stops or replaces the track.
            if (toDb > Silence)
                _music.VolumeDb = toDb;
            then?.Invoke();
            return;
        }
        // Killing the running tween drops its pending continuation, so only the newest fade's
        // action runs.
        _fade?.Kill();
        _music.VolumeDb = fromDb;
        _fade = CreateTween();
        _fade.TweenProperty(_music, "volume_db", toDb, ms / 1000d);
        if (then != null)
            _fade.Finished += then;
    }

    /// <summary>Выполнить действие в конце кадра, если узел ещё жив.</summary>
    void Later(Action action)
    {
        Callable.From(() =>
        {
            // The node may have been freed before the deferred call runs.
            if (IsInstanceValid(this))
                action();
        }).CallDeferred();
    }

    /// <summary>
    /// Эффект из архива звуков. Возвращает длительность звука в секундах, 0 — звука нет.
    /// </summary>
    public double PlayFx(string archive, string name, float volume = 1, string tag = "")
    {
        var (stream, duration) = GameSound.Load(archive, name);
        // The source volume is clamped and rounded to percent: 0.756 becomes 76.
        int percent = (int)Math.Round(Math.Clamp(volume, 0, 1) * 100);
        if (stream is null)
        {
            PortProbe.Av?.Sound(name, archive, percent, Center, false, null, 0, false, Via(archive), PortProbe.Top);
            return 0;
        }
        if (!IsInsideTree())
        {
            Later(() => PlayFx(archive, name, volume, tag));
            // The duration is returned at once even though playback is deferred, so callers can
            // schedule by it.
            return duration;
        }
        // Свободный плеер, иначе самый старый.
        var player = _fx.FirstOrDefault(p => !p.Playing) ?? _fx[0];
        _fx.Remove(player);
        _fx.Add(player);
        // The reused player may still hold a traced sound, so it is closed as stopped first.
        SoundEnded(player, "stop");
        player.Stream = stream;
        player.SetMeta(TagMeta, tag);
        player.VolumeDb = Db(_fxVolume * Math.Clamp(volume, 0, 1));
        player.Play();
        Traced(player, name, archive, percent, Center, false, Via(archive));
        GD.Print(FormattableString.Invariant($"fx {archive}/{name} с={duration:0.###}"));
        return duration;
    }

    public void StopFx()
    {
        foreach (var p in _fx)
        {
            SoundEnded(p, "stop");
            p.Stop();
        }
    }

    /// <summary>Только проигрывателя с этой меткой — остальные играют дальше.</summary>
    public void StopFx(string tag)
    {
        // Only playing players are matched; the default tag is empty, so untagged effects match an
        // empty tag.
        foreach (var p in _fx.Where(p => p.Playing && (string)p.GetMeta(TagMeta, "") == tag))
        {
            SoundEnded(p, "stop");
            p.Stop();
        }
    }

    static string Via(string archive) => archive switch
    {
        "Battle" => "battle",
        "AudioRgn" => "region",
        _ => "game",
    };

    // ==================== трасса звуков ====================
    // Каждый запущенный звук получает номер; при окончании или обрыве
    // в трассу пишутся длительность и пределы итоговой громкости.

    readonly Dictionary<Node, LiveSound> _live = [];
    readonly List<RegionSlot> _regions = [];
    long _soundIds;

    sealed class LiveSound(long id, string name, ulong startMs, int output)
    {
        public long Id { get; } = id;
        public string Name { get; } = name;
        public ulong StartMs { get; } = startMs;
        public int Min { get; set; } = output;
        public int Max { get; set; } = output;
        public int Changes { get; set; }
        int _last = output;

        /// <summary>Отмечает новую итоговую громкость: пределы и число изменений.</summary>
        public void Volume(int output)
        {
            // Repeating the same level counts as neither a change nor a new limit.
            if (output == _last) return;
            _last = output;
            Min = Math.Min(Min, output);
            Max = Math.Max(Max, output);
            Changes++;
        }
    }

    /// <summary>Итоговая громкость по шкале 0-127: <paramref name="percent"/>
    /// громкости источника при текущей громкости эффектов.</summary>
    int Output(int percent) =>
        percent * (int)Math.Round(_fxVolume * 127f) / 100;

    /// <summary>Доля 0-1 в шкале 0-127.</summary>
    static int Volume127(float share) => (int)Math.Round(share * 127f);

    void Traced(Node player, string name, string archive, int percent, int pan, bool loop,
                string via)
    {
        var av = PortProbe.Av;
        // Without the probe no id is assigned and nothing is recorded for this sound.
        if (av == null) return;
        long id = ++_soundIds;
        int output = Output(percent);
        _live[player] = new LiveSound(id, name, Time.GetTicksMsec(), output);
        av.Sound(name, archive, percent, pan, loop, output, id, true, via, PortProbe.Top);
    }

    /// <summary>Завершение звучания по проигрывателю: по концу или обрыву.</summary>
    void SoundEnded(Node player, string how)
    {
        // Removing the record makes a second end or stop for the same player do nothing.
        if (!_live.Remove(player, out var live)) return;
        PortProbe.Av?.SoundEnd(live.Id, live.Name, how, (long)(Time.GetTicksMsec() - live.StartMs),
            live.Min, live.Max, live.Changes);
    }

    void StopTraced()
    {
        // A stop is traced only for a track that is still playing; a natural end was traced in
        // TrackEnded.
        if (_loaded.Length > 0 && _music.Playing)
            PortProbe.Av?.Music("stop", _loaded);
        _loaded = "";
        _music.Stop();
    }

    // ==================== зоны: AudioRgn ====================
    // Звуки местности: каждая зона — свой зацикленный плеер на своей шине с панорамой.

    void BuildRegions()
    {
        for (int i = 0; i < RegionSlots; i++)
        {
            var bus = $"Region{i}";
            var index = AudioServer.GetBusIndex(bus);
            // Buses outlive this node in the AudioServer, so an existing one is reused as it
            // stands.
            if (index < 0)
            {
                AudioServer.AddBus();
                index = AudioServer.BusCount - 1;
                AudioServer.SetBusName(index, bus);
                AudioServer.SetBusSend(index, "Master");
                AudioServer.AddBusEffect(index, new AudioEffectPanner());
            }
            var slot = new RegionSlot
            {
                Player = new AudioStreamPlayer { Name = bus, Bus = bus },
                Panner = (AudioEffectPanner)AudioServer.GetBusEffect(index, 0),
            };
            slot.Player.Finished += () =>
            {
                // The loop is done here: the player restarts after each end as long as the slot
                // still holds a zone.
                if (slot.Key.Length > 0) slot.Player.Play();
            };
            AddChild(slot.Player);
            _regions.Add(slot);
        }
    }

    /// <summary>Зоны: новые запускаются из тишины, уже играющие плавно меняют громкость и панораму,
    /// лишние затухают и останавливаются.</summary>
    public void SetRegions(IReadOnlyList<AudioVoice> voices)
    {
        ArgumentNullException.ThrowIfNull(voices);
        // Outside the tree the call is dropped, not deferred; the next call brings the zones up to
        // date.
        if (!IsInsideTree()) return;
        // Two voices with the same name and coordinates produce the same key, and ToDictionary
        // throws.
        var wanted = voices.ToDictionary(Key);
        // Slots are freed first, so new zones in this call can take them.
        foreach (var slot in _regions.Where(s => s.Key.Length > 0 && !wanted.ContainsKey(s.Key)))
        {
            slot.Key = "";
            SoundEnded(slot.Player, "stop");
            FadeRegion(slot, Silence, stop: true);
        }
        foreach (var (key, voice) in wanted)
        {
            var slot = _regions.FirstOrDefault(s => s.Key == key);
            if (slot == null)
            {
                var loaded = GameSound.Load("AudioRgn", voice.Source.Name).Stream;
                slot = loaded == null ? null : _regions.FirstOrDefault(s => s.Key.Length == 0);
                // A zone with no sound or no free slot is skipped. With four slots, a fifth zone
                // stays silent.
                if (loaded == null || slot == null) continue;
                slot.Fade?.Kill();
                slot.Key = key;
                slot.Player.Stream = loaded;
                slot.Player.VolumeDb = Silence;
                slot.Player.Play();
                Traced(slot.Player, voice.Source.Name, "AudioRgn", voice.Volume, voice.Pan, true, "region");
                GD.Print($"region {voice.Source.Name} ({voice.Source.X},{voice.Source.Y}) "
                         + $"громкость={voice.Volume} панорама={voice.Pan}");
            }
            else if (_live.TryGetValue(slot.Player, out var live))
            {
                live.Volume(Output(voice.Volume));
            }
            // Pan 0-127 around 64: 0 gives -1, 64 gives 0, 127 gives about 0.98.
            slot.Panner.Pan = (voice.Pan - Center) / 64f;
            FadeRegion(slot, Db(_fxVolume * voice.Volume / 100f), stop: false);
        }
    }

    /// <summary>Ключи зон, играющих сейчас.</summary>
    public IReadOnlyList<string> RegionsNow =>
        [.. _regions.Where(s => s.Key.Length > 0).Select(s => s.Key)];

    static string Key(AudioVoice v) => $"{v.Source.Name}@{v.Source.X},{v.Source.Y}";

    void FadeRegion(RegionSlot slot, float toDb, bool stop)
    {
        slot.Fade?.Kill();
        if (_fadeScale == 0)
        {
            slot.Player.VolumeDb = toDb;
            if (stop) slot.Player.Stop();
            return;
        }
        slot.Fade = CreateTween();
        slot.Fade.TweenProperty(slot.Player, "volume_db", toDb, RegionFadeSeconds);
        if (stop) slot.Fade.Finished += () =>
        {
            // If the slot was taken by a new zone during the fade, it keeps playing.
            if (slot.Key.Length == 0) slot.Player.Stop();
        };
    }

    sealed class RegionSlot
    {
        public required AudioStreamPlayer Player { get; init; }
        public required AudioEffectPanner Panner { get; init; }
        public string Key { get; set; } = "";
        public Tween? Fade { get; set; }
    }

    /// <summary>
    /// Below 0.0001, which is -80 dB, the value is pinned to Silence; this also avoids the
    /// logarithm of zero.
    /// </summary>
    static float Db(float linear) => linear <= 0.0001f ? Silence : Mathf.LinearToDb(linear);
}
