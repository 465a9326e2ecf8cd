/*
 * Holds one menu entry's display title, name, font icon and navigation route as plain settable
 * properties.
 */
using Microsoft.Maui.Controls;

namespace RalriVel.ViewModels
{
    public class MenuListItem
    {
        public string Title { get; set; }
        public string Name { get; set; }
        public FontImageSource Icon { get; set; }
        public string Route { get; set; }
    }
}
