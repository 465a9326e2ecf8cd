/*
 * Shows the camera snapshot of the bound Snapshot on a graphics view and runs the bound Command on
 * tap. Each instance takes a distinct id from a static counter. A static dictionary keyed by
 * camera id records which view currently owns each camera and holds that camera's decoded image,
 * so when several views bind the same camera only the last one to bind decodes and draws it. A
 * change of binding context moves the PropertyChanged subscription to the new Snapshot. An Image
 * change then decodes PNG bytes on a worker thread, updates the item's height ratio on the UI
 * thread, resizes the image when sizes differ and invalidates the view, whose drawable reads the
 * image from the dictionary.
 */
using IImage = Microsoft.Maui.Graphics.IImage;
using RalriVel.Infrastructure;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels;
using Microsoft.Maui.Graphics.Platform;
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Windows.Input;

namespace RalriVel.Controls;

public partial class SnapshotView : ContentView
{
    /// <summary>
    /// One shared record per camera. It is mutable so that AddOrUpdate can hand ownership to
    /// another view in place while keeping the last decoded image.
    /// </summary>
    private record CamRec
    {
        public int ControlId { get; set; }
        public IImage SnapshotImage { get; set; }
    }

    /// <summary>
    /// Incremented under _locker, so views built at the same time still get distinct ids: the first
    /// view gets 1, the second 2.
    /// </summary>
    private static int _count;

    static object _locker = new object();

    /// <summary>
    /// Read by worker threads, the UI thread and Draw, hence a concurrent dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<int, CamRec> _cams = [];

    private Snapshot _source;

    private SnapshotDrawable _drawable;

    private readonly int _controlId;

    public static readonly BindableProperty CommandProperty = BindableProperty.Create(propertyName: "Command", returnType: typeof(ICommand), declaringType: typeof(SnapshotView), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    public ICommand Command
    {
        get { return (ICommand)GetValue(CommandProperty); }
        set { SetValue(CommandProperty, value); }
    }

    public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(propertyName: "CommandParameter", returnType: typeof(object), declaringType: typeof(SnapshotView), defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    public object CommandParameter
    {
        get { return GetValue(CommandParameterProperty); }
        set { SetValue(CommandParameterProperty, value); }
    }

    public SnapshotView()
    {
        lock (_locker)
        {
            // Assigns the incremented count, so ids start at 1.
            _controlId = _count += 1;
        }

        InitializeComponent();

        _drawable = new SnapshotView.SnapshotDrawable(_controlId);

        gv.Drawable = _drawable;
    }

    private void Grid_BindingContextChanged(object sender, EventArgs e)
    {
        // A hard cast: any non-null context that is not a HierarhicalItem throws here, while null
        // passes through as null.
        var hi = (HierarhicalItem)BindingContext;

        if (_source != null)
        {
            _source.PropertyChanged -= SnapshotPropertyChanged;
        }

        // Cleared before the new source is read, so the drawable stops showing the previous camera
        // even if nothing new binds.
        _drawable.CameraId = 0;

        _source = (Snapshot)((Grid)sender).BindingContext;

        if (_source != null && hi != null)
        {
            // Claims the camera for this view. Example: views 1 and 2 both bind camera 7; once
            // view 2 binds, the record's ControlId is 2, and view 1's RebuildImage and Draw return
            // early.
            _cams.AddOrUpdate(_source.CameraID, new CamRec() { ControlId = _controlId }, (_, old) => { old.ControlId = _controlId; return old; });
            _drawable.CameraId = _source.CameraID;
            _source.PropertyChanged += SnapshotPropertyChanged;
            gv.Invalidate();
        }
    }

    private void SnapshotPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Snapshot.Image)) return;

        // The context is gone, so the view detaches and stops listening instead of decoding.
        if (BindingContext is not HierarhicalItem hi)
        {
            _drawable.CameraId = 0;

            if (_source is not null)
            {
                _source.PropertyChanged -= SnapshotPropertyChanged;
                _source = null;
            }

            return;
        }

        RebuildImage(hi);
    }

    private void RebuildImage(HierarhicalItem hi)
    {
        var src = _source;

        if (src == null) return;

        if (!_cams.TryGetValue(_source.CameraID, out var camRec)) return;

        // Only the owning view decodes, so a shared camera is decoded once per image change.
        if (camRec.ControlId != _controlId) return;

        var img = src.Image;
        var len = src.Length;

        // MemoryStream(img, 0, len) throws when len exceeds the array, and a zero length has
        // nothing to decode.
        if (img == null || (img.Length < len) || len == 0) return;

        // Decoding runs off the UI thread. img, len, src and camRec are captured, so a later
        // rebind does not change this run.
        Task.Run(() =>
        {
            using Stream ms = new MemoryStream(img, 0, len);

            IImage image = null;

            try
            {
                image = PlatformImage.FromStream(ms, ImageFormat.Png);
                camRec.SnapshotImage = image;
            }
            catch (Exception ex)
            {

            }

            // On a failed decode the image stays null here, although the record may still hold the
            // earlier image.
            if (image == null || image.Width <= 0 || image.Height <= 0) return;

            var iW = image.Width;
            var iH = image.Height;

            Dispatcher.Dispatch(() =>
            {
                // Height-to-width ratio, e.g. 640x480 gives 0.75. A changed ratio makes the item
                // recompute SnapshotHeight before the target size is read.
                var nratio = (double)iH / iW;

                // Recalc control height
                if (nratio != src.HeightCoeff)
                {
                    src.HeightCoeff = nratio;
                    hi.RefreshSnapshotHeight();
                }

                // Cut image
                var w = (float)(hi.ActualWidth);
                var h = (float)(hi.SnapshotHeight);

                // Skips work until layout has produced real sizes.
                if (w < 10 || h < 10) return;

                // Resizes only when either side differs by more than 5 units. Example: width 360
                // against an image 640 wide resizes; 642 against 640 only redraws.
                if (Math.Abs(w - iW) > 5 || Math.Abs(h - iH) > 5)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            camRec.SnapshotImage = image.Resize(w, h, ResizeMode.Fit, false);
                            Dispatcher.Dispatch(() => gv.Invalidate());
                        }
                        catch (Exception ex)
                        {

                        }
                    });
                }
                else
                {
                    gv.Invalidate();
                }
            });
        });
    }

    private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        // The command runs only when it is set and CanExecute returns true for the current
        // parameter.
        if (Command?.CanExecute(CommandParameter) == true)
        {
            Command.Execute(CommandParameter);
        }
    }

    private class SnapshotDrawable : IDrawable
    {
        private readonly int _controlId;

        public SnapshotDrawable(int controlId)
        {
            _controlId = controlId;
        }

        public int CameraId { get; set; }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // Draws nothing when the camera has no record or another view owns it.
            if (!SnapshotView._cams.TryGetValue(CameraId, out var camRec)) return;

            if (camRec.ControlId != _controlId) return;

            try
            {
                var image = camRec.SnapshotImage;

                if (image is null || image.Width < 1 || image.Height <= 1) return;

                // Stretches the image to the whole dirty rectangle; the glyph below is centred
                // over it.
                canvas.DrawImage(image, 0, 0, dirtyRect.Width, dirtyRect.Height);

                // play icon
                canvas.Font = new Microsoft.Maui.Graphics.Font("MaterialIcons-Regular.ttf", 400, Microsoft.Maui.Graphics.FontStyleType.Normal);
                canvas.FontColor = new Color(255, 255, 255, 180);
                canvas.FontSize = 22;
                canvas.DrawString("\ue039", 0, 0, dirtyRect.Width, dirtyRect.Height, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
            catch { }
        }
    }
}
