using System;
using System.Collections.Generic;
using Selravo.Pulse.Domain.Gage;

namespace Selravo.Pulse.Shared.Gage;

/// <summary>Gage model: handle, display name, and wire data.</summary>
public sealed record GageModelDto(string Handle, string DisplayName, GageWire Wire);

/// <summary>License state projection for gage models.</summary>
public sealed record GagePulseLicenseDto(GagePulseLicenseState State, DateTime? GraceEndsAtUtc, bool GageEntitled);

/// <summary>Catalog of gage models with the default model and optional license state.</summary>
public sealed record GageModelCatalogDto(
    IReadOnlyList<GageModelDto> Models,
    string Default,
    GagePulseLicenseDto? PulseLicense = null);
