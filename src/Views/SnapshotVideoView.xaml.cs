/*
 * Shows the latest frame of the snapshot bound to a GraphicsView, either upright under a header or
 * turned 90 degrees to fill the screen. Changes to the snapshot's Image are decoded off the UI
 * thread, then passed to the private drawable on the dispatcher and redrawn. The first frame's
 * size and the page size set the margins that place the control bars in each layout. A tap or the
 * full-screen button switches between the two layouts.
 */
using RalriVel.Models;
using RalriVel.ViewModels;
using Microsoft.Maui.Graphics.Platform;
using System.ComponentModel;
using IImage = Microsoft.Maui.Graphics.IImage;

namespace RalriVel.Views;

public partial class SnapshotVideoView : ContentPageBase
{
    private RalriVel.Models.Snapshot? _source;
    private SnapshotDrawable _drawable;
    private bool _fullScreen = false;
    /// <summary>
    /// Vertical offsets of the two control bars. Each stays zero until MeasureMargins has both a
    /// page width and a frame size, and SetLayout does not move a bar while its value is zero.
    /// </summary>
    private double _fullScreenMargin = 0;
    private double _smallScreenMargin = 0;
    private double _frameWidth = 0;
    private double _frameHeight = 0;
    private SnapshotVideoViewModel _model;

    public SnapshotVideoView(SnapshotVideoViewModel viewModel) : base()
    {
        this.BindingContext = viewModel;
        InitializeComponent();
        _drawable = new SnapshotDrawable();
        gv.Drawable = _drawable;
    }

    private void SnapshotPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Image") RefreshImage();
    }

    private void Grid_Tapped(object sender, TappedEventArgs e)
    {
        _fullScreen = !_fullScreen;
        SetLayout();
    }

    private void SetLayout()
    {
        // Each branch sets every property the other one changes, so switching back fully restores
        // the view; the bars move only once their margin is known.
        _drawable.FullScreen = _fullScreen;
        if (_fullScreen)
        {
            header.IsVisible = false;
            cmd.WidthRequest = 50;
            cmd.HeightRequest = 50;
            cmd.VerticalOptions = LayoutOptions.Center;
            cmd.HorizontalOptions = LayoutOptions.Start;
            cmd.Margin = new Thickness(20);
            cmd.Rotation = 90;
            alert.Rotation = 90;
            if (_fullScreenMargin > 0)
            {
                fullScrBar.Margin = new Thickness(10, _fullScreenMargin);
                fullScrBar.IsVisible = true;
                smallScrBar.IsVisible = false;
            }
        }
        else
        {
            header.IsVisible = true;
            cmd.WidthRequest = 80;
            cmd.HeightRequest = 80;
            cmd.VerticalOptions = LayoutOptions.End;
            cmd.HorizontalOptions = LayoutOptions.Center;
            cmd.Margin = new Thickness(40);
            cmd.Rotation = 0;
             alert.Rotation = 0;
            if (_smallScreenMargin > 0)
            {
                smallScrBar.Margin = new Thickness(10, _smallScreenMargin);
                fullScrBar.IsVisible = false;
                smallScrBar.IsVisible = true;
            }
        }
        gv.Invalidate();
    }

    private void GV_BindingContextChanged(object sender, EventArgs e)
    {
        // Detach from the old snapshot first, so a replaced or cleared context no longer triggers
        // refreshes.
        if (_source is not null)
        {
            _source.PropertyChanged -= SnapshotPropertyChanged;
        }
        // A null sender, as passed from OnDisappearing, leaves _source null, so the call only
        // unsubscribes.
        _source = (sender as GraphicsView)?.BindingContext as RalriVel.Models.Snapshot;
        if (_source is not null)
        {
            _source.PropertyChanged += SnapshotPropertyChanged;
            RefreshImage();
        }
    }

    private void RefreshImage()
    {
        var snapshot = _source;
        if (snapshot is null) return;
        var src = snapshot.Image;
        int length = snapshot.Length;
        // The first Length bytes of Image hold the encoded frame; a missing, empty or too-short
        // buffer is skipped.
        if (src is not null && src.Length >= length && length != 0)
        {
            Task.Run(() =>
            {
                IImage? image;
                using (Stream stream = new MemoryStream(src, 0, length))
                {
                    image = null;
                    try
                    {
                        image = PlatformImage.FromStream(stream);
                    }
                    catch { }
                    // A frame that fails to decode or has no size is dropped, and the previous
                    // frame stays on screen.
                    if (image is null || image.Width < 1.0f || image.Height < 1.0f) return;
                    this.Dispatcher.Dispatch(() =>
                    {
                        var previous = _drawable.SnapshotImage;
                        // Only the first frame sets the frame size; later frames do not update it.
                        if (previous is null)
                        {
                            _frameWidth = image.Width;
                            _frameHeight = image.Height;
                            MeasureMargins();
                        }
                        _drawable.SnapshotImage = image;
                        // The replaced frame is drawn no more, so its platform bitmap is freed.
                        previous?.Dispose();
                        gv.Invalidate();
                    });
                }
            });
        }
    }

    private void FullScr_Clicked(object sender, EventArgs e)
    {
        _fullScreen = !_fullScreen;
        SetLayout();
    }

    protected override void OnAppearing()
    {
        // Subscribe again, since OnDisappearing detached from the snapshot.
        GV_BindingContextChanged(gv, null);
        base.OnAppearing();
        SetLayout();
    }

    protected override void OnDisappearing()
    {
        GV_BindingContextChanged(null, null);
        base.OnDisappearing();
    }

    private void MeasureMargins()
    {
        // Both the page size and a decoded frame are needed; without them the margins keep their
        // old values.
        if(this.Width <=0 || _frameWidth <= 0.0f) return;

        // Upright, the image is page-wide and w1 tall, placed 30% of the way down the free space
        // as Draw places it. The small bar sits 30 units above the image's bottom edge. For
        // example, a 400x800 page and a 640x480 frame give w1=300, m1=150 and a margin of 420.
        var w1 = this.Width * _frameHeight / _frameWidth;
        var m1 = (this.Height - w1) * 0.3f;
        _smallScreenMargin = m1 + w1 - 30;

        // Turned, the image runs w2 along the page height and is centred. With the same sizes,
        // w2≈533.3, m2≈133.3 and the margin is ≈143.3.
        var w2 = this.Width * _frameWidth / _frameHeight;
        var m2 = (this.Height - w2) / 2;//На полный экран повернутая
        _fullScreenMargin = m2 + 10;
        SetLayout();
    }

    private void ContentPageBase_SizeChanged(object? sender, EventArgs e)
    {
        MeasureMargins();
    }

    private class SnapshotDrawable : IDrawable
    {
        public IImage? SnapshotImage { get; set; } 

        public bool FullScreen { get; set; }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var image = SnapshotImage;
            if(image == null || image.Width <= 1.0f || image.Height <= 1.0f) return;

            try
            {
                if(!FullScreen)
                {
                    // Upright, the image fills the view width, keeps its aspect ratio and is
                    // placed 30% of the way into the leftover height.
                    float w = dirtyRect.Width;
                    float h = w * image.Height / image.Width;
                     
                    float d = (dirtyRect.Height - h) * 0.30f;
                    canvas.DrawImage(SnapshotImage, 0, d, w, h);
                }
                else
                {
                    // The canvas is turned 90 degrees about the origin, so the image's height
                    // becomes the view width, and y=-h lands it inside the view. The offset d
                    // centres it along the view height.
                    float h = dirtyRect.Width;
                    float w = h *  image.Width / image.Height;
                    float d = (dirtyRect.Height - w) / 2;
                    canvas.Rotate(90);
                    canvas.DrawImage(SnapshotImage, d, -h, w, h);
                }
            }
            catch { }
        }
    }
}
