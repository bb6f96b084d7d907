/*
 * Holds the outcome of a connector configuration preview: a success flag, a message, column names,
 * rows keyed by column, and the time taken. WillNotBind builds the failure case, with empty
 * columns and rows and the bind error added to a fixed message.
 */
using System;
using System.Collections.Generic;

namespace Selravo.Connect.Abstractions
{
    public sealed record ConnectorPreviewResult(
        bool Success,
        string Message,
        IReadOnlyList<string> Columns,
        IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows,
        TimeSpan Elapsed)
    {
        public static ConnectorPreviewResult WillNotBind(Exception bindFailure, TimeSpan elapsed)
        {
            return new ConnectorPreviewResult(
                Success: false,
                Message: $"Candidate settings will not bind. {bindFailure.Message}",
                Columns: Array.Empty<string>(),
                Rows: Array.Empty<IReadOnlyDictionary<string, object?>>(),
                Elapsed: elapsed);
        }
    }
}
