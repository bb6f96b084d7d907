/*
 * Carries a transcript, its audio length in seconds and its processing time in milliseconds.
 */
namespace Selravo.Core.Agent.Api;

public record TranscriptionResponse(string Transcript, double AudioDurationSeconds, double ProcessingDurationMs);
