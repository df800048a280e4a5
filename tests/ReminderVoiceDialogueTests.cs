/*
 * Drives the reminder dialogue with scripted answers, a fixed clock of 23 December 2026 10:00 and
 * a fixed UTC+3 zone. Each test checks the saved draft and the exact prompts that were spoken.
 */
namespace TelreNo.Tests;

public class ReminderVoiceDialogueTests
{
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("Test+3", TimeSpan.FromHours(3), "Test+3", "Test+3");
    private static readonly DateTimeOffset Now = new(2026, 12, 23, 10, 0, 0, TimeSpan.FromHours(3));

    /// <summary>
    /// Records every prompt, answers from the queue and then with null once it runs out, and
    /// captures the draft the dialogue saves. The saved draft stays null when the dialogue saves
    /// nothing.
    /// </summary>
    private static (List<string> Spoken, ReminderDraft? Saved) Run(params string?[] answers)
    {
        var spoken = new List<string>();
        var queue = new Queue<string?>(answers);
        ReminderDraft? saved = null;
        ReminderVoiceDialogue.RunAsync((text, _) => { spoken.Add(text); return Task.FromResult(true); },
            _ => Task.FromResult(queue.Count > 0 ? queue.Dequeue() : null),
            draft => { saved = draft; return true; }, CancellationToken.None, () => Now, Zone).GetAwaiter().GetResult();
        return (spoken, saved);
    }

    [Fact]
    public void OneOffReminderIsReadBackAndSavedAfterAHint()
    {
        // "belki" is neither a yes nor a no, so the dialogue gives a hint and waits for another
        // answer.
        var (spoken, saved) = Run("yarın saat dokuzda ilacımı iç", "belki", "evet");
        Assert.Equal(new ReminderDraft("İlacımı iç", new(2026, 12, 24, 9, 0, 0, TimeSpan.FromHours(3))), saved);
        Assert.Equal(["Neyi, ne zaman hatırlatayım?", "İlacımı iç. 24 Aralık 2026 Perşembe, 09:00 hatırlatacağım. Kaydedeyim mi?",
            "Kaydetmem için evet veya kaydet de.", "24 Aralık 2026 Perşembe, 09:00 için kaydettim."], spoken);
    }

    [Fact]
    public void DailyReminderCarriesTheZone()
    {
        // At 10:00 on the 23rd, today's 08:00 has already passed, so the first daily time is 08:00
        // on the 24th.
        var (spoken, saved) = Run("her gün saat sekizde yürüyüş yap", "kaydet");
        Assert.Equal(new ReminderDraft("Yürüyüş yap", new(2026, 12, 24, 8, 0, 0, TimeSpan.FromHours(3)), DailyTimeZone: "Test+3"), saved);
        Assert.Equal("Her gün 08:00 için kaydettim.", spoken[^1]);
    }

    [Fact]
    public void RepeatIsAskedForOverTwoTurns()
    {
        // The first answer has no time, so the dialogue asks for one. The second answer supplies
        // an interval of 5 and a count of 3, and 30 minutes after Now gives 10:30.
        var (spoken, saved) = Run("su iç", "beş dakikada bir üç kez yarım saat sonra", "evet");
        Assert.Equal(new ReminderDraft("Su iç", Now.AddMinutes(30), RepeatIntervalMinutes: 5, RepeatCount: 3), saved);
        Assert.Equal("Ne zaman hatırlatayım?", spoken[1]);
    }

    [Fact]
    public void EventTimeIsSpokenApartFromTheTitle()
    {
        // The event is at 10:00 on the 24th, and the reminder is 30 minutes earlier at 09:30. The
        // event date is added to the title.
        var (spoken, saved) = Run("yarın toplantı saat onda, yarım saat önce hatırlat", "evet");
        var eventAt = new DateTimeOffset(2026, 12, 24, 10, 0, 0, TimeSpan.FromHours(3));
        Assert.Equal(new ReminderDraft("Toplantı (24 Aralık 10:00)", eventAt.AddMinutes(-30), eventAt), saved);
        Assert.Equal("Toplantı. İşin 24 Aralık 2026 Perşembe, 10:00. 24 Aralık 2026 Perşembe, 09:30 hatırlatacağım. Kaydedeyim mi?", spoken[1]);
    }

    [Fact]
    public void RejectionAndSilenceEndWithoutSaving()
    {
        var (spoken, saved) = Run("yarın saat dokuzda ilacımı iç", "hayır");
        Assert.Null(saved);
        Assert.Equal("Anımsatıcı iptal edildi.", spoken[^1]);
        (spoken, saved) = Run(null, "");
        Assert.Null(saved);
        Assert.Equal(["Neyi, ne zaman hatırlatayım?", "Neyi, ne zaman hatırlatayım?", "Anımsatıcıyı tamamlayamadım. Tekrar denemek için Takvim de."], spoken);
    }
}
