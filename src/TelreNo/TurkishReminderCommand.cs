/*
 * The rules of the spoken Turkish reminder dialogue. Each turn's words (lower-case, numbers mostly
 * in words, sometimes digits) are read for a day, a clock time, a delay ("yarım saat sonra"), a
 * daily rule ("her gün"), a repeat ("beş dakikada bir", "üç kez") and a lead time before an event
 * ("yarım saat önce"); the words left over are what to do. Once what and when are known, the step
 * carries a ReminderDraft due in the future.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelreNo;

/// <summary>What the dialogue knows so far; Day is a local calendar date, At an instant from a delay.</summary>
internal sealed record TurkishReminderRequest(string? Title = null, DateTime? Day = null, int? Hour = null, int? Minute = null,
    string? DayPart = null, DateTimeOffset? At = null, bool Daily = false, int? Interval = null, int? Count = null, int? EarlierMinutes = null);

/// <summary>
/// Draft stays null until both a title and a time in the future are known; Prompt is the reply to
/// speak for this turn.
/// </summary>
internal sealed record TurkishReminderStep(string Prompt, TurkishReminderRequest Request, ReminderDraft? Draft);

internal static class TurkishReminderCommand
{
    /// <summary>
    /// Lower- and upper-casing use Turkish rules, so "I" becomes "ı" and "i" becomes "İ".
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Number matches a word as one of these keys followed by a case ending from Suffixes. "dörd"
    /// lets endings such as "dörde" read as 4. There is no hundred, so only values up to 59 can be
    /// said in words.
    /// </summary>
    private static readonly Dictionary<string, int> Numbers = new()
    {
        ["sıfır"] = 0, ["bir"] = 1, ["iki"] = 2, ["üç"] = 3, ["dört"] = 4, ["dörd"] = 4, ["beş"] = 5, ["altı"] = 6, ["yedi"] = 7,
        ["sekiz"] = 8, ["dokuz"] = 9, ["on"] = 10, ["yirmi"] = 20, ["otuz"] = 30, ["kırk"] = 40, ["elli"] = 50,
    };
    /// <summary>
    /// The empty ending lets a bare word match. A digit word takes any trailing letters as its
    /// ending, so this list applies only to number words and weekday names.
    /// </summary>
    private static readonly string[] Suffixes = ["", "da", "de", "ta", "te", "a", "e", "ya", "ye", "ı", "i", "u", "ü", "yı", "yi", "dan", "den", "tan", "ten"];
    /// <summary>
    /// Sunday comes first so that each index equals its DayOfWeek value, which the weekday rule in
    /// Read relies on.
    /// </summary>
    private static readonly string[] Weekdays = ["pazar", "pazartesi", "salı", "çarşamba", "perşembe", "cuma", "cumartesi"];
    /// <summary>
    /// A month's index plus one is its month number.
    /// </summary>
    private static readonly string[] Months = ["ocak", "şubat", "mart", "nisan", "mayıs", "haziran", "temmuz", "ağustos", "eylül", "ekim", "kasım", "aralık"];
    private static readonly Dictionary<string, string> DayParts = new()
    {
        ["sabah"] = "sabah", ["sabahleyin"] = "sabah", ["öğle"] = "öğle", ["öğlen"] = "öğle", ["öğleden"] = "öğle",
        ["akşam"] = "akşam", ["akşamleyin"] = "akşam", ["gece"] = "gece",
    };
    /// <summary>
    /// These words are only left out of the title; they never set any field.
    /// </summary>
    private static readonly HashSet<string> Fillers = ["hatırlat", "hatırlatır", "hatırlatsana", "anımsat", "anımsatır", "mısın", "misin", "musun", "bana", "beni", "lütfen", "diye", "saat"];
    private static readonly HashSet<string> Approvals = ["evet", "kaydet", "tamam", "olur", "onayla", "onaylıyorum", "doğru"];
    private static readonly HashSet<string> Rejections = ["hayır", "iptal", "vazgeç", "vazgeçtim", "istemiyorum"];

    /// <summary>An answer of at most three words that says yes or save.</summary>
    internal static bool IsApproval(string heard) => Words(heard) is { Count: > 0 and <= 3 } words && words.Any(Approvals.Contains);

    /// <summary>An answer of at most three words that says no or cancel.</summary>
    internal static bool IsRejection(string heard) => Words(heard) is { Count: > 0 and <= 3 } words && words.Any(Rejections.Contains);

    /// <summary>
    /// Adds what was heard to the request and asks for what is still missing. A time already past
    /// is dropped from the request and asked for again.
    /// </summary>
    internal static TurkishReminderStep Advance(string? heard, DateTimeOffset now, TimeZoneInfo zone, TurkishReminderRequest? request = null)
    {
        // A request is never null past this point; each turn adds to the fields carried in from
        // the last one.
        request ??= new();
        if (!string.IsNullOrWhiteSpace(heard)) request = Read(heard!, now, zone, request);
        // The wording asks for both what and when only if no time is known yet.
        if (request.Title is null)
            return new(request.Hour is null && request.At is null && request.DayPart is null ? "Neyi, ne zaman hatırlatayım?" : "Neyi hatırlatayım?", request, null);
        if (request.Hour is null && request.At is null && request.DayPart is null)
            return new("Ne zaman hatırlatayım?", request, null);
        // Advance reaches Draft only with a title and one of Hour, At or DayPart set.
        var draft = Draft(request, now, zone);
        // Only the time fields are cleared; the title, daily rule, interval, count and lead time
        // are kept for the next turn.
        return draft is null
            ? new("Bu zaman geçti. Ne zaman hatırlatayım?", request with { Day = null, Hour = null, Minute = null, DayPart = null, At = null }, null)
            : new("Tamam.", request, draft);
    }

    /// <summary>
    /// "Saat 9:30'da" becomes "saat", "9", "30", "da": a colon or dot between digits becomes a
    /// space before punctuation is stripped.
    /// </summary>
    private static List<string> Words(string text) =>
        Regex.Replace(Regex.Replace(text.ToLower(Turkish), @"(\d)[:.](\d)", "$1 $2"), @"[^\p{L}\p{N}]+", " ")
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>The number a word stands for, with the case ending it carries ("dokuzda" is 9 and "da").</summary>
    private static (int Value, string Suffix)? Number(string word)
    {
        // A digit word keeps any letters after it as its ending, so "9da" is (9, "da") and "5te"
        // is (5, "te").
        var digits = Regex.Match(word, @"^(\d{1,4})(\p{L}*)$");
        if (digits.Success) return (int.Parse(digits.Groups[1].Value, CultureInfo.InvariantCulture), digits.Groups[2].Value);
        // "onda" gives (10, "da"). "onbir" gives null, because "bir" is not a case ending.
        foreach (var pair in Numbers)
            if (word.StartsWith(pair.Key, StringComparison.Ordinal) && Suffixes.Contains(word.Substring(pair.Key.Length)))
                return (pair.Value, word.Substring(pair.Key.Length));
        return null;
    }

    private static TurkishReminderRequest Read(string heard, DateTimeOffset now, TimeZoneInfo zone, TurkishReminderRequest request)
    {
        // A tens word without an ending takes the unit after it into one word: "on bir" is 11.
        var words = new List<string>();
        var numbers = new List<(int Value, string Suffix)?>();
        foreach (var word in Words(heard))
        {
            var number = Number(word);
            // "yirmi beşte" is stored as one word with the value 25 and the ending "te". The tens
            // word must have no ending, and neither word may contain a digit.
            if (numbers.Count > 0 && numbers[numbers.Count - 1] is { Suffix: "" } tens && tens.Value is 10 or 20 or 30 or 40 or 50
                && number is { Value: >= 1 and <= 9 } unit && !Regex.IsMatch(words[words.Count - 1] + word, @"\d"))
            {
                words[words.Count - 1] += " " + word;
                numbers[numbers.Count - 1] = (tens.Value + unit.Value, unit.Suffix);
            }
            else
            {
                words.Add(word);
                numbers.Add(number);
            }
        }
        // Each pass marks the words it uses, so later passes skip them. Whatever is still unmarked
        // at the end, apart from fillers, becomes the title.
        var used = new bool[words.Count];
        bool Is(int i, params string[] options) => i < words.Count && !used[i] && options.Contains(words[i]);
        void Use(int from, int to) { for (var k = from; k < to; k++) used[k] = true; }
        // Wall-clock time in the user's zone, used for the day arithmetic.
        var localNow = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        // Durations first: "N dakika/saat sonra", "N dakika önce", "N dakikada bir", "her N dakikada".
        for (var i = 0; i < words.Count; i++)
        {
            if (used[i]) continue;
            var start = i;
            // "her" may precede the amount only in the "every N" form; "sonra" and "önce" are
            // refused after it.
            var every = Is(i, "her");
            if (every) i++;
            double amount;
            // An amount with a case ending, such as "beşte", is not a duration.
            if (Is(i, "yarım")) amount = 0.5;
            else if (i < words.Count && !used[i] && numbers[i] is { Suffix: "" } n) amount = n.Value;
            else { i = start; continue; }
            var j = i + 1;
            // "bir buçuk saat sonra" gives 1.5 × 60 = 90 minutes.
            if (Is(j, "buçuk")) { amount += 0.5; j++; }
            int minutes;
            // Minutes are truncated, so "yarım dakika sonra" gives At equal to now, which Draft
            // then rejects as past.
            if (Is(j, "dakika", "dakikada")) minutes = (int)amount;
            else if (Is(j, "saat", "saatte")) minutes = (int)(amount * 60);
            else { i = start; continue; }
            var unit = words[j];
            // A delay replaces any day or clock time already in the request.
            if (Is(j + 1, "sonra") && !every) { request = request with { At = now.AddMinutes(minutes), Day = null, Hour = null, Minute = null, DayPart = null }; Use(start, j + 2); }
            else if (Is(j + 1, "önce") && !every) { request = request with { EarlierMinutes = minutes }; Use(start, j + 2); }
            else if (unit is "dakikada" or "saatte" && (every || Is(j + 1, "bir")))
            {
                request = request with { Interval = minutes };
                Use(start, Is(j + 1, "bir") ? j + 2 : j + 1);
            }
            else { i = start; continue; }
            // On a failed match i goes back to start, and the loop tries again from the next word.
            // On success it jumps to the unit; the words after it are already marked.
            i = j;
        }
        // "üç kez" sets Count 3. The number must have no case ending.
        for (var i = 0; i + 1 < words.Count; i++)
            if (!used[i] && numbers[i] is { Suffix: "" } count && Is(i + 1, "kez", "kere", "defa", "sefer"))
            {
                request = request with { Count = count.Value };
                Use(i, i + 2);
            }
        for (var i = 0; i < words.Count; i++)
        {
            if (used[i]) continue;
            // "her sabah" takes the branch below and sets both Daily and the day part.
            if (words[i] == "hergün" || (words[i] == "her" && Is(i + 1, "gün")))
            {
                request = request with { Daily = true };
                Use(i, words[i] == "her" ? i + 2 : i + 1);
            }
            else if (words[i] == "her" && i + 1 < words.Count && DayParts.TryGetValue(words[i + 1], out var everyPart))
            {
                request = request with { Daily = true, DayPart = everyPart };
                Use(i, i + 2);
            }
            else if (words[i] is "bugün" or "bugünkü")
            {
                request = request with { Day = localNow.Date, At = null };
                Use(i, i + 1);
            }
            else if (words[i] is "yarından" && Is(i + 1, "sonra") || words[i] is "öbürgün" || (words[i] is "öbür" or "ertesi" && Is(i + 1, "gün")))
            {
                request = request with { Day = localNow.Date.AddDays(2), At = null };
                Use(i, words[i] == "öbürgün" ? i + 1 : i + 2);
            }
            else if (words[i] is "yarın" or "yarına")
            {
                request = request with { Day = localNow.Date.AddDays(1), At = null };
                Use(i, i + 1);
            }
            else if (Weekdays.FirstOrDefault(day => words[i] == day || (words[i].StartsWith(day, StringComparison.Ordinal) && Suffixes.Contains(words[i].Substring(day.Length)))) is { } weekday
                && !Weekdays.Any(other => other.Length > weekday.Length && words[i].StartsWith(other, StringComparison.Ordinal)))
            {
                // Wednesday (3) to "cuma" (5) is 2 days ahead. Naming today's weekday gives today,
                // not next week.
                var ahead = (Array.IndexOf(Weekdays, weekday) - (int)localNow.DayOfWeek + 7) % 7;
                request = request with { Day = localNow.Date.AddDays(ahead), At = null };
                // "cuma günü" uses both words.
                Use(i, Is(i + 1, "günü") ? i + 2 : i + 1);
            }
            else if (i + 1 < words.Count && numbers[i] is { Value: >= 1 and <= 31 } day
                && Months.FirstOrDefault(month => words[i + 1].StartsWith(month, StringComparison.Ordinal)) is { } month)
            {
                var monthNumber = Array.IndexOf(Months, month) + 1;
                // An impossible date such as "31 şubat" leaves Day as it was, but both words are
                // still used.
                if (day.Value <= DateTime.DaysInMonth(localNow.Year, monthNumber))
                {
                    var date = new DateTime(localNow.Year, monthNumber, day.Value);
                    // A date already past this year moves to next year, so "5 mart" said on 10
                    // March means 5 March of next year.
                    request = request with { Day = date < localNow.Date ? date.AddYears(1) : date, At = null };
                }
                Use(i, i + 2);
            }
            else if (DayParts.TryGetValue(words[i], out var part))
            {
                request = request with { DayPart = part, At = null };
                // "öğleden sonra" uses both words and sets the "öğle" part.
                Use(i, words[i] == "öğleden" && Is(i + 1, "sonra") ? i + 2 : i + 1);
            }
        }
        // Clock time: "saat" with an hour, then minutes or "buçuk"; or an hour word ending in -da/-de.
        for (var i = 0; i < words.Count; i++)
        {
            if (used[i] || numbers[i] is not { Value: <= 23 } hour) continue;
            var afterSaat = i > 0 && words[i - 1] == "saat" && !used[i - 1];
            // Without "saat" before it, an hour needs a -da/-de/-ta/-te ending or a following
            // "buçuk": "dokuzda" is 9:00, and "saat on bir buçukta" is 11:30.
            if (!afterSaat && hour.Suffix is not ("da" or "de" or "ta" or "te") && !Is(i + 1, "buçuk", "buçukta")) continue;
            var minute = 0;
            var end = i + 1;
            if (Is(end, "buçuk", "buçukta")) { minute = 30; end++; }
            else if (hour.Suffix == "" && end < words.Count && !used[end] && numbers[end] is { Value: <= 59 } minutes) { minute = minutes.Value; end++; }
            request = request with { Hour = hour.Value, Minute = minute, At = null };
            Use(afterSaat ? i - 1 : i, end);
            // Only the first clock time in an utterance is taken.
            break;
        }
        var rest = words.Where((word, i) => !used[i] && !Fillers.Contains(word)).ToList();
        // The title is set once. Leftover words from later turns are dropped.
        if (request.Title is null && rest.Count > 0)
            request = request with { Title = string.Join(" ", rest) };
        return request;
    }

    /// <summary>Null when the time asked for is not in the future.</summary>
    private static ReminderDraft? Draft(TurkishReminderRequest request, DateTimeOffset now, TimeZoneInfo zone)
    {
        var localNow = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        DateTimeOffset due;
        if (request.At is { } at) due = at;
        else
        {
            // When no hour was said, the day part sets one. Here the fallback of 22 is reached
            // only for "gece".
            var hour = request.Hour ?? request.DayPart switch { "sabah" => 9, "öğle" => 12, "akşam" => 19, _ => 22 };
            // "akşam yedide" gives 19, "öğle ikide" gives 14 and "gece 12" gives 0. With a day
            // named and no part, 1–6 means the afternoon: "yarın üçte" gives 15.
            hour = request.DayPart switch
            {
                "akşam" when hour < 12 => hour + 12,
                "öğle" when hour < 6 => hour + 12,
                "gece" when hour is >= 6 and < 12 => hour + 12,
                "gece" when hour == 12 => 0,
                null when request.Day is not null && hour is >= 1 and <= 6 => hour + 12,
                _ => hour,
            };
            var day = request.Day ?? localNow.Date;
            due = At(day, hour, request.Minute ?? 0, zone);
            // With no day named, the next such time is meant: later today in the afternoon, or tomorrow.
            if (request.Day is null && due <= now && request.DayPart is null && !request.Daily && hour is >= 1 and <= 11)
                due = At(day, hour + 12, request.Minute ?? 0, zone);
            // At 22:00, "dokuzda" gives 9:00, which is past; 21:00, also past, comes next; this
            // line then gives 09:00 tomorrow, since hour itself was never raised by 12.
            if (request.Day is null && due <= now) due = At(day.AddDays(1), hour, request.Minute ?? 0, zone);
        }
        DateTimeOffset? eventAt = null;
        // With a lead time, the spoken time becomes the event, and the reminder falls that many
        // minutes before it.
        if (request.EarlierMinutes is { } earlier)
        {
            eventAt = due;
            due = due.AddMinutes(-earlier);
        }
        // This also drops a named day whose time has already passed today, and a lead time that
        // pulls the reminder into the past.
        if (due <= now) return null;
        // The first letter is capitalised with Turkish rules: "ilaç al" becomes "İlaç al".
        var title = request.Title!.Substring(0, 1).ToUpper(Turkish) + request.Title.Substring(1);
        // Adds the event time, such as " (5 Mayıs 15:00)", when a lead time was given.
        if (eventAt is { } time) title += " (" + time.ToString("d MMMM HH:mm", Turkish) + ")";
        // A daily rule passes the zone's id. The interval defaults to 1 and is clamped to 1–1440;
        // the count is clamped to 1–100 or left null.
        return new ReminderDraft(title, due, eventAt, request.Daily ? zone.Id : null,
            Math.Clamp(request.Interval ?? 1, 1, 1440), request.Count is { } count ? Math.Clamp(count, 1, 100) : null);
    }

    private static DateTimeOffset At(DateTime day, int hour, int minute, TimeZoneInfo zone)
    {
        var local = day.Date.AddHours(hour).AddMinutes(minute);
        // The offset is the zone's offset at that wall-clock time, so a date across a
        // daylight-saving change gets its own offset.
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }
}
