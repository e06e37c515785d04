/*
 * Checks how ActivationClient.LoadAsync turns the panel's answers into an access state, through a
 * fake handler that records each request. The first theory starts without a device token: 401 and
 * 403 on the claim give Denied, while 500, 503 and a thrown HttpRequestException give Waiting,
 * with no account or token in any case. The second theory starts from a stored token and checks by
 * the exact call list that only a 401 on the config leads to one claim and one more config call.
 */
using System.Net;
using BrineNor.Windows.Services;
using Xunit;

namespace BrineNor.Windows.Tests;

// The activation panel is the licence check: these handlers only ever refuse or fail, never approve.
public class ActivationClientTests
{
    sealed class RefusingPanel(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry is the last path segment and the Authorization parameter, e.g.
        /// "get-tv-config:antigo"; a request without that header leaves the part after the colon
        /// empty, as in "claim-tv-device:".
        /// </summary>
        public List<string> Calls { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls.Add(request.RequestUri!.AbsolutePath.Split('/')[^1] + ":" + request.Headers.Authorization?.Parameter);
            return Task.FromResult(answer(request));
        }
    }

    static DeviceSession Session(string? token) => new() { InstallationId = "BRINENOR-000001", Secret = new string('a', 64), Token = token };

    [Theory]
    [InlineData(401, AccessState.Denied)]
    [InlineData(403, AccessState.Denied)]
    [InlineData(500, AccessState.Waiting)]
    [InlineData(503, AccessState.Waiting)]
    [InlineData(0, AccessState.Waiting)] // no network
    public async Task ClaimRefusalsDenyAndFailuresWait(int status, AccessState expected)
    {
        // With status 0 the handler throws instead of answering, so a transport failure is tested
        // alongside the status codes.
        var panel = new RefusingPanel(_ => status == 0 ? throw new HttpRequestException("sem rede") : new HttpResponseMessage((HttpStatusCode)status));
        var result = await new ActivationClient(new HttpClient(panel)).LoadAsync(Session(null), default);
        Assert.Equal((expected, null, null), (result.State, result.Account, result.Token));
    }

    [Theory]
    [InlineData(401, AccessState.Denied, "get-tv-config:antigo,claim-tv-device:,get-tv-config:novo")]
    [InlineData(403, AccessState.Denied, "get-tv-config:antigo")]
    [InlineData(500, AccessState.Waiting, "get-tv-config:antigo")]
    public async Task OnlyA401OnConfigClaimsOnceMore(int status, AccessState expected, string calls)
    {
        // Every POST, which is the claim, succeeds with deviceToken "novo". Every other request
        // gets the theory's status, so with 401 the config call is refused again under "novo" and
        // the result is still Denied.
        var panel = new RefusingPanel(request => request.Method == HttpMethod.Post
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"deviceToken":"novo"}""") }
            : new HttpResponseMessage((HttpStatusCode)status));
        var result = await new ActivationClient(new HttpClient(panel)).LoadAsync(Session("antigo"), default);
        Assert.Equal((expected, null), (result.State, result.Account));
        Assert.Equal(calls, string.Join(",", panel.Calls));
    }
}
