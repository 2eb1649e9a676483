/*
 * Plays a list of clips one after another, each either in the framed video element or full screen.
 * Shape adds a full-screen image element and a frame overlay placed over the framed element's
 * rect. Video-end events, clicks and skip keys only set flags. Tick checks those flags once per
 * whole TickMs, then starts the next clip or clears both videos and queues UiLeave for the host to
 * collect through TakeRequest.
 */
namespace D2.Data.Menu;

using System;
using System.Collections.Generic;
using System.Linq;
using D2.Data.Ui;
using D2.Data.Ui.Windows;

// Показ роликов подряд: по концу или пропуску идёт следующий, после последнего окно уходит.
public sealed class CinematicLogic(IReadOnlyList<CinematicClip> clips) : IWindowLogic, IScreenLogic, IUiTicking {
	public const string Screen = "DLG_CINEMATIC";
	public const string Framed = "IMG_ANIM";    // ролик в рамке
	public const string Full = "IMG_FULL";      // ролик на весь экран
	public const string Over = "IMG_ANIM_OVER"; // рамка поверх ролика

	public const string OverFrame = "_CINEMATIC_OVER";
	public const int TickMs = 1000;

	// Enter, пробел и Escape пропускают ролик.
	private static readonly int[] SkipKeys = [13, 32, 27];

	private readonly UiRequests _requests = new();
	private int _clip;
	private int _clock;
	private bool _skip;
	private bool _ended;
	private bool _left;

	public UiRequest TakeRequest() => _requests.Take();

	/// <summary>
	/// Null once the window has left or the index has run past the list.
	/// </summary>
	public CinematicClip? Current => !_left && _clip < clips.Count ? clips[_clip] : null;

	public UiScreen Shape(UiScreen screen) {
		ArgumentNullException.ThrowIfNull(screen);

		// Falls back to a fixed rect when the screen has no IMG_ANIM element.
		var frame = screen.Elements.FirstOrDefault(e => e.Id == Framed)?.Rect
			?? new UiRect(80, 94, 640, 360);
		return screen with {
			Elements = [
				.. screen.Elements,
				new UiElement { Id = Full, Kind = UiKind.Image, Rect = screen.Design },
				new UiElement { Id = Over, Kind = UiKind.Image, Rect = frame, Image = OverFrame, OverVideo = true },
			],
		};
	}

	public void Open(UiScreenState ui) {
		ArgumentNullException.ThrowIfNull(ui);
		// An empty list leaves at once. Later Ticks then return early.
		if (clips.Count == 0) {
			Leave();
			return;
		}

		Start(ui);
	}

	private void Start(UiScreenState ui) {
		var clip = clips[_clip];
		_skip = false;
		_ended = false;

		ui.SetBackground(clip.Framed ? null : "");
		ui.SetVideo(Framed, clip.Framed ? clip.Video : null, false);
		ui.SetVideo(Full, clip.Framed ? null : clip.Video, false);
		// The frame overlay shows only for framed clips.
		ui.SetHidden(Over, !clip.Framed);
	}

	public void Handle(UiEvent e, UiScreenState ui) {
		// Only end events from the two video elements count.
		if (e is UiVideoEnded && e.Element is Framed or Full) {
			_ended = true;
		}
	}

	/// <summary>
	/// Any press skips, wherever it lands.
	/// </summary>
	public void Press(int x, int y, UiScreenState ui) => _skip = true;

	public bool Key(int vk, UiScreenState ui) {
		if (!SkipKeys.Contains(vk)) {
			return false;
		}

		_skip = true;
		return true;
	}

	public void Tick(int elapsedMs, UiScreenState ui) {
		ArgumentNullException.ThrowIfNull(ui);
		if (_left) {
			return;
		}

		// Flags are acted on only at TickMs boundaries, so a skip can take up to a second.
		// Example: 2500 ms runs two steps and keeps 500. Start resets the flags, so one skip
		// advances only one clip.
		_clock += elapsedMs;
		while (_clock >= TickMs && !_left) {
			_clock -= TickMs;
			if (!_skip && !_ended) {
				continue;
			}

			_clip++;
			if (_clip < clips.Count) {
				Start(ui);
			} else {
				// After the last clip both videos are cleared before leaving.
				ui.SetVideo(Framed, null, false);
				ui.SetVideo(Full, null, false);
				Leave();
			}
		}
	}

	private void Leave() {
		_left = true;
		_requests.Add(new UiLeave());
	}

	public string Summary => $"ролик={Current?.Video ?? "-"} рамка={(Current?.Framed ?? false ? 1 : 0)} "
		+ $"пропуск={(_skip ? 1 : 0)} конец={(_ended ? 1 : 0)} ушёл={(_left ? 1 : 0)}";
}
