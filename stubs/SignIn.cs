// Stand-in for HMRC's sign-in (oauth/authorize) and for the token relay that the library calls
// (addbox, setcode, gettoken, refreshtoken). A plain stand-in for a sign-in service: it grants at
// once, with no login page, and keeps its codes, boxes and tokens in memory.
using System.Security.Cryptography;

namespace StandIn;

public class SignIn
{
    private const int ExpiresIn = 14400;

    private class Box
    {
        public required string Security;
        public string? Token;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, (string State, string Scope)> _codes = new();
    private readonly Dictionary<string, Box> _boxes = new();
    private readonly Dictionary<string, DateTime> _accessTokens = new();
    private readonly Dictionary<string, DateTime> _refreshTokens = new();

    // True for an access token that this stand-in issued and that hasn't run out.
    public bool IsCurrent(string accessToken)
    {
        lock (_lock)
            return _accessTokens.TryGetValue(accessToken, out var until) && DateTime.UtcNow < until;
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/oauth/authorize", (string? response_type, string? client_id, string? scope, string? state, string? redirect_uri) =>
        {
            if (response_type != "code" || string.IsNullOrEmpty(client_id) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(redirect_uri))
                return Results.BadRequest("response_type=code, client_id, state and redirect_uri are needed");

            string code = NewSecret();
            lock (_lock)
                _codes[code] = (state, scope ?? string.Empty);
            return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
        });

        app.MapGet("/addbox", (string? state, string? security) =>
        {
            if (string.IsNullOrEmpty(state) || string.IsNullOrEmpty(security))
                return Results.BadRequest("state and security are needed");

            lock (_lock)
                _boxes[state] = new Box { Security = security };
            return Results.Text("Box added");
        });

        app.MapGet("/setcode", (string? code, string? state) =>
        {
            lock (_lock)
            {
                if (code == null || !_codes.TryGetValue(code, out var issued) || issued.State != state || !_boxes.TryGetValue(state, out var box))
                    return Results.BadRequest("Unknown code or state");

                _codes.Remove(code);
                // HMRC's refresh tokens last 18 months from the sign-in.
                box.Token = IssuePair(DateTime.UtcNow.AddMonths(18)) + "||||" + issued.Scope;
            }
            return Results.Text("Signed in: this window can be closed");
        });

        app.MapGet("/gettoken", (string? state, string? security) =>
        {
            lock (_lock)
            {
                if (state == null || !_boxes.TryGetValue(state, out var box) || box.Security != security || box.Token == null)
                    return Results.NotFound("No token for this box");

                _boxes.Remove(state);
                return Results.Text(box.Token);
            }
        });

        app.MapGet("/refreshtoken", (string? refresh) =>
        {
            lock (_lock)
            {
                // A refresh token works once, and not after the sign-in's 18 months.
                if (refresh == null || !_refreshTokens.Remove(refresh, out var until) || until < DateTime.UtcNow)
                    return Results.BadRequest("Unknown refresh token");

                return Results.Text(IssuePair(until));
            }
        });
    }

    // Answers access||||refresh||||expiresIn||||tokenType; called under the lock.
    private string IssuePair(DateTime refreshUntil)
    {
        string access = NewSecret(), refresh = NewSecret();
        _accessTokens[access] = DateTime.UtcNow.AddSeconds(ExpiresIn);
        _refreshTokens[refresh] = refreshUntil;
        return $"{access}||||{refresh}||||{ExpiresIn}||||bearer";
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
