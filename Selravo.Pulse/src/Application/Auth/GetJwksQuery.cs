/*
 * Publishes every stored signing key as a JSON Web Key Set so token signatures can be checked,
 * tagging each key with its store id as kid, RS256 as algorithm, and signature verification as its
 * use.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Microsoft.IdentityModel.Tokens;

namespace Selravo.Pulse.Application.Auth;
public record GetJwksQuery : IQuery<JsonWebKeySet> { }

internal sealed class GetJwksQueryHandler : IQueryHandler<GetJwksQuery, JsonWebKeySet>
{
    private readonly IPulse _pulse;
    public GetJwksQueryHandler(IPulse pulse) => _pulse = pulse;
    public async Task<Result<JsonWebKeySet>> Handle(GetJwksQuery request, CancellationToken cancellationToken)
    {
        var keys = await _pulse.Keys.GetAllAsync();
        var ret = new JsonWebKeySet();
        foreach (var key in keys)
        {
            var jwk = key.GetJwk();
            // This kid matches the kid header GenerateToken writes, so a verifier can pick the key
            // that signed a token.
            jwk.Kid = key.Id;
            jwk.Alg = "RS256";
            jwk.Use = "sig";
            jwk.KeyOps.Add("verify");
            ret.Keys.Add(jwk);
        }

        return ret;
    }
}
