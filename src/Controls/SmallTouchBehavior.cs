/*
 * Pointer-driven press feedback for a Border. On attach the behavior adds its own
 * PointerGestureRecognizer to the border and keeps the border in a field. A press sets Scale to
 * 0.97, and a release or the pointer leaving sets it back to 1. On detach it takes the recognizer
 * off again.
 */
namespace RalriVel.Controls;

/// <summary>
/// Press feedback for a card: the border shrinks a little while pressed.
/// </summary>
public class SmallTouchBehavior : Behavior<Border>
{
    private const double PressedScale = 0.97;
    private readonly PointerGestureRecognizer _pointer = new();
    private Border? _border;

    protected override void OnAttachedTo(Border bindable)
    {
        base.OnAttachedTo(bindable);
        _border = bindable;
        _pointer.PointerPressed += OnPressed;
        _pointer.PointerReleased += OnReleased;
        // Exit is handled like release, so a press that slides off the card does not leave it
        // shrunk.
        _pointer.PointerExited += OnReleased;
        bindable.GestureRecognizers.Add(_pointer);
    }

    protected override void OnDetachingFrom(Border bindable)
    {
        bindable.GestureRecognizers.Remove(_pointer);
        _pointer.PointerPressed -= OnPressed;
        _pointer.PointerReleased -= OnReleased;
        _pointer.PointerExited -= OnReleased;
        // Both handlers check this field for null, so pointer events that arrive after detaching
        // do nothing.
        _border = null;
        base.OnDetachingFrom(bindable);
    }

    private void OnPressed(object? sender, PointerEventArgs e)
    {
        if (_border is not null)
            _border.Scale = PressedScale;
    }

    private void OnReleased(object? sender, PointerEventArgs e)
    {
        if (_border is not null)
            _border.Scale = 1;
    }
}
