// Stand-in for CommunityToolkit.Maui (the package is not served here): the status bar styles.
namespace CommunityToolkit.Maui.Core;

public enum StatusBarStyle
{
    Default,
    LightContent,
    DarkContent
}
