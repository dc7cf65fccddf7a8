/*
 * Wraps a LaunchItem for display in the launcher, deriving its name, initial letter, letter
 * colour, kind label, tooltip and whether it can run as administrator. The favourite flag is fixed
 * when the wrapper is built, while Item can be replaced later. Replacing Item re-raises each
 * derived property so bound views refresh.
 */
using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WinNotch.Core;

namespace WinNotch.Modules.Launcher
{
    public sealed partial class LaunchItemViewModel : ObservableObject
    {
        [ObservableProperty]
        private LaunchItem _item;

        [ObservableProperty]
        private ImageSource? _icon;

        public LaunchItemViewModel(LaunchItem item, bool isFavorite)
        {
            // Setting the backing field directly skips the generated setter, so no change
            // notifications or OnItemChanged fire during construction.
            _item = item;
            IsFavorite = isFavorite;
        }

        public bool IsFavorite { get; }

        public string Name => Item.Name;

        /// <summary>
        /// Only plain App items qualify; StoreApp, Url, Folder and File do not.
        /// </summary>
        public bool CanRunAsAdmin => Item.Kind == LaunchKind.App;

        /// <summary>
        /// A null or empty name shows "?"; otherwise the first character is upper-cased, so
        /// "notepad" gives "N".
        /// </summary>
        public string Letter => string.IsNullOrEmpty(Item.Name) ? "?" : char.ToUpperInvariant(Item.Name[0]).ToString();

        /// <summary>
        /// The hash ignores case, so "Notepad" and "notepad" pick the same colour; the modulo maps
        /// it onto one of the seven colours.
        /// </summary>
        public Brush LetterBrush => Palette.Brush(LetterColors[Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(Item.Name)) % LetterColors.Length]);

        /// <summary>
        /// StoreApp and App both fall through to the default label "App".
        /// </summary>
        public string KindText => Item.Kind switch
        {
            LaunchKind.Url => "Link",
            LaunchKind.Folder => "Ordner",
            LaunchKind.File => "Datei",
            _ => "App",
        };

        /// <summary>
        /// StoreApp tooltips show only the name; other kinds add the target on a second line.
        /// </summary>
        public string Tooltip => Item.Kind == LaunchKind.StoreApp ? Item.Name : Item.Name + "\n" + Item.Target;

        /// <summary>
        /// Derived display properties read Item, so each is raised again when Item is replaced.
        /// </summary>
        partial void OnItemChanged(LaunchItem value)
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Letter));
            OnPropertyChanged(nameof(LetterBrush));
            OnPropertyChanged(nameof(Tooltip));
            OnPropertyChanged(nameof(CanRunAsAdmin));
            OnPropertyChanged(nameof(KindText));
        }

        private static readonly System.Windows.Media.Color[] LetterColors =
        {
            Palette.Accent, Palette.Blue, Palette.Green, Palette.Orange, Palette.Purple, Palette.Teal,
            System.Windows.Media.Color.FromRgb(0x5E, 0x5C, 0xE6),
        };
    }
}
