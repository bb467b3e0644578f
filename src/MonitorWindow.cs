/*
 * Shows each remote monitor in its own window and paints its frames. MonitorSurface copies each
 * incoming frame into one shared buffer under a lock and keeps at most one render queued on the
 * dispatcher, which writes the newest buffer into a WriteableBitmap shown by the Image.
 * MonitorWindow builds that Image, forwards mouse, wheel and activation events to the
 * ViewerWindow, and reports its closing to the viewer unless ClosingByViewer was set first.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalviTo;

/// <summary>Keeps the latest frame of one remote monitor for painting on the UI thread.
/// Frames can arrive faster than the screen repaints: a newer one simply stays here until
/// the single pending UI invocation runs, which avoids queueing a backlog of stale images.</summary>
internal sealed class MonitorSurface(Image image)
{
    /// <summary>
    /// Guards the buffer, the dimensions and the scheduled flag, which Accept's caller and Render
    /// on the dispatcher both touch.
    /// </summary>
    private readonly object _lock = new();
    private byte[] _pending = [];
    private int _width, _height, _stride;
    private bool _renderScheduled;
    private WriteableBitmap? _bitmap;

    public Image Image { get; } = image;

    public void Accept(IntPtr bgra, int width, int height, int stride,
                       System.Windows.Threading.Dispatcher dispatcher, Func<bool> closing)
    {
        lock (_lock)
        {
            // A 1920x1080 frame with stride 7680 needs 8,294,400 bytes; the buffer is reallocated
            // only when that size changes.
            var byteCount = stride * height;
            if (_pending.Length != byteCount) _pending = new byte[byteCount];
            // The copy is made here, so Render works only from the managed buffer and never from
            // the pointer.
            Marshal.Copy(bgra, _pending, 0, byteCount);
            (_width, _height, _stride) = (width, height, stride);

            // A render is already queued: the newer pixels just overwrite the buffer and that
            // render paints them.
            if (_renderScheduled) return;
            _renderScheduled = true;
        }

        dispatcher.BeginInvoke(() => Render(closing),
            System.Windows.Threading.DispatcherPriority.Render);
    }

    private void Render(Func<bool> closing)
    {
        lock (_lock)
        {
            // Cleared first, so a frame that arrives while this one paints queues a fresh render.
            _renderScheduled = false;
            // A width of 0 means no frame has been copied yet.
            if (closing() || _width == 0) return;

            // The bitmap is rebuilt and rebound only when the frame size changes; same-size frames
            // reuse it.
            if (_bitmap is null || _bitmap.PixelWidth != _width || _bitmap.PixelHeight != _height)
            {
                // Bgr32 ignores the fourth byte of each BGRA pixel.
                _bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgr32, null);
                Image.Source = _bitmap;
            }
            _bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _pending, _stride, 0);
        }
    }
}

/// <summary>One window per remote monitor.</summary>
internal sealed class MonitorWindow : Window
{
    private readonly ViewerWindow _viewer;

    public uint MonitorId { get; }
    public Image Picture { get; }
    public MonitorSurface Surface { get; }

    /// <summary>True while the viewer is closing the window itself (session ended): it closes
    /// its own windows and must not read that as the user handing this point back.</summary>
    public bool ClosingByViewer { get; set; }

    public MonitorWindow(ViewerWindow viewer, uint monitorId, string title, double aspect)
    {
        _viewer = viewer;
        MonitorId = monitorId;
        Title = title;
        SetResourceReference(BackgroundProperty, "StageFill");
        Width = 960;
        // For a 16:9 aspect, 960 / 1.778 = 540, within 320 to 900, so Height is 580; aspects below
        // 0.2 are treated as 0.2, giving 4800, clamped to 900.
        Height = Math.Clamp(960 / Math.Max(aspect, 0.2), 320, 900) + 40;
        MinWidth = 320;
        MinHeight = 200;

        Picture = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Arrow,
        };
        RenderOptions.SetBitmapScalingMode(Picture, BitmapScalingMode.HighQuality);

        Surface = new MonitorSurface(Picture);

        var grid = new Grid();
        grid.Children.Add(Picture);
        Content = grid;

        Picture.MouseMove += (_, e) => _viewer.PictureMouseMove(monitorId, Picture, e);
        // Capturing keeps move and up events coming while a pressed pointer leaves the picture.
        Picture.MouseDown += (_, e) => { Picture.CaptureMouse(); _viewer.PictureMouseButton(monitorId, Picture, e, true); };
        Picture.MouseUp += (_, e) =>
        {
            _viewer.PictureMouseButton(monitorId, Picture, e, false);
            // Capture is released only when all three buttons are up, so a drag holding two
            // buttons stays captured.
            if (Mouse.LeftButton == MouseButtonState.Released &&
                Mouse.RightButton == MouseButtonState.Released &&
                Mouse.MiddleButton == MouseButtonState.Released)
                Picture.ReleaseMouseCapture();
        };
        Picture.MouseWheel += (_, e) => _viewer.PictureMouseWheel(e);

        Activated += (_, _) => _viewer.SessionWindowActivationChanged();
        Deactivated += (_, _) => _viewer.SessionWindowActivationChanged();

        Closed += (_, _) => { if (!ClosingByViewer) _viewer.MonitorWindowClosedByUser(this); };
    }
}
