using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using Ralsaro.Models;
using Ralsaro.Services;
using Ralsaro.ViewModels;
using Windows.System;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

/// <summary>
/// The soundboard through its bundled catalog, page view model, volume store, hotkey registry, hotkey service and
/// live mixer. Stood in for: local playback (a WinRT MediaPlayer), the keyboard hook, the dialogs and the UI thread.
/// The live mixer is real; off Windows its Media Foundation decode fails and is logged, which is as far as a clip
/// gets into the live voice on this machine.
/// </summary>
public sealed class SoundboardTests
{
    private static readonly HotkeyDefinition CtrlAltK = new(Ctrl: true, Alt: true, Shift: false, Win: false, VirtualKey.K);
    private static readonly HotkeyDefinition CtrlF1 = new(Ctrl: true, Alt: false, Shift: false, Win: false, VirtualKey.F1);

    [Fact]
    public async Task Catalog_LoadsTheBundledClipsWithTheirAudioAndIcons()
    {
        var clips = await new SoundboardCatalogService().GetClipsAsync(CancellationToken.None);

        Assert.True(clips.Select(clip => clip.Category).Distinct().Count() >= 2);
        Assert.All(clips, clip =>
        {
            using var audio = new WaveFileReader(Path.Combine(AppContext.BaseDirectory, clip.FilePath));
            Assert.Equal(clip.DurationSeconds, audio.TotalTime.TotalSeconds, 2);
            Assert.EndsWith(".svg", clip.Icon);
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, clip.Icon)), clip.Icon);
        });
    }

    [Fact]
    public async Task Page_FiltersTheCatalogBySearchAndCategory()
    {
        using var board = new Board();
        var page = await board.OpenPageAsync();

        Assert.Equal(["All", "Reactions", "Effects"], page.Categories.Select(category => category.DisplayName));
        Assert.Equal(["applause", "laugh", "airhorn", "bell"], Ids(page.FilteredClips));

        page.FilterClipsCommand.Execute(page.Categories[2]);
        Assert.Equal(["airhorn", "bell"], Ids(page.FilteredClips));
        Assert.Equal([false, false, true], page.Categories.Select(category => category.IsSelected));

        page.SearchText = " BEL ";
        Assert.Equal(["bell"], Ids(page.FilteredClips));

        page.FilterClipsCommand.Execute(page.Categories[1]);
        Assert.Empty(page.FilteredClips);

        page.FilterClipsCommand.Execute(page.Categories[0]);
        Assert.Equal(["bell"], Ids(page.FilteredClips));
    }

    [Fact]
    public async Task Page_KeepsAClipsVolumeForTheNextInstance()
    {
        var settings = new MemorySettings();
        using (var board = new Board(settings))
        {
            Clip(await board.OpenPageAsync(), "bell").Volume = 40;
        }

        using var next = new Board(settings);
        var page = await next.OpenPageAsync();

        Assert.Equal(40, Clip(page, "bell").Volume);
        Assert.Equal(100, Clip(page, "airhorn").Volume);
    }

    [Fact]
    public async Task Page_PlaysAndStopsClipsLocallyAndIntoTheLiveVoice()
    {
        using var board = new Board();
        var page = await board.OpenPageAsync();
        var bell = Clip(page, "bell");
        var airhorn = Clip(page, "airhorn");

        page.PlayClipCommand.Execute(bell);
        page.PlayClipCommand.Execute(airhorn);

        // Local playback plays one clip at a time, so the second replaces the first.
        Assert.Equal(["bell", "airhorn"], board.Playback.Played);
        Assert.False(bell.IsPlaying);
        Assert.True(airhorn.IsPlaying);
        await board.MixerTriedAsync("bell");
        await board.MixerTriedAsync("airhorn");

        page.PlayClipCommand.Execute(airhorn);
        Assert.Equal(1, board.Playback.Stops);
        Assert.False(airhorn.IsPlaying);

        // The end of playback is reported off the UI thread; the tile changes once the UI thread runs it.
        page.PlayClipCommand.Execute(bell);
        await Task.Run(() => board.Playback.End("bell"));
        Assert.True(bell.IsPlaying);
        board.Ui.RunPending();
        Assert.False(bell.IsPlaying);
    }

    [Fact]
    public async Task Page_AssignsAnOwnedHotkeyAfterOverrideAndRemovesIt()
    {
        using var board = new Board();
        var page = await board.OpenPageAsync();
        var bell = Clip(page, "bell");
        var voice = new HotkeyTarget(AppHotkeyScope.Voice, "robot");
        board.Hotkeys.Bind(voice, CtrlAltK);

        board.Keyboard.Captures.Enqueue(CtrlAltK);
        page.SetClipHotkeyCommand.Execute(bell);

        Assert.Contains("\"a voice\"", Assert.Single(board.Dialogs.Asked));
        Assert.Equal(CtrlAltK, board.Hotkeys.GetBinding(new HotkeyTarget(AppHotkeyScope.Soundboard, "bell")));
        Assert.Null(board.Hotkeys.GetBinding(voice));
        Assert.Equal("Ctrl + Alt + K", bell.HotkeyText);
        Assert.False(bell.IsCapturingHotkey);

        page.RemoveClipHotkeyCommand.Execute(bell);

        Assert.Empty(board.Hotkeys.GetBindings(AppHotkeyScope.Soundboard));
        Assert.False(bell.HasHotkey);
    }

    [Fact]
    public async Task Hotkey_PlaysTheSoundboardClipItIsBoundToAndIgnoresOtherScopes()
    {
        using var board = new Board();
        var page = await board.OpenPageAsync();
        var service = new SoundboardHotkeyService(
            board.Hotkeys, new SoundboardCatalogService(), board.Playback, board.Mixer,
            NullLogger<SoundboardHotkeyService>.Instance);
        service.Start();

        // A voice whose ID equals a clip's: its press must not play that clip.
        board.Hotkeys.Bind(new HotkeyTarget(AppHotkeyScope.Voice, "bell"), CtrlAltK);
        board.Hotkeys.Bind(new HotkeyTarget(AppHotkeyScope.Soundboard, "airhorn"), CtrlF1);
        board.Keyboard.Press(CtrlAltK);
        board.Keyboard.Press(CtrlF1);

        await board.MixerTriedAsync("airhorn");
        await Wait.UntilAsync(() => !board.Playback.Played.IsEmpty);
        Assert.Equal(["airhorn"], board.Playback.Played);
        Assert.True(Clip(page, "airhorn").IsPlaying);
        Assert.False(Clip(page, "bell").IsPlaying);
        Assert.Equal("Ctrl + F1", Clip(page, "airhorn").HotkeyText);
        Assert.False(Clip(page, "bell").HasHotkey);
        service.Stop();
    }

    private static SoundboardClipViewModel Clip(SoundboardViewModel page, string id) =>
        page.AvailableClips.Single(clip => clip.Id == id);

    private static string[] Ids(IEnumerable<SoundboardClipViewModel> clips) => clips.Select(clip => clip.Id).ToArray();

    /// <summary>The soundboard's real parts over one settings store, with the stand-ins.</summary>
    private sealed class Board : IDisposable
    {
        private OpenedPage? _page;

        public Board(MemorySettings? settings = null)
        {
            Settings = settings ?? new MemorySettings();
            Hotkeys = new HotkeyRegistry(Settings, Keyboard, NullLogger<HotkeyRegistry>.Instance);
            Hotkeys.Start();
            Volumes = new SoundboardVolumeService(NullLogger<SoundboardVolumeService>.Instance, Settings);
            Mixer = new SoundboardStreamMixer(MixerLog, Volumes);
        }

        public MemorySettings Settings { get; }
        public FakeKeyboard Keyboard { get; } = new();
        public TestDispatcher Ui { get; } = new(queuePosts: true);
        public FakePlayback Playback { get; } = new();
        public AnsweringDialogs Dialogs { get; } = new();
        public ListLogger<SoundboardStreamMixer> MixerLog { get; } = new();
        public HotkeyRegistry Hotkeys { get; }
        public SoundboardVolumeService Volumes { get; }
        public SoundboardStreamMixer Mixer { get; }

        public async Task<SoundboardViewModel> OpenPageAsync()
        {
            _page = new OpenedPage(this);
            await _page.LoadAsync();
            return _page;
        }

        /// <summary>The mixer took the clip into the live voice: its decode is Windows-only and fails here.</summary>
        public Task MixerTriedAsync(string clipId) =>
            Wait.UntilAsync(() => MixerLog.Entries.Any(entry => entry.Message == $"Failed to decode soundboard clip {clipId}"));

        public void Dispose()
        {
            _page?.Dispose();
            Volumes.Dispose();
        }
    }

    /// <summary>Runs the page's first-visit load directly, so a test can await it.</summary>
    private sealed class OpenedPage(Board board) : SoundboardViewModel(
        new SoundboardCatalogService(), board.Volumes, board.Playback, board.Mixer, board.Hotkeys, board.Keyboard,
        new ToastService(board.Ui, new ToastOptions()), board.Dialogs, board.Ui, NullLoggerFactory.Instance)
    {
        public Task LoadAsync() => InitializeAsync(CancellationToken.None);
    }

    private sealed class FakePlayback : ISoundboardPlaybackService
    {
        public ConcurrentQueue<string> Played { get; } = new();
        public int Stops { get; private set; }

        public event EventHandler<SoundboardPlaybackEnded>? PlaybackEnded;

        public Task PlayAsync(SoundboardClip clip, CancellationToken cancellationToken)
        {
            Played.Enqueue(clip.Id);
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Stops++;
            return Task.CompletedTask;
        }

        public void End(string clipId) => PlaybackEnded?.Invoke(this, new SoundboardPlaybackEnded(clipId));
    }
}
