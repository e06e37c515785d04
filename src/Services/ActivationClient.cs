/*
 * Gets a device's access state and provider account from a remote panel. LoadAsync reuses the
 * session's stored token, or claims one by posting the installation id and secret. It then
 * requests the config with that token as a bearer header. On 401 it claims a fresh token once and
 * retries. Every outcome becomes an AccessResult: Denied, Waiting (worth retrying, sometimes
 * keeping the token), or Ready with the account.
 */
using System.Net; using System.Net.Http.Json; using System.Text.Json;
namespace BrineNor.Windows.Services;
public sealed class ActivationClient(HttpClient http)
{
    private const string Endpoint = "https://www.activation-panel.example/.netlify/functions/";
    public async Task<AccessResult> LoadAsync(DeviceSession session, CancellationToken cancellationToken)
    {
        // Failures inside the try become Waiting results rather than exceptions. A cancellation
        // raised by the caller's own token is not caught and still propagates, while other
        // cancellations, such as an HttpClient timeout, are caught.
        try
        {
            string? token = session.Token;
            // A claim that returns no token is already a final Denied or Waiting result, so it is
            // returned as is. A claim that did return a token is also marked Waiting, but only its
            // Token is used here.
            if (string.IsNullOrEmpty(token)) { var claim = await ClaimAsync(session, cancellationToken); if (claim.Token is null) return claim; token = claim.Token; }
            using var first = await ConfigAsync(session.InstallationId, token, cancellationToken);
            // Only 401 leads to a re-claim; 403 and every other status go straight to
            // ReadConfigAsync. A second 401 after the retry becomes Denied there, so there is at
            // most one retry.
            if (first.StatusCode != HttpStatusCode.Unauthorized) return await ReadConfigAsync(first, token, cancellationToken);
            var renewed = await ClaimAsync(session, cancellationToken); if (renewed.Token is null) return renewed;
            using var retry = await ConfigAsync(session.InstallationId, renewed.Token, cancellationToken);
            return await ReadConfigAsync(retry, renewed.Token, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(AccessState.Waiting, "A conexão demorou. Seus dados estão salvos; vamos tentar novamente.", null); }
        catch (HttpRequestException) { return new(AccessState.Waiting, "Não conseguimos verificar o acesso agora. Vamos tentar novamente automaticamente.", null); }
        catch (JsonException) { return new(AccessState.Waiting, "O serviço de acesso está instável. Seus dados estão salvos; tente novamente em instantes.", null); }
        catch (ArgumentException) { return new(AccessState.Waiting, "A configuração recebida do painel é inválida.", null); }
    }
    /// <summary>
    /// Returns Denied on 401/403 and Waiting without a token on other failures. On success it
    /// returns Waiting with the non-blank deviceToken, or no token if the field is blank.
    /// </summary>
    private async Task<AccessResult> ClaimAsync(DeviceSession session, CancellationToken ct)
    {
        var response = await http.PostAsJsonAsync(Endpoint + "claim-tv-device", new { installationId = session.InstallationId, sessionSecret = session.Secret }, ct);
        using (response)
        {
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new(AccessState.Denied, "Este aparelho não está autorizado. Solicite a liberação no painel.", null);
            if (!response.IsSuccessStatusCode) return new(AccessState.Waiting, "Não foi possível verificar o acesso agora. Vamos tentar novamente automaticamente.", null);
            // A malformed body throws JsonException, which LoadAsync turns into a Waiting result.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var token = XtreamClient.Text(doc.RootElement, "deviceToken");
            return new(AccessState.Waiting, "Aguardando liberação no painel do responsável.", null, string.IsNullOrWhiteSpace(token) ? null : token);
        }
    }
    private Task<HttpResponseMessage> ConfigAsync(string id, string token, CancellationToken ct)
    {
        // Only the installation id is escaped; the version values are appended as they are.
        var request = new HttpRequestMessage(HttpMethod.Get, Endpoint + "get-tv-config?installationId=" + Uri.EscapeDataString(id) + $"&appVersionName={AppInfo.Version}-windows&appVersionCode={AppInfo.VersionCode}&platform=windows");
        // SendAsync disposes the request; the caller owns and disposes the returned response.
        request.Headers.Authorization = new("Bearer", token); return SendAsync(request, ct);
    }
    /// <summary>
    /// The request is disposed once the response arrives, and the response is returned undisposed.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) { using (request) return await http.SendAsync(request, ct); }
    private static async Task<AccessResult> ReadConfigAsync(HttpResponseMessage response, string token, CancellationToken ct)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new(AccessState.Denied, "Acesso não autorizado. Solicite uma nova liberação no painel.", null);
        // A non-success status other than 401/403 keeps the token so a later attempt can reuse it;
        // Denied results carry no token.
        if (!response.IsSuccessStatusCode) return new(AccessState.Waiting, "Não foi possível confirmar o acesso agora. Seus dados estão salvos.", null, token);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        var server = XtreamClient.Text(root, "server");
        var username = XtreamClient.Text(root, "username");
        var password = XtreamClient.Text(root, "password");
        // A config missing any of server, username or password counts as Denied, not Waiting.
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return new(AccessState.Denied, "Este aparelho ainda não possui uma lista autorizada.", null);
        // When the normalized server's host equals this one host name, ignoring case, the server
        // is replaced with a fixed address before it goes into the Account.
        if (XtreamClient.NormalizeServer(server).Host.Equals("legacy-provider.example", StringComparison.OrdinalIgnoreCase)) server = "http://provider-dns.example";
        return new(AccessState.Ready, "Aparelho autorizado", new Account(server, username, password), token);
    }
}
