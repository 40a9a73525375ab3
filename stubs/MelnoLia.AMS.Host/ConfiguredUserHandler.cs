// Sign-in stand-in: every request is the user that configuration names (User:Name, User:Roles
// comma-separated, User:TenantId as the tenant_id claim). No User:Name, no user.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace MelnoLia.AMS.Host;

public sealed class ConfiguredUserHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "ConfiguredUser";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var name = configuration["User:Name"];
        if (string.IsNullOrWhiteSpace(name)) return Task.FromResult(AuthenticateResult.NoResult());

        var claims = new List<Claim> { new(ClaimTypes.Name, name) };
        foreach (var role in (configuration["User:Roles"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            claims.Add(new Claim(ClaimTypes.Role, role));
        if (configuration["User:TenantId"] is { Length: > 0 } tenantId)
            claims.Add(new Claim("tenant_id", tenantId));

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
