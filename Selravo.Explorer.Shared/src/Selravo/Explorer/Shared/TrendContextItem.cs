/*
 * Describes one trend context item: its reference, name, Uom, index, enabled flag and display
 * settings.
 */
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

[WireContract]
public record TrendContextItem(
    ItemReference Reference,
    string Name,
    string Uom,
    int Index,
    bool Enabled,
    TrendContextItemDisplay Display);
