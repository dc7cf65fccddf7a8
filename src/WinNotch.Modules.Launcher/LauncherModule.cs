using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WinNotch.Core;

namespace WinNotch.Modules.Launcher
{
    /// <summary>
    /// Starter for favourite apps, files, folders and links, plus a search over the installed
    /// apps. Other modules (the shelf's "Starten" zone) hand data over through AddFromDrop.
    /// </summary>
    public sealed class LauncherModule : INotchModule, IWidgetProvider
    {
        private LauncherViewModel _vm = null!;
        // One view for the module's life: the view subscribes to the view model and never lets go.
        private LauncherView? _view;

        public string Id => "launcher";
        public string DisplayName => "Starter";
        public string IconGlyph => "\uE71D";
        public int DefaultOrder => 20;

        public Task InitializeAsync(IModuleContext context, CancellationToken ct)
        {
            _vm = new LauncherViewModel(context);
            return Task.CompletedTask;
        }

        public Task ShutdownAsync() => Task.CompletedTask;

        /// <summary>Opening the panel puts the keyboard into the search box.</summary>
        public FrameworkElement? CreateExpandedView()
        {
            var view = _view ??= new LauncherView(_vm);
            _vm.RequestSearchFocus();
            return view;
        }

        public FrameworkElement? CreateDashboardTile() => null;

        public FrameworkElement? CreateSettingsView() => null;

        public IEnumerable<WidgetDescriptor> Widgets =>
        [
            new("favorites", "Favoriten", "\uE734", [WidgetSize.Large]),
        ];

        public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) =>
            widgetId == "favorites" ? new LauncherWidget(_vm) : null;

        /// <summary>Adds dropped files, folders or links to the favourites; returns how many.</summary>
        public int AddFromDrop(IDataObject data) => _vm.AddFromDrop(data);
    }
}
