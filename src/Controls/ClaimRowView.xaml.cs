/*
 * Draws one claim row on a GraphicsView canvas, with a spinner overlay shown while the claim is
 * busy. When the binding context changes, the view unhooks from the previous ClaimItem, hands the
 * new one to its private drawable and listens for property changes that trigger a redraw or toggle
 * the spinner. The drawable's column widths and line heights are static and shared by all rows.
 * InitializeGraphics measures them on a real canvas and should run before rows are created,
 * because each row fixes its HeightRequest from them in its constructor. A tap forwards the claim
 * to the list view model's open command.
 */
using System.ComponentModel;
using System.Diagnostics;
using RalriVel.Models;
using RalriVel.ViewModels;

namespace RalriVel.Controls;

public partial class ClaimRowView : ContentView
{
    /// <summary>
    /// Row height read from the drawable's static layout; with the default heights, before any
    /// measurement, this is 22 + 12 + 15 = 49.
    /// </summary>
    public static double ClaimRowHeight => ControlDrawable.FullHeight;
    private readonly ControlDrawable _drawable;

    private ClaimItem? _source;

    public ClaimRowView()
    {
        InitializeComponent();

        // The row has a fixed height. Rows built after InitializeGraphics get the measured value,
        // while rows built earlier keep the default.
        HeightRequest = ClaimRowHeight;

        _drawable = new();
        gv.Drawable = _drawable;
    }

    public static void InitializeGraphics(ICanvas canvas, RectF rect)
        => ControlDrawable.InitializeGraphics(canvas, rect);

    /// <summary>
    /// The old subscription is removed first so that a claim no longer shown cannot redraw this
    /// view or toggle its spinner. With a null context the drawable is cleared, and Draw then
    /// returns without painting.
    /// </summary>
    private void ContentView_BindingContextChanged(object? sender, EventArgs e)
    {
        if (sender == null) return;
        var claim = (ClaimItem?)((ContentView)sender).BindingContext;
        
        if (_source != null) _source.PropertyChanged -= ClaimItemPropertyChanged;
        
        _source = claim;
        _drawable.Item = claim;

        if (claim == null) return;

        // Syncs the spinner with the new claim's current busy state, since no IsBusy change event
        // arrives for a value that is already set.
        var isBusy = claim.IsBusy;
        indicator.IsVisible = isBusy;
        indicator.IsRunning = isBusy;

        claim.PropertyChanged += ClaimItemPropertyChanged;

        gv.Invalidate();
    }
    /// <summary>
    /// Only properties that Draw reads cause a repaint, and IsBusy touches only the spinner. Any
    /// other property name is ignored.
    /// </summary>
    private void ClaimItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ClaimItem.State):
            case nameof(ClaimItem.Notes):
            case nameof(ClaimItem.Subtype):
            case nameof(ClaimItem.CreateDate):
            case nameof(ClaimItem.AddressName):
            case nameof(ClaimItem.Pin):
                gv.Invalidate();
                break;

            case nameof(ClaimItem.IsBusy):
                // _source is not null here, because this handler is attached only to a non-null
                // claim and is detached before _source changes.
                var isBusy = _source!.IsBusy;
                indicator.IsVisible = isBusy;
                indicator.IsRunning = isBusy;
                break;
        }
    }

    private void TapGestureRecognizer_Tapped(object? sender, TappedEventArgs e)
    {
        Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} Tap :{_source?.Id}, {_source?.Pin}");        
        // The command lives on the ClaimsViewModel bound two levels up the visual tree. If the
        // parent chain or its binding context differs, the tap does nothing.
        if (Parent?.Parent is View v)
        {
            if (v.BindingContext is ClaimsViewModel vm)
            {
                if (vm.OpenCommand.CanExecute(_source)) vm.OpenCommand.Execute(_source);
            }
        }
    }

    /// <summary>
    /// Paints two text lines. Line one holds the state glyph, the time, the subtype glyph, the pin
    /// and right-aligned notes, and line two holds the address. The columns run left to right as
    /// _width0 (state glyph), _width1 (time plus padding) and _width2 (subtype glyph), followed by
    /// the pin.
    /// </summary>
    private class ControlDrawable : IDrawable
    {
        private const float _pad0 = 6f;
        private const float _pad1 = 10f;
        private const float _pad2 = 6f;
        private const float _margin = 15;

        private static readonly float _fontSize0, _fontSize1, _fontSize2;
        private static readonly string _pinGlyph, _carGlyph, _activeGlyph, _waitGlyph, _cancelGlyph, _fontName, _fontIconName;
        private static readonly Color _headerDark, _headerLight, _activeDark, _activeLight, _cancelDark, _cancelLight, _defaultDark, _defaultLight;
 
        /// <summary>
        /// Defaults used until InitializeGraphics replaces them with measured values; _height_full
        /// adds the bottom margin below both lines.
        /// </summary>
        private static float _height1 = 22, _height2 = 12, _height12 = _height1 + _height2, _height1_half = 11, _height_full = _height12 + _margin;
        private static float _width0, _width1, _width2, _timeWidth;

        public bool HeightInvalidate { get; private set; }
        public bool ContentInvalidated { get; private set; }
        public double LastHeight { get; private set; }
        public ClaimItem? Item { get; set; }

        /// <summary>
        /// Reads fonts, glyphs and colours from the application resources once. Application.Current
        /// and these keys must therefore exist before any static member of this class is first
        /// touched, including ClaimRowHeight.
        /// </summary>
        static ControlDrawable()
        {
            var res = Application.Current!.Resources;
            _fontSize0 = (float)res.Get<double>("MediumSize");
            _fontSize1 = (float)res.Get<double>("LargeSize");
            _fontSize2 = (float)res.Get<double>("LittleSize");
            _pinGlyph = res.Get<string>("PinGlyph");
            _carGlyph = res.Get<string>("CarGlyph");
            _activeGlyph = res.Get<string>("WatchGlyph");
            _waitGlyph = res.Get<string>("GlassGlyph");
            _cancelGlyph = res.Get<string>("CancelGlyph");
            _fontName = res.Get<string>("GrFont");
            _fontIconName = res.Get<string>("GrIconsFont");

            _defaultDark = res.Get<Color>("Gray200");
            _defaultLight = res.Get<Color>("Gray600");
            _headerDark = _defaultDark;
            _headerLight = _defaultLight;
            _activeDark = res.Get<Color>("WhiteColor");
            _activeLight = res.Get<Color>("IconBlueColor");
            _cancelDark = res.Get<Color>("ErrorColor");
            _cancelLight = res.Get<Color>("DarkErrorColor");
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var item = Item!;
            if (item == null)
            {
                Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} start empty draw");
                return;
            }
            // The theme in force: the user's choice, or the system's when none is chosen.
            var isDark = Application.Current!.RequestedTheme == AppTheme.Dark;

            var width = dirtyRect.Width;
            var font = new Microsoft.Maui.Graphics.Font(_fontName, 400, FontStyleType.Normal);

            canvas.Font = font;

            var x = _width0;
            var y = dirtyRect.Top;

            // A header row shows only the date, centred over the full width and over the height of
            // both lines.
            if (item.IsHeader)
            {
                x = 0;
                canvas.FontSize = _fontSize0;
                canvas.FontColor = isDark ? _headerDark : _headerLight;
                
                canvas.DrawString(item.Created.ToString("d MMMM"), x, y, width, _height12, HorizontalAlignment.Center, VerticalAlignment.Center);
                return;
            }
            x = _width0;

            canvas.FontSize = _fontSize1;
            // Cancelled and active claims get their own colour per theme, and every other state
            // uses the default pair.
            var stateColor = isDark
                ? item.State switch { ClaimState.Cancelled => _cancelDark, ClaimState.Active => _activeDark, _ => _defaultDark }
                : item.State switch { ClaimState.Cancelled => _cancelLight, ClaimState.Active => _activeLight, _ => _defaultLight };
            canvas.FontColor = stateColor;
            canvas.DrawString(item.Created.ToString("HH:mm"), x, y, _width1, _height1, HorizontalAlignment.Left, VerticalAlignment.Center);
            // Out-of-time claims get a one-unit strike-through at the middle of line one, across
            // the time and later across the pin.
            var isOutOfTime = item.State == ClaimState.OutOfTime;
            var lineY = y + _height1_half;

            if (isOutOfTime)
            {
                canvas.StrokeColor = stateColor;
                canvas.StrokeSize = 1;
                // The line length is _timeWidth, the rounded width of the measured sample, not the
                // width of this claim's actual time text.
                canvas.DrawLine(x, lineY, x + _timeWidth, lineY);
            }

            var pin = item.Pin;
            var pinWidth = 0f;
            if (!String.IsNullOrWhiteSpace(pin))
            {
                // Trims the pin, upper-cases it and replaces each Latin 'Y' with a Cyrillic 'У'.
                pin = pin.Trim().ToUpper().Replace('Y', 'У');
                // The pin starts after the time and subtype-glyph columns. Its measured width is
                // kept so that the notes can start after it.
                x += _width1 + _width2;
                canvas.DrawString(pin, x, y, width - x, _height1, HorizontalAlignment.Left, VerticalAlignment.Center);
                var size = canvas.GetStringSize(pin, font, _fontSize1);
                pinWidth = size.Width;

                if (isOutOfTime) canvas.DrawLine(x, lineY, x + pinWidth, lineY);
            }

            y = dirtyRect.Top + _height1;
            x = _width0;

            var text = item.AddressName;

            canvas.FontSize = _fontSize2;
            if (!String.IsNullOrWhiteSpace(text))
            {
                canvas.DrawString(text, x, y, width - x, _height2, HorizontalAlignment.Left, VerticalAlignment.Top, TextFlow.ClipBounds);
            }

            text = item.Notes;
            if (!String.IsNullOrWhiteSpace(text))
            {
                // The notes start _pad1 after the pin and stop _pad1 short of the right edge.
                // Without a pin, pinWidth is 0 and the notes start right after the subtype column.
                x = _width0 + _width1 + _width2 + pinWidth + _pad1;
                y = 0;
                canvas.DrawString(text, x, y, width - x - _pad1, _height1, HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
            string? stateGlyph, subGlyph;

            // Only the active, waiting and cancelled states have a glyph, and only the pin,
            // pin-with-comment and car-number subtypes. When neither applies, the method returns
            // before switching to the icon font.
            stateGlyph = item.State switch
            {
                ClaimState.Active => _activeGlyph,
                ClaimState.Waiting => _waitGlyph,
                ClaimState.Cancelled => _cancelGlyph,
                _ => null
            };
            subGlyph = item.Subtype switch
            {
                ClaimSubtype.Pin => _pinGlyph,
                ClaimSubtype.PinAndComment => _pinGlyph,
                ClaimSubtype.CarNumber => _carGlyph,
                _ => null
            };
            if (stateGlyph == null && subGlyph == null) return;


            y = 0;
            x = 0;
            canvas.Font = new Microsoft.Maui.Graphics.Font(_fontIconName, 400, FontStyleType.Normal);
            canvas.FontSize = _fontSize1;
            canvas.FontColor = stateColor;

            if (stateGlyph != null) canvas.DrawString(stateGlyph, x, y, _width0, _height1, HorizontalAlignment.Center, VerticalAlignment.Center);

            if (subGlyph != null)
            {
                x = _width0 + _width1;
                canvas.DrawString(subGlyph, x, y, _width2, _height1, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }
        public static float FullHeight => _height_full;

        /// <summary>
        /// Sets the shared metrics that ClaimRowHeight and every Draw use. Line one is as tall as
        /// the tallest of the sample text plus 2 and the five glyphs, rounded up. For example, a
        /// text height of 20.3 gives ceil(22.3) = 23, and a glyph 24 units tall raises it to 24.
        /// </summary>
        public static void InitializeGraphics(ICanvas canvas, RectF rect)
        {
            var font = new Microsoft.Maui.Graphics.Font(_fontName, 400, FontStyleType.Normal);

            var size = canvas.GetStringSize("Ёp:00", font, _fontSize1);
            _height1 = MathF.Ceiling(size.Height + 2);

            // The time column is the sample's rounded width plus _pad1, so a measured width of
            // 40.6 gives 41 and a column of 51.
            _timeWidth = MathF.Round(size.Width);
            _width1 = _timeWidth + _pad1;
            size = canvas.GetStringSize("Ёp", font, _fontSize2);
            _height2 = MathF.Ceiling(size.Height + 1);

            font = new Microsoft.Maui.Graphics.Font(_fontIconName, 400, FontStyleType.Normal);
            size = canvas.GetStringSize(_activeGlyph, font, _fontSize1);
            _width0 = size.Width;
            _height1 = Math.Max(size.Height, _height1);
            size = canvas.GetStringSize(_waitGlyph, font, _fontSize1);
            _width0 = Math.Max(size.Width, _width0);
            _height1 = Math.Max(size.Height, _height1);
            size = canvas.GetStringSize(_cancelGlyph, font, _fontSize1);
            // _width0 is the widest of the three state glyphs, rounded up, plus _pad0.
            _width0 = MathF.Ceiling(Math.Max(size.Width, _width0));
            _height1 = Math.Max(size.Height, _height1);

            _width0 += _pad0;


            size = canvas.GetStringSize(_pinGlyph, font, _fontSize1);
            _width2 = Math.Max(size.Width, _width2);
            _height1 = Math.Max(size.Height, _height1);
            size = canvas.GetStringSize(_carGlyph, font, _fontSize1);
            _width2 = Math.Max(size.Width, _width2);
            _height1 = MathF.Ceiling(Math.Max(size.Height, _height1));

            // The subtype column is the wider of the pin and car glyphs plus _pad0, rounded up.
            _width2 = MathF.Ceiling(_width2 + _pad0);

            // These derived values are recomputed last, after both heights are final. Otherwise
            // they would keep the sums of the default heights.
            _height1_half = _height1 * 0.5f;
            _height12 = _height1 + _height2;
            _height_full = _height12 + _margin;
        }
    }
}
