/*
 * Connects to Xero and reads its accounting API. ConnectAsync makes a PKCE verifier, its challenge
 * and a state value, then waits on the fixed redirect address for the browser's callback and
 * checks it. It trades the code for tokens through RequestTokensAsync and stores the first
 * organisation from the connections endpoint. The settings store is the only state shared between
 * calls: IsConnected and GetAsync read the tokens, expiry and tenant saved there, and Disconnect
 * blanks them. A client id must be saved before ConnectAsync, and GetAsync refuses until a connect
 * has stored a refresh token and a tenant.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RenriRia.Core.Data;

namespace RenriRia.Core.Xero;

/// <summary>
/// The Xero connection: OAuth 2.0 authorization code with PKCE (no client secret) through the system
/// browser and a loopback listener, tokens kept in the settings store, and GETs against the accounting API.
/// </summary>
public sealed class XeroClient : IXeroApi
{
    public const string AuthorizeUrl = "https://login.xero.com/identity/connect/authorize";
    public const string TokenUrl = "https://identity.xero.com/connect/token";
    public const string ConnectionsUrl = "https://api.xero.com/connections";
    public const string ApiUrl = "https://api.xero.com/api.xro/2.0/";
    /// <summary>
    /// offline_access asks for a refresh token; IsConnected tests only for a stored refresh token,
    /// so without this scope a sign-in would never count as connected.
    /// </summary>
    public const string Scopes = "offline_access accounting.invoices.read accounting.contacts.read";

    /// <summary>Must match the redirect URI registered on the Xero app, so the port is fixed.</summary>
    public const string RedirectUri = "http://localhost:53682/callback/";

    /// <summary>
    /// Bounds the wait for the browser callback; once it passes, WaitAsync throws TimeoutException
    /// and ConnectAsync returns its timeout message.
    /// </summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly SettingsStore _settings;
    private readonly HttpClient _http;
    private readonly string _authorizeUrl, _tokenUrl, _connectionsUrl, _apiUrl;

    /// <summary>Opens the sign-in page; AppServices points it at the system browser.</summary>
    public Action<string> OpenBrowser { get; set; } = _ => { };

    /// <summary>
    /// The HttpClient is used but never disposed here, so the caller that passes it in keeps
    /// ownership of it.
    /// </summary>
    public XeroClient(SettingsStore settings, HttpClient http, string? baseUrl = null)
    {
        _settings = settings;
        _http = http;
        // A base address (e.g. a local stand-in) replaces all three hosts; the paths stay the real ones.
        _authorizeUrl = Rebase(AuthorizeUrl, baseUrl);
        _tokenUrl = Rebase(TokenUrl, baseUrl);
        _connectionsUrl = Rebase(ConnectionsUrl, baseUrl);
        _apiUrl = Rebase(ApiUrl, baseUrl);
    }

    private static string Rebase(string url, string? baseUrl)
        => string.IsNullOrWhiteSpace(baseUrl) ? url : baseUrl.TrimEnd('/') + new Uri(url).AbsolutePath;

    public string ClientId => (_settings.Get("xero_client_id", "") ?? "").Trim();

    public void SetClientId(string? clientId) => _settings.Set("xero_client_id", (clientId ?? "").Trim());

    /// <summary>
    /// Only checks that a refresh token is stored, not that it still works or that a tenant is
    /// saved; GetAsync checks the tenant itself.
    /// </summary>
    public bool IsConnected => _settings.GetSecret("xero_refresh_token").Length > 0;

    public string TenantName => _settings.Get("xero_tenant_name", "") ?? "";

    /// <summary>Signs in through the browser, exchanges the code and keeps the first tenant.</summary>
    public async Task<(bool Ok, string? Error)> ConnectAsync(CancellationToken ct = default)
    {
        var clientId = ClientId;
        if (clientId.Length == 0) return (false, "Save your Xero client id first.");

        // 32 random bytes give a 43-character verifier (44 Base64 characters less one '=' pad),
        // the shortest length PKCE allows.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The S256 challenge is base64url of the SHA-256 of the verifier's ASCII bytes; the
        // verifier goes out only in the token request, so Xero can match the two.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 random bytes, 22 characters; compared with the callback's state so that only the
        // answer to this sign-in is accepted.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // Disposed on every return path, freeing the port. Start throws when the prefix can't be
        // bound, for example when another program holds port 53682, and that becomes an error
        // result.
        using var listener = new HttpListener();
        listener.Prefixes.Add(RedirectUri);
        try { listener.Start(); }
        catch (Exception ex) { return (false, "Couldn't listen for the Xero sign-in on " + RedirectUri + ": " + ex.Message); }

        var url = _authorizeUrl + "?" + Query(new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = clientId,
            ["redirect_uri"] = RedirectUri,
            ["scope"] = Scopes,
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        });

        string? code, returnedState, error;
        try
        {
            // Only the first request that reaches the listener is read, so its query string must
            // be the redirect from Xero.
            var pending = listener.GetContextAsync();
            OpenBrowser(url);
            // A timeout throws TimeoutException; a cancellation throws OperationCanceledException,
            // which the catch filter below passes to the caller instead of turning it into a
            // message.
            var context = await pending.WaitAsync(SignInTimeout, ct).ConfigureAwait(false);
            code = context.Request.QueryString["code"];
            returnedState = context.Request.QueryString["state"];
            error = context.Request.QueryString["error"];
            // The closing page is sent before the answer is checked, so the browser shows it even
            // when the sign-in then fails.
            var page = Encoding.UTF8.GetBytes("<html><body>RenriRia: Xero sign-in finished. You can close this window.</body></html>");
            context.Response.ContentType = "text/html";
            await context.Response.OutputStream.WriteAsync(page, ct).ConfigureAwait(false);
            context.Response.Close();
        }
        catch (TimeoutException) { return (false, "The Xero sign-in wasn't finished in time."); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return (false, "Xero sign-in failed: " + ex.Message); }

        // A refusal comes with an error and no code, so it is reported first; a state other than
        // the one sent is then rejected before any code is used.
        if (!string.IsNullOrEmpty(error)) return (false, "Xero refused the sign-in: " + error);
        if (returnedState != state) return (false, "The Xero sign-in answer didn't match this request; try again.");
        if (string.IsNullOrEmpty(code)) return (false, "Xero sent no authorisation code.");

        var tokenError = await RequestTokensAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = clientId,
            ["code"] = code,
            ["redirect_uri"] = RedirectUri,
            ["code_verifier"] = verifier,
        }, ct).ConfigureAwait(false);
        if (tokenError is not null) return (false, tokenError);

        // No tenant header is sent (null) because the tenant isn't known yet; the access token is
        // the one just saved.
        var connections = await SendAsync(_connectionsUrl, null, ct).ConfigureAwait(false);
        // Only the first organisation in the list is kept; any others are ignored.
        var tenant = (connections.Data as JsonArray)?.FirstOrDefault();
        var tenantId = JsonHelp.Str(tenant, "tenantId");
        if (!connections.Ok || string.IsNullOrEmpty(tenantId))
        {
            // Clears the tokens just saved, so a login without a usable organisation doesn't leave
            // IsConnected true.
            Disconnect();
            return (false, connections.Ok ? "This Xero login has no organisation connected." : connections.Error);
        }
        _settings.Set("xero_tenant_id", tenantId);
        _settings.Set("xero_tenant_name", JsonHelp.Str(tenant, "tenantName") ?? "");
        return (true, null);
    }

    /// <summary>Forgets the tokens and the tenant; the client id stays.</summary>
    public void Disconnect()
    {
        _settings.SetSecret("xero_access_token", "");
        _settings.SetSecret("xero_refresh_token", "");
        foreach (var key in new[] { "xero_token_expires_utc", "xero_tenant_id", "xero_tenant_name" })
            _settings.Set(key, "");
    }

    public async Task<XeroResponse> GetAsync(string endpoint, IReadOnlyDictionary<string, string>? query, CancellationToken ct = default)
    {
        var tenantId = _settings.Get("xero_tenant_id", "") ?? "";
        if (!IsConnected || tenantId.Length == 0)
            return new XeroResponse { Error = "Not connected to Xero. Connect in Settings ▸ Xero." };

        // A missing or unparsable expiry becomes DateTime.MinValue, forcing a refresh.
        // RoundtripKind reads the "o" value back as UTC, so it compares like for like with UtcNow.
        var expires = DateTime.TryParse(_settings.Get("xero_token_expires_utc", ""), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var e) ? e : DateTime.MinValue;
        // Refreshes a minute early. Example: expiry 10:00:30 UTC and now 09:59:45 gives 10:00:45,
        // past the expiry, so the token is renewed first.
        if (expires <= DateTime.UtcNow.AddMinutes(1))
        {
            var refreshError = await RequestTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = ClientId,
                ["refresh_token"] = _settings.GetSecret("xero_refresh_token"),
            }, ct).ConfigureAwait(false);
            if (refreshError is not null)
                return new XeroResponse { Error = refreshError + " Reconnect in Settings ▸ Xero." };
        }

        // Example: "Invoices" with {page=1} gives ".../api.xro/2.0/Invoices?page=1"; a null query
        // adds nothing, while an empty one leaves a bare "?".
        var url = _apiUrl + endpoint + (query is null ? "" : "?" + Query(query));
        return await SendAsync(url, tenantId, ct).ConfigureAwait(false);
    }

    /// <summary>Posts to the token endpoint and saves the tokens; returns an error message or null.</summary>
    private async Task<string?> RequestTokensAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsync(_tokenUrl, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? data = null;
            // A body that isn't JSON leaves data null, so the error reports only the status code.
            try { data = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { /* non-JSON */ }
            var access = JsonHelp.Str(data, "access_token");
            // Needs both a success status and an access token; a 200 without access_token is still
            // a failure.
            if (!resp.IsSuccessStatusCode || string.IsNullOrEmpty(access))
                return $"Xero sign-in failed (HTTP {(int)resp.StatusCode}" + (JsonHelp.Str(data, "error") is { } err ? ": " + err + ")." : ").");

            // 1800 seconds is used when expires_in is missing or doesn't read as a whole number.
            var lifetime = int.TryParse(JsonHelp.Str(data, "expires_in"), out var s) ? s : 1800;
            _settings.SetSecret("xero_access_token", access);
            // The stored refresh token is replaced every time; a response without one stores "",
            // after which IsConnected is false.
            _settings.SetSecret("xero_refresh_token", JsonHelp.Str(data, "refresh_token") ?? "");
            _settings.Set("xero_token_expires_utc", DateTime.UtcNow.AddSeconds(lifetime).ToString("o"));
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "Couldn't reach Xero: " + ex.Message;
        }
    }

    private async Task<XeroResponse> SendAsync(string url, string? tenantId, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.GetSecret("xero_access_token"));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (tenantId is not null) req.Headers.Add("xero-tenant-id", tenantId);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            JsonNode? data = null;
            try { data = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { /* non-JSON */ }
            if (resp.IsSuccessStatusCode)
                return new XeroResponse { Ok = true, HttpCode = code, Data = data, Body = text };
            // Takes the first of Detail, Message and error that is present; e.g. 401 with
            // {"Detail":"TokenExpired"} gives "Xero HTTP 401: TokenExpired". Data and Body are
            // kept on failure too.
            var detail = JsonHelp.Str(data, "Detail") ?? JsonHelp.Str(data, "Message") ?? JsonHelp.Str(data, "error");
            return new XeroResponse { HttpCode = code, Data = data, Body = text, Error = $"Xero HTTP {code}" + (detail is null ? "" : ": " + detail) };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Nothing was received, so HttpCode, Data and Body stay unset and Ok is false.
            return new XeroResponse { Error = "Couldn't reach Xero: " + ex.Message };
        }
    }

    private static string Query(IReadOnlyDictionary<string, string> values)
        => string.Join("&", values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

    /// <summary>
    /// URL-safe Base64 without padding: '+' becomes '-', '/' becomes '_' and trailing '=' are
    /// dropped.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
