/*
 * Command record that carries the fields of a token request to a handler returning a
 * TokenResponseDto; Code, RedirectUri, CodeVerifier and RefreshToken may be null.
 */
using System.ComponentModel.DataAnnotations;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Auth;

namespace Selravo.Pulse.Application.Auth;

public record CreateTokenCommand(
    string GrantType,
    string Issuer,
    string ClientId,
    string ClientSecret,
    string? Code,
    string? RedirectUri,
    string? CodeVerifier,
    string? RefreshToken) : ICommand<TokenResponseDto>;
