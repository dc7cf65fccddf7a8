/*
 * Holds the runtime services that the App shares with the notch and the modules. ModuleContext
 * bundles what each module receives. LiveActivityService keeps the pills in a collection whose
 * live-sorted view the notch binds to. NotificationService adds banners and plays their sounds,
 * and it keeps a list of DispatcherTimers for each banner to dismiss it automatically and repeat
 * its sound; Dismiss stops them all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Windows.Data;
using System.Windows.Threading;
using WinNotch.Core;

namespace WinNotch.App.Shell;

/// <summary>Was ein Modul von der App bekommt.</summary>
public sealed record ModuleContext(
    IModuleSettings Settings,
    ILogger Logger,
    INotchHost Host,
    INotificationService Notifications,
    ILiveActivityService LiveActivities,
    IHotkeyService Hotkeys) : IModuleContext;

/// <summary>Die Pillen; <see cref="View"/> zeigt die wichtigste zuerst.</summary>
public sealed class LiveActivityService : ILiveActivityService
{
    private readonly ObservableCollection<LiveActivity> _items = new();

    public LiveActivityService()
    {
        // Live sorting reorders the view when an activity's Priority changes, without removing and
        // re-adding the activity.
        var view = new ListCollectionView(_items) { IsLiveSorting = true };
        view.SortDescriptions.Add(new SortDescription(nameof(LiveActivity.Priority), ListSortDirection.Descending));
        view.LiveSortingProperties.Add(nameof(LiveActivity.Priority));
        View = view;
    }

    public ICollectionView View { get; }

    public LiveActivity? Get(string id) => _items.FirstOrDefault(a => a.Id == id);

    public void Set(LiveActivity activity)
    {
        // When no item has that Id, IndexOf returns -1 and the activity is appended. Otherwise it
        // replaces the item with the same Id at that item's position.
        var i = _items.IndexOf(Get(activity.Id)!);
        if (i < 0) _items.Add(activity);
        else _items[i] = activity;
    }

    public void Remove(string id)
    {
        // Unknown ids are ignored.
        if (Get(id) is { } a) _items.Remove(a);
    }
}

/// <summary>Banner samt Ton, Ablaufzeit und Aktionen.</summary>
public sealed class NotificationService : INotificationService
{
    private static readonly TimeSpan RepeatLimit = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Keyed by notification instance, so Dismiss stops exactly the timers that Show started for
    /// that banner.
    /// </summary>
    private readonly Dictionary<NotchNotification, List<DispatcherTimer>> _timers = new();

    public ObservableCollection<NotchNotification> Banners { get; } = new();

    public void Show(NotchNotification n)
    {
        Banners.Add(n);
        // The sound plays once right away; any repetition starts two seconds later.
        Play(n.Sound);
        var timers = new List<DispatcherTimer>();
        // Every non-sticky banner gets a dismiss timer. Its first tick calls Dismiss, which stops
        // it.
        if (!n.Sticky) timers.Add(Start(n.Duration, t => Dismiss(n)));
        if (n.RepeatSound)
        {
            // The limit counts from Show, so repetition ends about a minute later even if the
            // banner stays. On a sticky banner the repeat timer stops itself but stays in the map
            // until Dismiss.
            var until = DateTime.UtcNow + RepeatLimit;
            timers.Add(Start(TimeSpan.FromSeconds(2), t =>
            {
                if (DateTime.UtcNow < until) Play(n.Sound);
                else t.Stop();
            }));
        }
        _timers[n] = timers;
    }

    public void Dismiss(NotchNotification n)
    {
        // Returns early when the banner is no longer shown, so timers are stopped and Dismissed
        // runs at most once for each banner shown.
        if (!Banners.Remove(n)) return;
        if (_timers.Remove(n, out var timers)) timers.ForEach(t => t.Stop());
        n.Dismissed?.Invoke();
    }

    private static DispatcherTimer Start(TimeSpan interval, Action<DispatcherTimer> tick)
    {
        // A DispatcherTimer ticks on the dispatcher of the thread that created it, so Show must
        // run on the UI thread.
        var timer = new DispatcherTimer { Interval = interval };
        timer.Tick += (_, _) => tick(timer);
        timer.Start();
        return timer;
    }

    /// <summary>Führt die Aktion aus und schliesst ihr Banner.</summary>
    public void Run(NotchAction action)
    {
        // The owning banner is looked up before the action runs.
        var banner = Banners.FirstOrDefault(b => b.Actions.Contains(action));
        action.Action();
        if (banner is not null) Dismiss(banner);
    }

    private static void Play(NotificationSound sound)
    {
        switch (sound)
        {
            case NotificationSound.Info: SystemSounds.Asterisk.Play(); break;
            case NotificationSound.Click: SystemSounds.Beep.Play(); break;
            case NotificationSound.Alarm: SystemSounds.Exclamation.Play(); break;
        }
    }
}
