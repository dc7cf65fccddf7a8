using System.Windows.Controls;

namespace WinNotch.Modules.Media;

/// <summary>
/// Media page: current-track player plus a searchable list of media sessions.
/// </summary>
public partial class MediaView : UserControl
{
    public MediaView(MediaViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // drag-to-seek: mark seeking while dragging, then seek once on release
        SeekSlider.PreviewMouseDown += (_, _) => vm.IsSeeking = true;
        SeekSlider.PreviewMouseUp += (_, _) =>
        {
            vm.IsSeeking = false;
            vm.Seek(SeekSlider.Value);
        };
        // Also ends a drag that loses capture without a mouse-up, so seeking never stays stuck on.
        SeekSlider.LostMouseCapture += (_, _) =>
        {
            // PreviewMouseUp already cleared it and seeked; this prevents seeking twice.
            if (!vm.IsSeeking) return;
            vm.IsSeeking = false;
            vm.Seek(SeekSlider.Value);
        };
    }
}
