using System.Text.Json.Serialization;

namespace Cafe.Agent.Core.Shell;

/// Гэрээ: ShellController /session.json (normalizeSession): { active, id, type, status, memberAccount,
/// leftSeconds, playedSeconds, amount, balance, bonus, offerName, offerLeftSeconds, ended }
public sealed record SessionInfo(
    [property: JsonPropertyName("active")]           bool Active,
    [property: JsonPropertyName("id")]               long? Id = null,
    [property: JsonPropertyName("type")]             string? Type = null,
    [property: JsonPropertyName("status")]           string? Status = null,
    [property: JsonPropertyName("memberAccount")]    string? MemberAccount = null,
    [property: JsonPropertyName("leftSeconds")]      long? LeftSeconds = null,
    [property: JsonPropertyName("playedSeconds")]    long? PlayedSeconds = null,
    [property: JsonPropertyName("amount")]           decimal? Amount = null,
    [property: JsonPropertyName("balance")]          decimal? Balance = null,
    // Хэрэглэгчийн урамшууллын үлдэгдэл.
    [property: JsonPropertyName("bonus")]            decimal? Bonus = null,
    [property: JsonPropertyName("offerName")]        string? OfferName = null,
    [property: JsonPropertyName("offerLeftSeconds")] long? OfferLeftSeconds = null,
    // Дууссан шалтгаан: "expired" (хугацаа дууссан) эсвэл "no_balance" (үлдэгдэл тэглэгдсэн).
    [property: JsonPropertyName("ended")]            string? Ended = null)
{
    /// Түр зогссон — цаг тооцогдохгүй.
    public bool Paused        => Status == "paused";
    /// Сесс идэвхтэй бөгөөд түр зогсоогүй үед л түгжээ нээгдэнэ.
    public bool Unlocks       => Active && !Paused;

    /// leftSeconds + grace хугацаа өнгөрсөн бол сесс дууссан гэж үзнэ.
    public bool ExpiredAfter(TimeSpan elapsed, TimeSpan grace)
        => Active && !Paused && LeftSeconds is { } left
           && elapsed >= TimeSpan.FromSeconds(left) + grace;

    /// Монитор өөрөө тоолсон `elapsed`-ээр үлдсэн болон тоглосон хугацааг шинэчилнэ.
    public SessionInfo After(TimeSpan elapsed)
    {
        // An inactive or paused session does not count down, and a zero or negative elapsed would
        // otherwise raise the remaining time, so the same instance comes back unchanged.
        if (!Active || Paused || elapsed <= TimeSpan.Zero) return this;
        // The cast drops fractional seconds, so 90.9 s counts as 90; a caller that keeps the
        // original start and passes total elapsed loses nothing across calls.
        long secs = (long)elapsed.TotalSeconds;
        // Null fields stay null and remaining times floor at zero, so with left 30 and elapsed 45
        // s the result is 0, not -15; played grows with no cap.
        return this with
        {
            LeftSeconds      = LeftSeconds      is { } l ? Math.Max(0, l - secs) : null,
            OfferLeftSeconds = OfferLeftSeconds is { } o ? Math.Max(0, o - secs) : null,
            PlayedSeconds    = PlayedSeconds    is { } p ? p + secs : null,
        };
    }

    /// Сессгүй (эхлээгүй эсвэл дууссан үед).
    public static readonly SessionInfo None = new(Active: false);
    /// Сессгүй, хугацаа дууссан шалтгаантай.
    public const string EndedExpired   = "expired";
    /// <summary>
    /// These strings must match the "ended" values written in the JSON, because Ended is compared
    /// as plain text.
    /// </summary>
    public const string EndedNoBalance = "no_balance";
    /// <summary>
    /// Shared instance for a locally detected expiry: inactive, so Unlocks is false and After
    /// returns it unchanged.
    /// </summary>
    public static readonly SessionInfo Expired = new(Active: false, Ended: EndedExpired);
}
