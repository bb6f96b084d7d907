using System.Linq;

namespace Selravo.Core.Plugins.Abstractions;

/// <summary>
/// A TLS trust rejection, recognised by the exceptions a layer actually
/// surfaced, each asked directly while walking the exception chain.
///
/// <para>What a layer surfaces is not one thing. The managed stack converts to
/// <see cref="System.Security.Authentication.AuthenticationException"/>; the
/// same refusal in native code surfaces as a
/// <see cref="System.ComponentModel.Win32Exception"/> carrying an error code, or
/// as some other type with the reason in its <i>message</i> alone.</para>
///
/// <para>The phrases are only that native message; there is no structured error
/// to match. They are a fallback for the case the types miss, and match exact
/// certificate and handshake error text rather than the generic word
/// "certificate", so an unrelated fault does not masquerade as a rejection.</para>
/// </summary>
public static class TlsRejection
{
    /// <summary>The native refusals: handshake and certificate-trust error
    /// codes.</summary>
    private static readonly HashSet<int> RejectionCodes =
    [
        unchecked((int)0x80090325), // SEC_E_UNTRUSTED_ROOT
        unchecked((int)0x80090322), // SEC_E_WRONG_PRINCIPAL
        unchecked((int)0x80090327), // SEC_E_CERT_UNKNOWN
        unchecked((int)0x80090328), // SEC_E_CERT_EXPIRED
        unchecked((int)0x80090326), // SEC_E_ILLEGAL_MESSAGE
        unchecked((int)0x80090331), // SEC_E_ALGORITHM_MISMATCH
        unchecked((int)0x80090302), // SEC_E_UNSUPPORTED_FUNCTION
        unchecked((int)0x800B0109), // CERT_E_UNTRUSTEDROOT
        unchecked((int)0x800B010F), // CERT_E_CN_NO_MATCH
        unchecked((int)0x800B0101), // CERT_E_EXPIRED
        unchecked((int)0x800B010A), // CERT_E_CHAINING
    ];

    /// <summary>
    /// Message text of refusals that carry neither a recognised type nor a code.
    /// </summary>
    private static readonly string[] Phrases =
    [
        "certificate chain was issued by an authority that is not trusted",
        "remote certificate is invalid",
        "remote certificate was rejected",
    ];

    /// <summary>
    /// The exception in the chain that is a TLS trust refusal — the one to
    /// classify, report and log by. Null when there is none.
    /// </summary>
    public static Exception? Find(Exception exception)
        => ExceptionChain.Walk(exception).FirstOrDefault(Matches);

    /// <summary>Whether the chain holds a TLS trust refusal.</summary>
    public static bool IsIn(Exception exception) => Find(exception) is not null;

    /// <summary>
    /// What to tell the operator once a rejection is known to be in the chain.
    /// The refusal is named in addition only when it adds something the chain's
    /// own message does not already contain.
    /// </summary>
    public static string Describe(Exception exception, Exception rejection)
    {
        // The operator text starts from the whole chain's description, so the outer context stays
        // first and the refusal is only appended.
        var message = PluginFailure.Describe(exception);
        // Cleaning before the comparison matters: the containment test below runs on cleaned text,
        // and an empty cleaned message never adds a parenthetical.
        var detail = PluginFailure.Clean(rejection.Message);
        return detail.Length > 0 && !message.Contains(detail,
            StringComparison.OrdinalIgnoreCase)
            ? $"{message} ({rejection.GetType().Name}: {detail})"
            : message;
    }

    /// <summary>
    /// Order runs from most to least structured: type, then native code, then message phrases, so a
    /// typed or coded refusal is recognised even when its text is localised or reworded.
    /// </summary>
    private static bool Matches(Exception exception)
    {
        // The managed framework reports a refusal as its own type.
        if (exception is System.Security.Authentication.AuthenticationException)
            return true;

        // Native refusals carry their cause in a Win32 / hresult error code.
        if (exception is System.ComponentModel.Win32Exception native
            && RejectionCodes.Contains(native.NativeErrorCode))
            return true;

        // Anything else below that the code does not cover.
        return Phrases.Any(p => exception.Message.Contains(p,
            StringComparison.OrdinalIgnoreCase));
    }
}
