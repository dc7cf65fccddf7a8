/*
 * Backs the actions panel and widgets. Its commands turn action names into PowerAction values, run
 * lock and sleep at once, and show a confirmation for sign-out, restart and shutdown. Restart and
 * shutdown confirmations carry a five-second countdown on a 100 ms timer that confirms on its own
 * when time runs out. _pending holds the action between Ask and either Confirm or CancelConfirm.
 * Scheduling commands go to the module, which calls UpdateSchedule back with the target time.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;
using WinNotch.Core.Interop;

namespace WinNotch.Modules.Actions;

public sealed partial class ActionsViewModel : ObservableObject
{
    private readonly ActionsModule _module;
    private DateTime _deadline;
    /// <summary>
    /// Action waiting for confirmation. It is cleared by Confirm and CancelConfirm, so a repeated
    /// Confirm executes nothing.
    /// </summary>
    private PowerAction? _pending;
    /// <summary>
    /// The remaining time is computed from _deadline rather than by counting ticks, so late ticks
    /// do not stretch the countdown.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromMilliseconds(100) };

    [ObservableProperty] private bool _confirmVisible;
    [ObservableProperty] private string _confirmTitle = "";
    [ObservableProperty] private string _confirmText = "";
    [ObservableProperty] private string _confirmButton = "";
    [ObservableProperty] private double _confirmProgress;
    [ObservableProperty] private bool _hasCountdown;
    [ObservableProperty] private string _scheduleText = "Nicht geplant";
    [ObservableProperty] private bool _isScheduled;

    public ActionsViewModel(ActionsModule module)
    {
        _module = module;
        _countdown.Tick += (_, _) => TickCountdown();
    }

    // Widget-Kacheln: Aktionen die eine Sicherheitsabfrage brauchen, oeffnen das Panel.
    [RelayCommand]
    private void RunFromWidget(string action)
    {
        // The panel opens before Run so that the confirmation shown by Ask is visible; Lock and
        // Sleep run directly.
        if (action is "Restart" or "Shutdown" or "SignOut") _module.ShowPanel();
        Run(action);
    }

    [RelayCommand]
    private void Run(string action)
    {
        // Strings that do not parse to a PowerAction are ignored.
        if (!Enum.TryParse<PowerAction>(action, out var a)) return;
        switch (a)
        {
            case PowerAction.Lock:
            case PowerAction.Sleep:
                _module.Execute(a);
                break;
            case PowerAction.SignOut:
                // Sign-out gets no countdown, so it runs only on an explicit Confirm.
                Ask(a, "Abmelden?", "Nicht gespeicherte Arbeit geht verloren.", "Abmelden", false);
                break;
            case PowerAction.Restart:
                Ask(a, "Neustart", "Der PC startet in 5 Sekunden neu.", "Jetzt neu starten", true);
                break;
            case PowerAction.Shutdown:
                Ask(a, "Herunterfahren", "Der PC fährt in 5 Sekunden herunter.", "Jetzt herunterfahren", true);
                break;
        }
    }

    private void Ask(PowerAction a, string title, string text, string button, bool countdown)
    {
        // Stops an earlier countdown, so its old deadline cannot confirm the new question.
        _countdown.Stop();
        _pending = a;
        ConfirmTitle = title;
        ConfirmText = text;
        ConfirmButton = button;
        HasCountdown = countdown;
        // Progress starts full and TickCountdown drains it toward 0.
        ConfirmProgress = 1;
        ConfirmVisible = true;
        if (countdown)
        {
            // UtcNow keeps a local clock shift from moving the deadline.
            _deadline = DateTime.UtcNow.AddSeconds(5);
            _countdown.Start();
        }
    }

    private void TickCountdown()
    {
        var s = (_deadline - DateTime.UtcNow).TotalSeconds;
        // With 2.3 s left, progress is 0.46 and the text shows 3 seconds (ceiling); negative
        // values clamp to 0.
        ConfirmProgress = Math.Clamp(s / 5.0, 0, 1);
        // Any pending action other than Restart uses the shutdown wording.
        ConfirmText = $"Der PC {(_pending == PowerAction.Restart ? "startet" : "fährt")} in " +
                      $"{Math.Max(0, Math.Ceiling(s)):0} Sekunden {(_pending == PowerAction.Restart ? "neu." : "herunter.")}";
        // Once the deadline passes, the action is confirmed without user input.
        if (s <= 0) Confirm();
    }

    [RelayCommand]
    private void Confirm()
    {
        _countdown.Stop();
        ConfirmVisible = false;
        if (_pending is { } a) _module.Execute(a);
        _pending = null;
    }

    [RelayCommand]
    private void CancelConfirm()
    {
        _countdown.Stop();
        ConfirmVisible = false;
        _pending = null;
    }

    [RelayCommand]
    private void Schedule(string minutes)
    {
        // For example, "30" schedules a shutdown in 30 minutes; text that is not an integer does
        // nothing.
        if (int.TryParse(minutes, out var m)) _module.ScheduleShutdown(TimeSpan.FromMinutes(m));
    }

    [RelayCommand]
    private void CancelSchedule() => _module.CancelScheduledShutdown();

    public void UpdateSchedule(DateTime? targetLocal)
    {
        // The module calls this each second while a schedule runs, which keeps ScheduleText
        // current.
        IsScheduled = targetLocal.HasValue;
        ScheduleText = targetLocal is { } t
            ? $"Herunterfahren um {t:HH:mm} Uhr (in {Remaining(t)})"
            : "Nicht geplant";
    }

    private static string Remaining(DateTime t)
    {
        // DateTime.Now matches the local target time that the module computes.
        var r = t - DateTime.Now;
        if (r < TimeSpan.Zero) r = TimeSpan.Zero;
        // 45 min 5 s gives "45:05 min"; 2 h 3 min gives "2 h 03 min".
        return r.TotalHours < 1 ? $"{r.Minutes}:{r.Seconds:00} min" : $"{(int)r.TotalHours} h {r.Minutes:00} min";
    }
}
