/*
 * Pairs the OpenID Connect plugin and its options with the SDK's shared settings type.
 */
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Selravo.Pulse.IdentityProvider.Sdk;

namespace Selravo.Pulse.IdentityProvider.OpenIDConnect;

public class Settings : IdentityProviderSettings<Plugin, Settings, OpenIdConnectOptions>;
