namespace Selravo.Core.Auth
{
    /// <summary>
    /// Why a token exchange failed.
    /// </summary>
    internal enum TokenExchangeFailure
    {
        /// <summary>
        /// Default value, meaning no failure was recorded.
        /// </summary>
        None,
        Rejected,
        Unexpected,
        Unreachable,
        NoTlsAnswer,
        NoPlainAnswer,
        NoAnswer
    }
}
