/*
 * Uses the first draw of a GraphicsView as the point where a canvas exists. The private drawable
 * sets up row graphics from that canvas once, then navigation setup starts on a pool thread after
 * a 200 ms pause.
 */
using RalriVel.Controls;
using RalriVel.Services;
using Microsoft.Maui.Graphics.Platform;

namespace RalriVel.Views;

public partial class StartView : ContentPageBase
{
    private ControlDrawable _drawable;

    public StartView(INavigationService navigationService)
    {
        InitializeComponent();
        _drawable = new ControlDrawable(() =>
        {
            Task.Run(() =>
            {
                Task.Delay(200).Wait();
                navigationService.Initialize();
            });
        });
        this.gv.Drawable = _drawable;
    }

    private class ControlDrawable : IDrawable
    {
        private bool isInitialized = false;
        private Action _startAction;

        public ControlDrawable(Action startAction)
        {
            _startAction = startAction;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // Draw can run many times, and this flag limits setup to the first call.
            if (isInitialized) return;
            isInitialized = true;
            ClaimRowView.InitializeGraphics(canvas, dirtyRect);
            _startAction.Invoke();
        }
    }

}
