/*
 * Builds the Error values for dataset and tag operations. Each pairs a fixed code string with a
 * message naming the offending dataset, tag or time values, plus an ErrorType that ToHttpResult
 * turns into a status code.
 */
using Selravo.Core.Domain.Abstractions;


namespace Selravo.Historian.Domain.Datasets;

public static class DatasetErrors
{
    public static Error DatasetNotFound(string dataset) =>
        new(
            "Error.DatasetNotFound",
            $"The dataset '{dataset}' could not be found.",
            ErrorType.NotFound
        );

    public static Error DatasetNotCreated(string dataset) =>
        new(
            "Error.DatasetNotCreated",
            $"The dataset '{dataset}' could not be created due to an internal error.",
            ErrorType.Failure
        );

    /// <summary>
    /// Classed as Validation rather than Conflict, so ToHttpResult answers 400 instead of 409.
    /// </summary>
    public static Error DatasetAlreadyExists(string dataset) =>
       new(
           "Error.DatasetAlreadyExists",
           $"A dataset named '{dataset}' already exists. Please choose a different name.",
            ErrorType.Validation
       );

    public static Error DatasetInvalidName(string dataset) =>
       new(
           "Error.DatasetInvalidName",
           $"'{dataset}' is an invalid name. Please check for the use of disallowed special characters.",
            ErrorType.Validation
       );

    /// <summary>
    /// Start and end are formatted with the current culture's DateTime format, so the message text
    /// differs between locales.
    /// </summary>
    public static Error TimeRangeNotValid(DateTime start, DateTime end) =>
        new(
            "Error.TimeRangeNotValid",
            $"Invalid time range: start value \'{start}\' must be before end value \'{end}\'.",
           ErrorType.Validation
        );

    public static Error TagNotFound(string tag) =>
        new(
            "Error.TagNotFound",
            $"Tag \'{tag}\' could not be found.",
            ErrorType.NotFound
        );

    /// <summary>
    /// Unlike the methods above, this is a single static instance built once, and its message names
    /// no dataset.
    /// </summary>
    public static Error DatasetDeletionFailed =
        new(
            "Error.DatasetDeletionFailed",
            $"Failed to delete the dataset. An unexpected error occurred during the deletion process.",
            ErrorType.Failure
        );
}
