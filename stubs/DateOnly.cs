// Stand-in for .NET 6's System.DateOnly and System.TimeOnly, which net48 lacks: only the members
// the program calls, and DateOnly's JSON form "yyyy-MM-dd".
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>A calendar date, held as the count of days since 0001-01-01.</summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
internal readonly record struct DateOnly : IComparable<DateOnly>
{
    private DateOnly(int dayNumber) => DayNumber = dayNumber;
    public DateOnly(int year, int month, int day) : this(FromDateTime(new DateTime(year, month, day)).DayNumber) { }
    public int DayNumber { get; }
    public static DateOnly MaxValue => FromDateTime(DateTime.MaxValue);
    public DayOfWeek DayOfWeek => (DayOfWeek)((DayNumber + 1) % 7);
    public static DateOnly FromDateTime(DateTime value) => new((int)(value.Date.Ticks / TimeSpan.TicksPerDay));
    public DateOnly AddDays(int days) => FromDateTime(ToDateTime(default).AddDays(days));
    public DateTime ToDateTime(TimeOnly time) => new(DayNumber * TimeSpan.TicksPerDay + time.Ticks);
    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
    public static bool operator <(DateOnly left, DateOnly right) => left.DayNumber < right.DayNumber;
    public static bool operator >(DateOnly left, DateOnly right) => left.DayNumber > right.DayNumber;
    public static bool operator <=(DateOnly left, DateOnly right) => left.DayNumber <= right.DayNumber;
    public static bool operator >=(DateOnly left, DateOnly right) => left.DayNumber >= right.DayNumber;
    /// <summary>
    /// This stub always gives yyyy-MM-dd in the invariant culture, unlike System.DateOnly.ToString,
    /// which uses the current culture's short date pattern.
    /// </summary>
    public override string ToString() => ToDateTime(default).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>A time of day, held as ticks since midnight.</summary>
internal readonly record struct TimeOnly(long Ticks)
{
    public static TimeOnly FromDateTime(DateTime value) => new(value.TimeOfDay.Ticks);
}

internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTime.TryParseExact(reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? DateOnly.FromDateTime(value)
            : throw new JsonException("A date must be written as yyyy-MM-dd.");

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
