namespace Selravo.Portal.Shared.PulseIdentity;

/// <summary>
/// The closed set of reasons an identity-carrying request can be refused with -- the value of the
/// <see cref="PulseIdentityRefusalDto"/> and the only strings this end will recognise on a refused
/// hub handshake.
/// </summary>
public static class PulseIdentityRefusalReasons
{
   /// <summary>The presented key does not match the serial the token claims.</summary>
   public const string KeyMismatch = "key_mismatch";

   /// <summary>
   /// The token's time claims fail against the verifier's clock: expired, not yet valid, beyond the
   /// lifetime cap, or missing.
   /// </summary>
   public const string TokenTime = "token_time";

   /// <summary>No signed identity was presented.</summary>
   public const string Unsigned = "unsigned";

   /// <summary>The verifying component is not among what the identity's key is declared for.</summary>
   public const string ComponentNotDeclared = "component_not_declared";

   /// <summary>A component-scoped declaration was refused.</summary>
   public const string DeclarationRefused = "declaration_refused";

   /// <summary>Every reason this end of the contract knows -- what a refused hub handshake is checked against.</summary>
   public static bool IsKnown(string reason)
      => reason is KeyMismatch or TokenTime or Unsigned or ComponentNotDeclared or DeclarationRefused;

   /// <summary>
   /// The reasons that are per-component: a refusal with one of these concerns a single component,
   /// not the key itself. Any other reason (<see cref="KeyMismatch"/>, <see cref="TokenTime"/>,
   /// <see cref="Unsigned"/>) refuses the whole key.
   /// </summary>
   public static bool IsComponentScoped(string reason)
      => reason is ComponentNotDeclared or DeclarationRefused;
}
