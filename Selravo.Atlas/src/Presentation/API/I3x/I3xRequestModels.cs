using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// Single-item result wrapper for I3X GET responses (Namespace, ObjectType, Relationship).
/// </summary>
public sealed record I3xSingleResult<T>(bool Success, [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] T Result);

/// <summary>
/// Sync response wrapper.
/// </summary>
public sealed record I3xSyncResponse(bool Success, IReadOnlyList<I3xSyncBatch> Result, I3xErrorDetail? ResponseDetail = null);

/// <summary>
/// Bulk result wrapper for POST endpoints.
/// </summary>
public sealed record I3xBulkResult<T>(bool Success, IReadOnlyList<I3xBulkItem<T>> Results, I3xErrorDetail? Error = null);

/// <summary>
/// Bulk item with success status per elementId. Generic T preserves type info.
/// </summary>
public sealed record I3xBulkItem<T>(bool Success, string ElementId, [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] T Result, I3xErrorDetail? Error);

/// <summary>
/// Error detail for per-item failures.
/// </summary>
public sealed record I3xErrorDetail(string Title, int Status, string Detail);

/// <summary>
/// Server capabilities.
/// </summary>
public sealed record I3xServerInfo(string SpecVersion, string ServerVersion, string ServerName, I3xCapabilities Capabilities);

/// <summary>
/// Capabilities breakdown.
/// </summary>
public sealed record I3xCapabilities(I3xQueryCapabilities Query, I3xUpdateCapabilities Update, I3xSubscribeCapabilities Subscribe);

/// <summary>
/// Historical value result wrapper.
/// </summary>
public sealed record I3xHistoricalValueResult(bool IsComposition, IReadOnlyList<I3xVqt> Values);
