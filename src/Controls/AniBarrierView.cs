/*
 * Draws an animated round barrier-gate button and starts its bindable Command when touched while
 * State is zero or negative. Setting State drives the animation: a negative value starts a looping
 * wait arc, a positive value runs an open, hold and close sequence, and zero resets the picture.
 * The two animations run as blocking loops on pool threads. They pass frames to InnerDrawable
 * through its DrawState value and redraw with Invalidate. Each run stores a timestamp in a shared
 * field, and a later run overwrites it, so the older loop notices and exits. When the open
 * sequence finishes, it sets State back to zero.
 */
using System.Windows.Input;

namespace RalriVel.Controls;

public class AniBarrierView : GraphicsView
{
    #region Drawable
    /// <summary>
    /// Paints one frame from DrawState. A negative value draws the wait ring with its arc, zero
    /// draws the base colors, and 1 to 5 draw a step of the open blend.
    /// </summary>
    class InnerDrawable : IDrawable
    {
        /// <summary>
        /// Base sets have no Wait color and are used only when DrawState is zero.
        /// </summary>
        private static readonly ColorSet Light = new(new(252, 229, 205),
                                                     Colors.Gray,
                                                     Colors.DarkRed,
                                                     Colors.Red);
        private static readonly ColorSet Dark = new(new(185, 122, 87),
                                                    Colors.Gray,
                                                    Colors.DarkRed,
                                                    new(200, 15, 24));
        /// <summary>
        /// Wait sets supply the fifth color for the spinning arc and are the starting point of the
        /// open blend.
        /// </summary>
        private static readonly ColorSet WaitLight = new(new(255, 242, 204),
                                                         new(255, 242, 204),
                                                         new(180, 95, 6),
                                                         new(230, 145, 56),
                                                         new(204, 65, 37));
        private static readonly ColorSet WaitDark = new(new(185, 122, 87),
                                                        Colors.Gray,
                                                        Colors.DarkRed,
                                                        new(200, 15, 24),
                                                        Colors.DarkRed);
        private static readonly ColorSet OpenLight = new(new(217, 242, 211),
                                                         Colors.Gray,
                                                         new(56, 118, 29),
                                                         new(0, 226, 0),
                                                         new(224, 234, 102));
        private static readonly ColorSet OpenDark = new(new(217, 242, 211),
                                                        Colors.Gray,
                                                        new(56, 118, 29),
                                                        new(0, 226, 0),
                                                        new(224, 234, 102));
        /// <summary>
        /// Index 0 holds the wait set and indexes 1 to 5 blend toward the open set, so index 5 is
        /// the pure open set.
        /// </summary>
        private static readonly ColorSet[] StepLight = new ColorSet[6];
        private static readonly ColorSet[] StepDark = new ColorSet[6];
        static InnerDrawable()
        {
            StepLight[0] = WaitLight;
            StepDark[0] = WaitDark;
            for (int i = 1; i <= 5; i++)
            {
                StepLight[i] = MixSet(WaitLight, OpenLight, i);
                StepDark[i] = MixSet(WaitDark, OpenDark, i);
            }
        }
        /// <summary>
        /// Blends Back, Box and Arrow linearly and keeps the wait set's Border; Wait is dropped. At
        /// step 2, p1 = 0.4 and p0 = 0.6, so a red channel of 1.0 blended with 0.851 gives 0.6 +
        /// 0.34 = 0.94.
        /// </summary>
        static ColorSet MixSet(ColorSet s0, ColorSet s1, int step)
        {
            // Math.Min caps the weight, so any step above 5 yields the pure target set.
            float p1 = 0.2f * Math.Min(step, 5);
            float p0 = 1 - p1;
            return new(MixColor(s0.Back, s1.Back, p0, p1),
                       s0.Border,
                       MixColor(s0.Box, s1.Box, p0, p1),
                       MixColor(s0.Arrow, s1.Arrow, p0, p1));
        }
        static Color MixColor(Color c0, Color c1, float p0, float p1)
        {
            return Color.FromRgb(p0 * c0.Red + p1 * c1.Red,
                                 p0 * c0.Green + p1 * c1.Green,
                                 p0 * c0.Blue + p1 * c1.Blue);
        }

        /// <summary>
        /// Wait is optional and is read only when a negative DrawState is drawn.
        /// </summary>
        record ColorSet(Color Back, Color Border, Color Box, Color Arrow, Color? Wait = null);
        public int DrawState { get; set; }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // The theme in force: the user's choice, or the system's when none is chosen.
            bool isDarkTheme = Application.Current!.RequestedTheme == AppTheme.Dark;
            ColorSet colorSet = isDarkTheme ? Dark : Light;
            // DrawState is written from a background loop, so it is read once here to keep one
            // value for the whole frame.
            int drawState = DrawState;

            if (drawState < 0)
                colorSet = isDarkTheme ? WaitDark : WaitLight;
            else if (drawState > 0)
                colorSet = isDarkTheme ? StepDark[drawState] : StepLight[drawState];

            // Calculate rectangle size
            PointF center = dirtyRect.Center;
            // The radius is the smaller half-extent so the circle fits the rectangle; an 80×60
            // rectangle gives a radius of 30.
            float halfWidth = center.X - dirtyRect.Left;
            float halfHeight = center.Y - dirtyRect.Top;
            float radius = halfWidth;
            if (radius > halfHeight)
                radius = halfHeight;

            // The stroke is a tenth of the radius, clamped to the range 1 to 5: a radius of 30
            // gives 3, 100 gives 5 and 5 gives 1.
            float strokeSize = Math.Max(Math.Min(radius * 0.1f, 5), 1);

            // Fill Circle

            canvas.StrokeColor = colorSet.Border;
            canvas.FillColor = colorSet.Back;

            if(drawState < 0)
            {
                // The circle is inset by half the stroke so the thick outline stays inside the
                // rectangle.
                float waitRadius = radius - strokeSize * 0.5f;
                float waitPathRadius = radius - strokeSize * 0.5f;
                float pathSize = waitPathRadius * 2;
                
                canvas.StrokeSize = strokeSize;
                canvas.FillCircle(center, waitRadius);
                canvas.DrawCircle(center, waitRadius);

                // Draw wait arc
                canvas.StrokeColor = colorSet.Wait!;
                // The start angle scales DrawState by 3.6 degrees, so −10 starts at −36° and −100
                // at −360°. The arc always spans 270 degrees from there.
                float startAngle = 360 * 0.01f * drawState;
                float endAngle = startAngle - 270;
                canvas.DrawArc(center.X - waitPathRadius, center.Y - waitPathRadius,
                               pathSize, pathSize,
                               startAngle, endAngle,
                               true, false);
            }
            else
            {
                // A half-pixel inset keeps the 1-pixel outline within the bounds.
                float normalRadius = radius - 0.5f;

                canvas.StrokeSize = 1;
                canvas.FillCircle(center, normalRadius);
                canvas.DrawCircle(center, normalRadius);
            }


            // Fill Box
            canvas.FillColor = colorSet.Box;
            // The box sits left of center, and all of its sizes scale with the radius.
            canvas.FillRectangle(center.X - radius * 0.6f, center.Y - radius * 0.2f, radius * 0.4f, radius * 0.7f);

            // Fill Arrow
            PathF arrow = new();
            // The arrow is built around the local origin, so the later translate and rotate
            // position it and pivot it on its thick end.
            arrow.MoveTo(0,-radius*0.15f);
            arrow.LineTo(radius*0.9f,-radius*0.1f);
            arrow.LineTo(radius*0.9f,radius*0.1f);
            arrow.LineTo(0, radius*0.15f);
            arrow.Close();

            canvas.FillColor = colorSet.Arrow;
            // The translate moves the pivot to the arrow's base. Each open step turns the arrow 10
            // degrees the other way, so step 5 lifts it by 50 degrees.
            canvas.Translate(center.X - radius * 0.3f, center.Y + radius * 0.05f);
            if(drawState>0)
                canvas.Rotate(-drawState * 10);
            canvas.FillPath(arrow);
        }
    }
    #endregion

    #region StateProperty changed delegate
    /// <summary>
    /// Reacts only to changes in sign. Entering a positive value starts the open run on a pool
    /// thread, entering a negative value starts the wait loop, and returning to zero resets at once
    /// on the calling thread.
    /// </summary>
    static void OnStateChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        if (bindable is not AniBarrierView src)
            return;
        int oldState = (int)(oldValue ?? 0);
        int newState = (int)(newValue ?? 0);

        if (oldState == newState)
            return;
                
        // A change such as 1 to 2 or −1 to −3 keeps its sign and does nothing.
        if(newState>0 && oldState <= 0)
            Task.Run(() => src.DoOpen());
        else if(newState<0 && oldState >= 0)
            Task.Run(() => src.DoWaiting());
        else if(newState==0 && oldState !=0)
            src.DoReset();
        
        
    }
    #endregion

    #region Bindable Property
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command),
                                                                                      typeof(ICommand),
                                                                                      typeof(AniBarrierView));
    public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter),
                                                                                               typeof(object),
                                                                                               typeof(AniBarrierView));
    /// <summary>
    /// TwoWay is the default, so DoOpen's final reset to zero flows back to the bound source.
    /// </summary>
    public static readonly BindableProperty StateProperty = BindableProperty.Create(nameof(State),
                                                                                    typeof(int),
                                                                                    typeof(AniBarrierView),
                                                                                    0,
                                                                                    defaultBindingMode: BindingMode.TwoWay,
                                                                                    propertyChanged: OnStateChanged);

    public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty,value); }
    public object CommandParameter { get => GetValue(CommandParameterProperty); set=>SetValue(CommandParameterProperty,value); }
    public int State { get => (int)GetValue(StateProperty); set=>SetValue(StateProperty,value); }
    #endregion
    
    private readonly InnerDrawable _innerDrawable;
    /// <summary>
    /// Holds the sign of the latest run; the loops poll it to stop when another mode begins.
    /// </summary>
    private int _innerState;
    
    /// <summary>
    /// Identifies the latest run. DoWaiting, DoOpen and DoReset each overwrite it, and a loop whose
    /// own stamp no longer matches exits.
    /// </summary>
    private DateTime _taskStamp = DateTime.Now;

    public AniBarrierView()
    {
        _innerDrawable = new();
        Drawable = _innerDrawable;

        // Touches only trigger the command; State changes come from outside.
        StartInteraction += AniBarrierView_StartInteraction;
    }

    void AniBarrierView_StartInteraction(object? sender, TouchEventArgs e)
    {
        // Touch runs the command only when the gate is idle or waiting, never during the open
        // sequence.
        if(State<=0 && (Command?.CanExecute(CommandParameter)??false))
            Command.Execute(CommandParameter);
    }

    /// <summary>
    /// Loops until a reset or an open replaces it. The angle cycles 5, 10, …, 95, 0, so DrawState
    /// runs −10 to −100 and then −5.
    /// </summary>
    private void DoWaiting()
    {
        // When State set to waiting
        DateTime stamp = DateTime.Now;
        _innerState = -1;
        _taskStamp = stamp;
        int angle = 0;
        while (_innerState < 0 && stamp == _taskStamp)
        {
            angle = (angle + 5) % 100;
            _innerDrawable.DrawState = -angle- 5;
            Invalidate();

            // Blocks the pool thread for 50 ms per frame, so the 20-frame cycle takes about one
            // second.
            Task.Delay(50).Wait();
        }
    }

    /// <summary>
    /// Opens in five 100 ms steps, holds for 14 × 200 ms, and closes in five 200 ms steps down to
    /// zero. The whole run takes about 4.3 seconds unless it is replaced.
    /// </summary>
    private void DoOpen()
    {
        DateTime stamp = DateTime.Now;
        _innerState = 1;
        _taskStamp = stamp;
        for (int drawState = 1; drawState <= 5; drawState++)
        {
            if (_innerState <= 0 || stamp != _taskStamp)
                return;
            
            _innerDrawable.DrawState = drawState;
            Invalidate();
                    
            Task.Delay(100).Wait();
        }
        // This hold draws nothing; it only keeps checking whether it should stop.
        for (int i = 0; i < 14; i++)
        {
            if (_innerState <= 0 || stamp != _taskStamp)
                return;
            
            Task.Delay(200).Wait();
        }
        // The closing pass ends on DrawState 0, the base colors.
        for (int drawState = 4; drawState >= 0; drawState--)
        {
            if (_innerState <= 0 || stamp != _taskStamp)
                return;
            
            _innerDrawable.DrawState = drawState;
            Invalidate();
                    
            Task.Delay(200).Wait();
        }

        // Returns the bound State to idle only if this run was not replaced and State is still
        // open; with TwoWay binding this also updates the source, so it is done on the UI thread.
        Dispatcher.Dispatch(() =>
        {
            if (_innerState > 0 && stamp == _taskStamp && State > 0)
                State = 0;
        });
    }

    /// <summary>
    /// Runs on the thread that changed State. Overwriting the stamp and setting _innerState to zero
    /// makes any running loop exit on its next check.
    /// </summary>
    private void DoReset()
    {
        DateTime stamp = DateTime.Now;
        _innerState = 0;
        _taskStamp = stamp;
        _innerDrawable.DrawState = 0;
        Invalidate();
    }
}
