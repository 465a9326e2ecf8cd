/*
 * A tappable back-arrow glyph: a tap runs the bindable Command with a null parameter, but only
 * when CanExecute(null) returns true.
 */
using System.Windows.Input;

namespace RalriVel.Controls;

/// <summary>
/// Back arrow that runs Command when tapped.
/// </summary>
public class BackView : ContentView
{
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(BackView));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public BackView()
    {
        var arrow = new Label
        {
            Text = "\ue5c4",
            FontSize = 24,
            Padding = new Thickness(5),
            VerticalOptions = LayoutOptions.Center
        };
        // The font comes from the IconsFont resource and is looked up dynamically, so replacing
        // that resource later restyles the arrow; the glyph text only renders correctly in that
        // icon font.
        arrow.SetDynamicResource(Label.FontFamilyProperty, "IconsFont");
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            if (Command?.CanExecute(null) == true)
                Command.Execute(null);
        };
        // The recognizer is on the view itself, so a tap anywhere within its bounds reaches it.
        GestureRecognizers.Add(tap);
        Content = arrow;
    }
}
