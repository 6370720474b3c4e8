/*
 * Unit checks of the platform client's rules, with no network involved. They cover how a status
 * and an error code map to an answer kind, how the device-code poller paces itself and ends, and
 * which feed page bodies are accepted.
 */
using System.Text;
using IxviTix.Sync.Api;
using Xunit;

namespace IxviTix.Tests;

/// <summary>The platform client's rules: reading answers, the device poller, feed pages.</summary>
public class ApiRulesTests
{
    /// <summary>
    /// Builds an answer whose kind comes from KindOf itself, so the poller sees the same
    /// classification the transport would give.
    /// </summary>
    private static ApiAnswer Answer(int status, string? code, string body = "") =>
        new(PlatformTransport.KindOf(status, code), status, new RateHeaders(), Encoding.UTF8.GetBytes(body), code, null);

    /// <summary>
    /// The same status can map to different kinds by code: 409 splits three ways and 404 two ways,
    /// while 502 and 503 differ with no code at all.
    /// </summary>
    [Theory]
    [InlineData(409, "idempotency_key_expired", AnswerKind.ReplayExpired)]
    [InlineData(409, "in_progress", AnswerKind.Retryable)]
    [InlineData(409, "integration_conflict", AnswerKind.Refused)]
    [InlineData(422, "idempotency_mismatch", AnswerKind.IdempotencyMismatch)]
    [InlineData(404, "not_found", AnswerKind.Retryable)]
    [InlineData(404, "title_not_found", AnswerKind.Refused)]
    [InlineData(503, null, AnswerKind.Retryable)]
    [InlineData(502, null, AnswerKind.LostAnswer)]
    [InlineData(401, null, AnswerKind.Unauthorized)]
    public void Answers_are_classified_by_status_then_code(int status, string? code, AnswerKind kind)
    {
        Assert.Equal(kind, PlatformTransport.KindOf(status, code));
    }

    [Fact]
    public void Device_poller_waits_while_pending_slows_down_and_ends_on_refusal_or_bad_tokens()
    {
        var start = new DeviceAuthorization { DeviceCode = "d", Interval = 2, ExpiresIn = 600 };
        var now = DateTimeOffset.UnixEpoch;
        var poller = new DevicePoller(start, now);
        // The start asked for two seconds, yet the poller begins at five.
        Assert.Equal(TimeSpan.FromSeconds(5), poller.Interval);
        Assert.Equal(DevicePollResult.Pending, poller.OnAnswer(Answer(400, "authorization_pending")));
        // slow_down stays Pending but raises the interval from five to ten seconds.
        Assert.Equal(DevicePollResult.Pending, poller.OnAnswer(Answer(400, "slow_down")));
        Assert.Equal(TimeSpan.FromSeconds(10), poller.Interval);
        Assert.Equal(DevicePollResult.Ended, poller.OnAnswer(Answer(400, "access_denied")));
        // A token answer with expires_in 0 ends the poll instead of approving it; only the one
        // with expires_in 60 is Approved and keeps its tokens.
        Assert.Equal(DevicePollResult.Ended, poller.OnAnswer(new ApiAnswer(AnswerKind.Ok, 200, new RateHeaders(),
            Encoding.UTF8.GetBytes("{\"access_token\":\"a\",\"refresh_token\":\"r\",\"expires_in\":0}"), null, null)));
        Assert.Equal(DevicePollResult.Approved, poller.OnAnswer(new ApiAnswer(AnswerKind.Ok, 200, new RateHeaders(),
            Encoding.UTF8.GetBytes("{\"access_token\":\"a\",\"refresh_token\":\"r\",\"expires_in\":60}"), null, null)));
        Assert.Equal("a", poller.Tokens!.AccessToken);
        // With ExpiresIn 600 counted from the start time, the poller already counts as expired at
        // exactly 600 seconds later.
        Assert.True(poller.Expired(now.AddSeconds(600)));
    }

    /// <summary>
    /// Accepted: an upsert with state and a delete without it, with or without caught_up. Refused:
    /// an empty page with an empty cursor, an upsert missing state, a delete carrying state, an
    /// unknown op, a missing media_id, and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"items":[{"seq":1,"entity":"title","op":"upsert","media_id":5,"state":{}}],"next_cursor":"c","caught_up":true}""", true)]
    [InlineData("""{"items":[{"seq":1,"entity":"title","op":"delete","media_id":5}],"next_cursor":"c"}""", true)]
    [InlineData("""{"items":[],"next_cursor":""}""", false)]
    [InlineData("""{"items":[{"seq":1,"entity":"title","op":"upsert","media_id":5}],"next_cursor":"c"}""", false)]
    [InlineData("""{"items":[{"seq":1,"entity":"title","op":"delete","media_id":5,"state":{}}],"next_cursor":"c"}""", false)]
    [InlineData("""{"items":[{"seq":1,"entity":"title","op":"move","media_id":5,"state":{}}],"next_cursor":"c"}""", false)]
    [InlineData("""{"items":[{"seq":1,"entity":"title","op":"upsert","state":{}}],"next_cursor":"c"}""", false)]
    [InlineData("not json", false)]
    public void Feed_pages_are_taken_whole_or_refused(string body, bool accepted)
    {
        // Read gives null for a refused page, even for text that is not JSON, so null is the
        // refusal signal.
        Assert.Equal(accepted, FeedPageBody.Read(Encoding.UTF8.GetBytes(body)) is not null);
    }
}
