namespace Cafe.Agent.Core.Shell;

/// <summary>
/// One admin notice at a time, cleared by its own timeout, by a later notice or by <see cref="Clear"/>. Pure state behind a clock, so testable.
/// </summary>
public sealed class NoticeOverlay
{
    /// <summary>Longer notices are cut to this length so a malformed line cannot fill the screen.</summary>
    public const int MaxChars = 280;

    private string? text;
    private TimeSpan until;

    /// <summary>
    /// Shows (or supersedes) the notice; the clock is an explicit parameter so the tests pin "now" instead of sleeping. Empty text is ignored,
    /// and the display time is clamped to 5-120 seconds.
    /// </summary>
    public void Show(NoticeInfo notice, TimeSpan now)
    {
        var trimmed = notice.Text.Trim();
        if (trimmed.Length == 0) return;
        // Trimming before the cut keeps the ellipsis off trailing spaces; for example 300
        // characters become the first 280 plus "…", 281 in all.
        text = trimmed.Length > MaxChars ? trimmed[..MaxChars].TrimEnd() + "…" : trimmed;
        // Out-of-range seconds are clamped, not rejected: 0 gives 5 seconds, 600 gives 120.
        until = now + TimeSpan.FromSeconds(Math.Clamp(notice.Seconds, 5, 120));
    }

    /// <summary>The notice text while it is due, else <c>null</c>.</summary>
    public string? Text(TimeSpan now)
    {
        // Expiry is checked lazily on read, and the text is cleared, so a later call with an
        // earlier clock does not bring it back.
        if (text is not null && now >= until) text = null;
        return text;
    }

    /// <summary>Ends the notice without waiting out its timeout.</summary>
    public void Clear() => text = null;
}
