/*
 * Defines value records for tag metadata and timestamped samples, each sample carrying an untyped
 * value, its data type name and a two-member quality enum.
 */
using System;

namespace Selravo.Connect.Aveva.Historian;

internal readonly record struct AvevaTag(string Name, string Description, string Unit);

internal enum AvevaQuality
{
    Bad = 0,
    Good = 192
}

internal readonly record struct AvevaTvq(DateTime TimestampUtc, object? Value, string DataType, AvevaQuality Quality);
