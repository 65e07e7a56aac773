/*
 * Checks two API client helpers: how ApiEndpoints orders base addresses around a working fallback
 * under a clock the test controls, and how ApiException takes an error code and message from
 * different response bodies.
 */
using System.Net;
using GalleRa.Core.Api;

namespace GalleRa.Tests;

public sealed class ApiTests
{
    [Fact]
    public void Endpoints_StayOnFallback_ThenRetryPrimaryAfterWindow()
    {
        var now = DateTimeOffset.UnixEpoch;
        var api = new ApiEndpoints(["https://a", "https://b", "https://c"], now: () => now);
        var changes = new List<string>();
        api.ActiveChanged += changes.Add;
        // Before any success the order is simply the order given.
        Assert.Equal([0, 1, 2], api.Order());

        // Marking the same fallback twice raises ActiveChanged once, so the event fires on a
        // change of active base, not on each success.
        api.MarkWorking(1);
        api.MarkWorking(1);
        Assert.Equal(["https://b"], changes);
        Assert.Equal("https://b", api.Active);
        // One second short of RetryPrimaryAfter the working fallback still leads; at exactly the
        // window the primary is tried first again.
        now += ApiEndpoints.RetryPrimaryAfter - TimeSpan.FromSeconds(1);
        Assert.Equal([1, 0, 2], api.Order());

        now += TimeSpan.FromSeconds(1);
        Assert.Equal([0, 1, 2], api.Order());
        Assert.All(ApiEndpoints.DefaultBases, b => Assert.StartsWith("https://", b));
    }

    [Fact]
    public void FromResponse_ReadsTopLevelDetailOrFallsBackToStatus()
    {
        var top = ApiException.FromResponse(HttpStatusCode.Unauthorized, """{"error":"bad_token","message":"Oturum süresi doldu"}""");
        Assert.Equal(("bad_token", "Oturum süresi doldu"), (top.ErrorCode, top.Message));
        Assert.True(top.IsUnauthorized);

        var detail = ApiException.FromResponse(HttpStatusCode.Forbidden, """{"detail":{"error":"premium_required","message":"Premium gerekli"}}""");
        Assert.Equal("Premium gerekli", detail.Message);
        Assert.True(detail.IsPremiumRequired);

        // A string detail becomes the message; a body that is not JSON falls back to "HTTP 500"
        // and still is no network error, while 402 counts as premium required even with an empty
        // object.
        Assert.Equal("yok", ApiException.FromResponse(HttpStatusCode.NotFound, """{"detail":"yok"}""").Message);
        var html = ApiException.FromResponse(HttpStatusCode.InternalServerError, "<html>");
        Assert.Equal("HTTP 500", html.Message);
        Assert.False(html.IsNetworkError);
        Assert.True(ApiException.FromResponse(HttpStatusCode.PaymentRequired, "{}").IsPremiumRequired);
        Assert.True(new ApiException("ağ yok").IsNetworkError);
    }
}
