/*
 * Holds the bindable state of the ambient sound panel and passes most user commands on to an
 * AmbientModule, which does the playback and scene storage. The generated observable properties
 * raise change notifications. Master volume changes go straight to the module, while changes to
 * the scene name or play state re-notify the derived SceneLabel. ToggleTrack edits a track's
 * volume directly and clears the scene name, so the mix counts as custom.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WinNotch.Modules.Ambient;

/// <summary>UI state of the ambient sound module: master volume, tracks and saved scenes.</summary>
public sealed partial class AmbientViewModel : ObservableObject
{
    private readonly AmbientModule _module;

    public ObservableCollection<TrackViewModel> Tracks { get; } = new();
    public ObservableCollection<AmbientScene> Scenes { get; } = new();

    [ObservableProperty] private double _master = 0.8;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private string _sceneName = "";

    /// <summary>Fade timer in minutes, 0 = off.</summary>
    [ObservableProperty] private int _fadeMinutes;
    [ObservableProperty] private string _fadeText = "";
    /// <summary>Inline save editor is open.</summary>
    [ObservableProperty] private bool _savingScene;
    [ObservableProperty] private string _newSceneName = "";
    [ObservableProperty] private string _status = "";

    public AmbientViewModel(AmbientModule module) => _module = module;

    /// <summary>
    /// An empty SceneName falls back to "Eigene Mischung" while playing and "Aus" when stopped.
    /// This label is refreshed only by the two partial handlers at the end, so any new input to it
    /// must raise it too.
    /// </summary>
    public string SceneLabel => string.IsNullOrEmpty(SceneName)
        ? (IsPlaying ? "Eigene Mischung" : "Aus") : SceneName;

    [RelayCommand] private void NextScene() => _module.NextScene();
    [RelayCommand] private void TogglePlay() => _module.TogglePlay();
    [RelayCommand] private void StopAll() => _module.StopAll();
    [RelayCommand] private void ApplyScene(AmbientScene s) { if (s != null) _module.ApplyScene(s); }
    [RelayCommand] private void DeleteScene(AmbientScene s) { if (s != null) _module.DeleteScene(s); }

    [RelayCommand] private void SetFade(string minutes)
    {
        // Non-numeric or null input becomes 0, which turns the fade off; for example, "15" gives
        // 15 minutes.
        _module.SetFade(int.TryParse(minutes, out var m) ? m : 0);
    }

    /// <summary>Layer toggle: on/off keeps the level. Toggling also drops the named scene.</summary>
    [RelayCommand] private void ToggleTrack(TrackViewModel t)
    {
        if (t == null) return;
        // An active track drops to 0. An inactive one returns to LastVolume but never below 0.3,
        // so a LastVolume of 0.1 comes back as 0.3.
        t.Volume = t.IsActive ? 0 : Math.Max(0.3, t.LastVolume);
        SceneName = "";
        _module.EnsurePlaying();
    }

    [RelayCommand] private void BeginSaveScene() { NewSceneName = ""; SavingScene = true; }

    [RelayCommand] private void CommitSaveScene()
    {
        // The editor closes even when the name is blank, so an empty commit acts as a cancel.
        SavingScene = false;
        if (!string.IsNullOrWhiteSpace(NewSceneName)) _module.SaveScene(NewSceneName.Trim());
    }

    [RelayCommand] private void CancelSaveScene() => SavingScene = false;

    /// <summary>
    /// Each change, such as a slider drag, is pushed to the module. The initial 0.8 is set on the
    /// field directly, so it is never sent through here.
    /// </summary>
    partial void OnMasterChanged(double value) => _module.SetMaster(value);
    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(SceneLabel));
    partial void OnSceneNameChanged(string value) => OnPropertyChanged(nameof(SceneLabel));
}
