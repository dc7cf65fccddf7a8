/*
 * Declares the commands a media controller accepts: playback, seeking, shuffle, repeat, volume,
 * mute, session selection and Spotify actions.
 */
using System;

namespace WinNotch.Modules.Media;

public interface IMediaController
{
    void PlayPause();
    void Next();
    void Previous();
    void SetShuffle(bool on);
    void SetRepeat(int mode);
    void Seek(TimeSpan position);
    void SetVolume(double v);
    void ToggleMute();
    void SelectSession(string id);
    void OpenSpotify();
    void ConnectSpotify();
    void ToggleLike();
}
