/*
 * Outcome categories for a write; None is the zero default.
 */
namespace Selravo.Bridge.Api;

public enum WriteFailureKind
{
    None,
    NotFound,
    Conflict,
    Invalid,
}
