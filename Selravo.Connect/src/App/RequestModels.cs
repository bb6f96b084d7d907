/*
 * Two positional records: one holds atlas names, the other a binding path with optional JSON
 * settings.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Selravo.Connect.App;

public sealed record SetAtlasesRequest(List<string> Atlases);

public sealed record PreviewRequest(string BindingPath, JsonObject? Settings = null);
