/*
 * Menu row control that exposes a command, its parameter, a title, an icon glyph and a busy flag
 * as bindable properties for XAML. Setting IsBusy dims the button, icon, title and trailing
 * element to half opacity, and clearing it restores full opacity.
 */
using System.Windows.Input;

namespace RalriVel.Controls;

public partial class MenuRowView : ContentView
{
    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }
    
    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }
    
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string IconGlyph
    {
        get => (string)GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public MenuRowView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Called from IsBusy's change callback. Null values count as false, and an unchanged value
    /// leaves the opacity alone.
    /// </summary>
    private void SetOpacity(object? oldValue, object? newValue)
    {
        var oldVal = (bool?)oldValue ?? false;
        var newVal = (bool?)newValue ?? false;
        if (oldVal == newVal) return;
        if (newVal)
        {
            // All four elements change together so that the row dims as one.
            button.Opacity = icon.Opacity = title.Opacity = next.Opacity = 0.5;
        }
        else
        {
            button.Opacity = icon.Opacity = title.Opacity = next.Opacity = 1.0;
        }
    }

    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuRowView));
    public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MenuRowView));
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(MenuRowView));
    public static readonly BindableProperty IconGlyphProperty = BindableProperty.Create(nameof(IconGlyph), typeof(string), typeof(MenuRowView));
    /// <summary>
    /// This callback is the only place where opacity is updated, so the opacity follows IsBusy
    /// whether it is set in code or through a binding.
    /// </summary>
    public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(MenuRowView), propertyChanged: (bindable, oldVal, newVal) =>
    {
        (bindable as MenuRowView)?.SetOpacity(oldVal, newVal);
    });   
}
