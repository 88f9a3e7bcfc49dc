// Stand-in for the sign-in service: see README.md.
namespace Servers;

/// <summary>Any of the sign-in bodies: {email, password}, {identifier, password} or {refreshToken}.</summary>
public sealed class Creds
{
    public string email, identifier, password, refreshToken;
}

static class Auth
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/auth/login", async (HttpRequest r, Store s) =>
        {
            var b = await Json.Body<Creds>(r);
            var u = s.Users.Find(x => !string.IsNullOrEmpty(x.email) && !string.IsNullOrEmpty(x.password)
                && string.Equals(x.email, b?.email?.Trim(), StringComparison.OrdinalIgnoreCase) && x.password == b.password);
            return u == null ? Json.Err(401, "Invalid email or password") : s.Issue(u, true);
        });

        // A student without a password signs in with any password.
        app.MapPost("/auth/student-login", async (HttpRequest r, Store s) =>
        {
            var b = await Json.Body<Creds>(r);
            var u = s.Users.Find(x => x.IsStudent && !string.IsNullOrEmpty(x.identifier) && x.identifier == b?.identifier?.Trim()
                && (string.IsNullOrEmpty(x.password) || x.password == b.password));
            return u == null ? Json.Err(401, "Invalid ID or password") : s.Issue(u, true);
        });

        app.MapPost("/auth/refresh", async (HttpRequest r, Store s) =>
        {
            var u = s.Revoke((await Json.Body<Creds>(r))?.refreshToken);
            return u == null ? Json.Err(401, "Invalid refresh token") : s.Issue(u, false);
        });

        app.MapPost("/auth/logout", async (HttpRequest r, Store s) =>
        {
            s.Revoke((await Json.Body<Creds>(r))?.refreshToken);
            return Results.Json(new { success = true });
        });

        app.MapPost("/auth/web-token", (HttpRequest r, Store s) =>
            s.Bearer(r) == null ? Json.Err(401, "Unauthorized") : Results.Json(new { webToken = Store.NewToken() }));
    }
}
