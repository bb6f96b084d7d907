namespace Selravo.Historian.PGWire.Protocol;

// One RowDescription field: the column name and its type OID (see PgOids).
internal sealed record PgColumn(string Name, int Oid);
