/*
 * Turns a Snapshot's byte buffer into an ImageSource that reads only the first Length bytes,
 * because the buffer can be longer than the valid image data.
 */
using RalriVel.Models;
using System.Globalization;
using System.IO;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;

namespace RalriVel.Converters;

public class SnapshotToImageConverter : BaseConverterOneWay<Snapshot, ImageSource>
{
    public override ImageSource DefaultConvertReturnValue { get; set; }
    public override ImageSource ConvertFrom(Snapshot value, CultureInfo culture)
    {
        if (value == null) return DefaultConvertReturnValue;
        // A missing buffer, a zero Length, or a Length beyond the buffer gives the default, so the
        // MemoryStream below never reads past the array.
        if (value.Image == null || value.Image.Length < value.Length || value.Length == 0) return DefaultConvertReturnValue;
        return ImageSource.FromStream(() => new MemoryStream(value.Image, 0, value.Length));
    }
}
