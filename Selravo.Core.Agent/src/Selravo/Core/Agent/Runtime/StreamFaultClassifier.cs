using System;
using System.Text.Json;
using System.Threading;

using SelravoCoreAgentApi = Selravo.Core.Agent.Api;

namespace Selravo.Core.Agent.Runtime;

/// <summary>
/// Maps a fault-path exception from the SSE send pipeline to an honest classification (#752):
/// whether the producing task survives or fails, the dotted wire category, and the user-facing
/// message. The safety net previously treated every unexpected exception as a client
/// disconnect - cancelling the very task it was supposed to protect and mislabelling a rogue
/// client's module error as "client_disconnect". Credential-boundary errors map to the
/// pre-existing #571 categories so external consumers write one timeline vocabulary.
/// </summary>
internal static class StreamFaultClassifier
{
    internal enum Outcome
    {
        ClientAbort,
        InternalFault
    }

    internal readonly record struct Classification(Outcome Outcome, string Category, string Message);

    // Credential-boundary failures that mean the model/transport stack broke, not that
    // the client went away - must not cancel the producer or count as a disconnect.
    internal static Classification Classify(Exception ex, CancellationToken callerToken)
    {
        // Cancellation counts as a client abort only when the caller's own token fired; any other
        // cancellation, such as a run timeout token, is a fault.
        if (ex is OperationCanceledException && callerToken.IsCancellationRequested)
        {
            return new Classification(Outcome.ClientAbort, "cancelled", "Client disconnected.");
        }

        if (ex is OperationCanceledException)
        {
            return new Classification(Outcome.InternalFault, "timeout", "The agent run timed out.");
        }

        (string category, string message, int? _) = ChatStreamError.Map(ex);
        if (category == "model_not_allowed")
        {
            return new Classification(Outcome.InternalFault, category, message);
        }

        return new Classification(
            Outcome.InternalFault,
            "llm_failure",
            "The agent run failed: " + ex.Message);
    }

    internal static string BuildErrorEvent(Classification classification, string threadId)
    {
        return JsonSerializer.Serialize(new
        {
            type = "error",
            error = classification.Category,
            message = classification.Message,
            threadId,
        });
    }
}
