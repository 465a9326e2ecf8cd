/*
 * The converter is not symmetric: Write always emits the /Date form, while Read also accepts any
 * string the built-in DateTime converter parses.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalriVel.Infrastructure;

/// <summary>
/// Reads the "/Date(ms)/" form used by older JSON services, and writes it. Any other string goes
/// to the default DateTime converter.
/// </summary>
internal class MSDateTimeJsonConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Unix epoch with DateTimeKind.Unspecified, so values that are read carry no kind and values
    /// that are written are measured from it without any time-zone conversion.
    /// </summary>
    static readonly DateTime zero = new System.DateTime(1970, 1, 1);
    /// <summary>
    /// Built-in converter taken from the default options, so the fallback never calls back into
    /// this converter.
    /// </summary>
    static readonly JsonConverter<DateTime> s_defaultConverter = (JsonConverter<DateTime>)JsonSerializerOptions.Default.GetConverter(typeof(DateTime));

    public override DateTime Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var value = reader.GetString();
        // Substring(6, Length - 8) strips the 6-character "/Date(" and the 2-character ")/";
        // "/Date(86400000)/" gives 1970-01-02, while "/Date(123+0300)/" fails the parse and goes
        // to the fallback.
        if (value.StartsWith("/Date(") && value.EndsWith(")/") && long.TryParse(value.Substring(6, value.Length - 8), out long milliseconds)) {
            return zero.AddMilliseconds(milliseconds);
        }
        return s_defaultConverter.Read(ref reader, typeToConvert, options);
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTime dateTimeValue,
        JsonSerializerOptions options)
    {
        // The cast to long drops sub-millisecond ticks; dates before 1970 give negative numbers,
        // such as "/Date(-1000)/".
        writer.WriteStringValue($"/Date({(long)(dateTimeValue - zero).TotalMilliseconds})/");
    }
}
