/*
 * Routes SQL text from wire clients using regexes and case-insensitive substring tests on the
 * trimmed statement. TryHandle checks its cases in a fixed order: numeric SELECT literals, session
 * commands, SHOW, version, current database and schema, set_config and current_setting. It then
 * returns false for a FROM that names one of TableNames, sends information_schema and pg_ reads to
 * SchemaQuery, and answers any other SELECT without FROM with one empty value. SchemaQuery also
 * takes the first rule that matches, so where two branches touch the same catalog table, the
 * narrower one must stay above the broader one. All values are returned as strings tagged with a
 * type oid.
 */
using System.Text.RegularExpressions;
using Selravo.Historian.PGWire.Protocol;
using Oids = Selravo.Historian.PGWire.Protocol.PgOids;

namespace Selravo.Historian.PGWire.Query;

/// <summary>
/// Answers Postgres metadata/boilerplate queries that clients send for every connection
/// (SELECT 1, version(), current_database(), SHOW ..., pg_catalog reads) so they never reach the
/// data engine. Returns null when the SQL should be executed as a real data query.
/// </summary>
internal static class CatalogHandler
{
    /// <summary>
    /// Compared after lower-casing the FROM target, so entries must stay lower-case. The same list
    /// supplies, in this order, the rows of the relation and table listings in SchemaQuery.
    /// </summary>
    internal static readonly string[] TableNames = ["datasets", "tags", "tag_fields", "tag_uom", "data"];

    internal static bool TryHandle(string sql, out QueryResult? result)
    {
        // Trimming lets the anchored patterns and the StartsWith/Equals checks ignore surrounding
        // whitespace. A trailing semicolon is not removed here; each pattern allows for it
        // separately.
        var s = sql.Trim();

        // SELECT 1 / SELECT 2 / ...
        var selectOne = Regex.Match(s, @"^SELECT\s+(\d+)\s*;?$", RegexOptions.IgnoreCase);
        if (selectOne.Success)
        {
            var n = selectOne.Groups[1].Value;
            // The value is sent back as the same digit string. For example, "SELECT 42" gives 42
            // typed Int4, while "SELECT 3000000000" does not fit an int and is typed Int8.
            int oid = int.TryParse(n, out _) ? Oids.Int4 : Oids.Int8;
            result = new QueryResult { Columns = { new PgColumn("?column?", oid) }, Rows = { new[] { n } } };
            return true;
        }

        // Session setup commands
        if (s.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
        {
            // Any SET is acknowledged without being stored, so later SHOW and current_setting
            // answers still come from ShowValue.
            result = new QueryResult { CommandTag = "SET" };
            return true;
        }
        if (s.Equals("BEGIN", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("COMMIT", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("ROLLBACK", StringComparison.OrdinalIgnoreCase))
        {
            // The command tag echoes the keyword upper-cased, so "rollback" becomes "ROLLBACK".
            result = new QueryResult { CommandTag = s.ToUpperInvariant() };
            return true;
        }

        if (s.StartsWith("SHOW ", StringComparison.OrdinalIgnoreCase))
        {
            // s[5..] drops the "SHOW " prefix. For example, "SHOW TimeZone;" becomes "TimeZone",
            // which ShowValue lower-cases and answers with "UTC".
            var setting = s[5..].Trim().TrimEnd(';');
            result = SingleValue("value", ShowValue(setting));
            return true;
        }

        // Matches any statement that starts with SELECT and mentions version(), whether or not it
        // has a FROM.
        if (Contains(s, "version()") && s.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
        {
            result = SingleValue("version", "PostgreSQL 16.0 (Selravo Historian)");
            return true;
        }

        // Contains is a substring test, so any occurrence of "from" in the text, even inside an
        // identifier, sends the statement past this case and the current_schema case.
        if (Contains(s, "current_database()") && !Contains(s, "FROM"))
        {
            result = SingleValue("current_database", "historian");
            return true;
        }

        if (Contains(s, "current_schema") && !Contains(s, "FROM"))
        {
            result = SingleValue("current_schema", "public");
            return true;
        }

        // Returns the second argument as the new value. For example, set_config('search_path',
        // 'public', false) yields "public". Neither quoted argument may contain a quote.
        var setConfig = Regex.Match(
            s,
            @"^SELECT\s+(?:pg_catalog\.)?set_config\s*\(\s*'[^']*'\s*,\s*'([^']*)'",
            RegexOptions.IgnoreCase);
        if (setConfig.Success)
        {
            result = SingleValue("set_config", setConfig.Groups[1].Value);
            return true;
        }

        var currentSetting = Regex.Match(
            s,
            @"^SELECT\s+(?:pg_catalog\.)?current_setting\s*\(\s*'([^']+)'",
            RegexOptions.IgnoreCase);
        if (currentSetting.Success)
        {
            // Unlisted setting names fall through ShowValue to an empty string rather than null.
            result = SingleValue("current_setting", ShowValue(currentSetting.Groups[1].Value));
            return true;
        }

        // Real data tables: not catalog, delegate to data engine
        var fromTable = Regex.Match(
            s,
            @"\bFROM\s+(?:\w+\.)?(\w+)",
            RegexOptions.IgnoreCase);
        // Checked before the pg_ test so data-table queries reach the engine even when they call
        // pg_ functions. Only the first FROM counts, and a schema prefix is skipped, so "FROM
        // public.data" yields "data".
        if (fromTable.Success && TableNames.Contains(fromTable.Groups[1].Value.ToLowerInvariant()))
        {
            result = null;
            return false;
        }

        // information_schema and pg_catalog reads (psql \d, drivers introspecting schema)
        if (Contains(s, "information_schema") ||
            Regex.IsMatch(s, @"\bpg_[a-z_]+", RegexOptions.IgnoreCase))
        {
            result = SchemaQuery(s);
            return true;
        }

        // Unknown SELECT without FROM: answer with a single null value
        if (s.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) &&
            !Regex.IsMatch(s, @"\bFROM\b", RegexOptions.IgnoreCase))
        {
            // The alias is used only when "AS name" ends the statement. "SELECT now() AS ts" gives
            // a column ts holding null, while "SELECT now()" gives column "result".
            var alias = Regex.Match(s, @"\bAS\s+(\w+)\s*;?\s*$", RegexOptions.IgnoreCase);
            result = SingleValue(alias.Success ? alias.Groups[1].Value : "result", null);
            return true;
        }

        // Anything left, such as a FROM on a table that is neither in TableNames nor a catalog, is
        // passed to the data engine.
        result = null;
        return false;
    }

    /// <summary>
    /// SHOW/current_setting values clients expect.
    /// </summary>
    private static string? ShowValue(string parameter) => parameter.ToLowerInvariant() switch
    {
        "server_version" => "16.0",
        "server_encoding" => "UTF8",
        "client_encoding" => "UTF8",
        "standard_conforming_strings" => "on",
        "datestyle" => "ISO, MDY",
        "intervalstyle" => "postgres",
        "integer_datetimes" => "on",
        "timezone" => "UTC",
        "server_version_num" => "160000",
        "search_path" => "\"$user\", public",
        "bytea_output" => "hex",
        "is_superuser" => "on",
        _ => ""
    };

    /// <summary>
    /// Every query reaching here mentions information_schema or a pg_ identifier. The first
    /// matching rule wins, and a query no rule matches gets an empty result with no columns.
    /// </summary>
    private static QueryResult SchemaQuery(string sql)
    {
        // Catalog bootstrap probes that need a typed, non-string answer to continue
        if (Contains(sql, "pg_is_in_recovery") && !(Contains(sql, "pg_user") && Contains(sql, "inrecovery")))
        {
            // The exclusion leaves the pg_user/inrecovery probe, which may also name
            // pg_is_in_recovery, to its two-column answer further down. Booleans are sent in text
            // form as "t" or "f".
            return SingleValue("pg_is_in_recovery", "f", Oids.Bool);
        }

        if (Regex.IsMatch(sql, @"^SELECT\s+COUNT\s*\(", RegexOptions.IgnoreCase))
        {
            // Any COUNT( over the catalog answers 0, whatever is being counted.
            var countResult = new QueryResult { Columns = { new PgColumn("count", Oids.Int8) } };
            countResult.Rows.Add(new[] { "0" });
            return countResult;
        }

        // Table listing: relations from pg_class with their relkind
        if (Contains(sql, "pg_class") &&
            Contains(sql, "relkind") &&
            Contains(sql, "pg_get_userbyid") &&
            !Contains(sql, "triggercount") &&
            !Contains(sql, "AS schema"))
        {
            // The triggercount and "AS schema" exclusions leave those pg_class shapes to their own
            // branches below. Each TableNames entry is listed as a table owned by historian.
            var relations = new QueryResult
            {
                Columns = { new PgColumn("Schema", Oids.Text), new PgColumn("Name", Oids.Text), new PgColumn("Type", Oids.Text), new PgColumn("Owner", Oids.Text) }
            };
            foreach (var name in TableNames)
            {
                relations.Rows.Add(new[] { "public", name, "table", "historian" });
            }

            return relations;
        }

        // Database introspection: a single historian database
        if (Contains(sql, "pg_database") && Contains(sql, "spcname"))
        {
            var databases = new QueryResult
            {
                Columns =
                {
                    new PgColumn("did", Oids.Int4), new PgColumn("name", Oids.Text), new PgColumn("spcname", Oids.Text),
                    new PgColumn("datallowconn", Oids.Bool), new PgColumn("is_template", Oids.Bool),
                    new PgColumn("cancreate", Oids.Bool), new PgColumn("owner", Oids.Int4), new PgColumn("description", Oids.Text)
                }
            };
            // The final null fills the description column.
            databases.Rows.Add(new[] { "16384", "historian", "pg_default", "t", "f", "t", "10", null });
            return databases;
        }

        if (Contains(sql, "pg_database"))
        {
            var databases = new QueryResult
            {
                Columns =
                {
                    new PgColumn("did", Oids.Int4), new PgColumn("datname", Oids.Text), new PgColumn("datallowconn", Oids.Bool),
                    new PgColumn("serverencoding", Oids.Text), new PgColumn("cancreate", Oids.Bool), new PgColumn("datistemplate", Oids.Bool),
                    new PgColumn("oid", Oids.Int4), new PgColumn("encoding", Oids.Text), new PgColumn("connection_limit", Oids.Int4),
                    new PgColumn("dba", Oids.Int4)
                }
            };
            databases.Rows.Add(new[] { "16384", "historian", "t", "UTF8", "t", "f", "16384", "UTF8", "-1", "10" });
            return databases;
        }

        // Reached only for queries the pg_is_in_recovery branch above passed over.
        if (Contains(sql, "pg_user") && Contains(sql, "inrecovery"))
        {
            var replication = new QueryResult
            {
                Columns = { new PgColumn("inrecovery", Oids.Bool), new PgColumn("isreplaypaused", Oids.Bool) }
            };
            replication.Rows.Add(new[] { "f", "f" });
            return replication;
        }

        if (Contains(sql, "pg_roles") && Contains(sql, "can_create_role"))
        {
            var roles = new QueryResult
            {
                Columns =
                {
                    new PgColumn("id", Oids.Int4), new PgColumn("name", Oids.Text), new PgColumn("is_superuser", Oids.Bool),
                    new PgColumn("can_create_role", Oids.Bool), new PgColumn("can_create_db", Oids.Bool), new PgColumn("can_signal_backend", Oids.Bool)
                }
            };
            roles.Rows.Add(new[] { "10", "historian", "t", "t", "t", "t" });
            return roles;
        }

        // Catches role and user queries the can_create_role branch did not match, and answers with
        // the same single historian role.
        if (Contains(sql, "pg_roles") || Contains(sql, "pg_user"))
        {
            var roles = new QueryResult
            {
                Columns = { new PgColumn("oid", Oids.Int4), new PgColumn("rolname", Oids.Text), new PgColumn("rolsuper", Oids.Bool), new PgColumn("rolinherit", Oids.Bool), new PgColumn("rolcreated", Oids.Bool) }
            };
            roles.Rows.Add(new[] { "10", "historian", "t", "t", "t" });
            return roles;
        }

        if (Contains(sql, "pg_namespace") && Contains(sql, "is_catalog"))
        {
            // Namespace flags: a single non-system schema
            var namespaces = new QueryResult
            {
                Columns = { new PgColumn("schema_name", Oids.Text), new PgColumn("is_catalog", Oids.Bool), new PgColumn("db_support", Oids.Bool) }
            };
            namespaces.Rows.Add(new[] { "public", "f", "t" });
            return namespaces;
        }

        if (Contains(sql, "pg_namespace") && Contains(sql, "can_create"))
        {
            var namespaces = new QueryResult
            {
                Columns = { new PgColumn("oid", Oids.Int4), new PgColumn("name", Oids.Text), new PgColumn("can_create", Oids.Bool), new PgColumn("has_usage", Oids.Bool), new PgColumn("description", Oids.Text) }
            };
            namespaces.Rows.Add(new[] { "2200", "public", "t", "t", null });
            return namespaces;
        }

        // The most general namespace answer, reached only when neither is_catalog nor can_create
        // appears. It reports the same oid 2200 as the branch above.
        if (Contains(sql, "pg_namespace"))
        {
            var namespaces = new QueryResult
            {
                Columns = { new PgColumn("oid", Oids.Int4), new PgColumn("nspname", Oids.Text) }
            };
            namespaces.Rows.Add(new[] { "2200", "public" });
            return namespaces;
        }

        // Receives the pg_class queries with "AS schema" that the first relation listing excluded.
        if (Contains(sql, "pg_class") && Contains(sql, "AS schema") && Contains(sql, "AS table"))
        {
            // Relation name for a given oid
            var oidMatch = Regex.Match(sql, @"rel\.oid\s*=\s*(\d+)::oid", RegexOptions.IgnoreCase);
            // These oids must match the ones in the trigger-count discovery rows below. For
            // example, "rel.oid = 24003::oid" yields tag_fields, while an unknown or missing oid
            // yields the two columns with no rows.
            string? tableName = oidMatch.Success
                ? oidMatch.Groups[1].Value switch
                {
                    "24001" => "datasets",
                    "24002" => "tags",
                    "24003" => "tag_fields",
                    "24004" => "tag_uom",
                    "24005" => "data",
                    _ => null
                }
                : null;
            var owner = new QueryResult
            {
                Columns = { new PgColumn("schema", Oids.Text), new PgColumn("table", Oids.Text) }
            };
            if (tableName is not null)
            {
                owner.Rows.Add(new[] { "public", tableName });
            }

            return owner;
        }

        // Table discovery: relations (pg_class) with constant flag columns
        if (Contains(sql, "pg_class") && Contains(sql, "relkind") && Contains(sql, "triggercount"))
        {
            // Reports each table with its oid from the map above, zero trigger and inheritance
            // counts, and a description.
            var relations = new QueryResult
            {
                Columns =
                {
                    new PgColumn("oid", Oids.Int4), new PgColumn("name", Oids.Text), new PgColumn("triggercount", Oids.Int8),
                    new PgColumn("has_enable_triggers", Oids.Int8), new PgColumn("is_partitioned", Oids.Bool),
                    new PgColumn("is_inherits", Oids.Int8), new PgColumn("is_inherited", Oids.Int8), new PgColumn("description", Oids.Text)
                }
            };
            relations.Rows.Add(new[] { "24001", "datasets", "0", "0", "f", "0", "0", "All historian datasets" });
            relations.Rows.Add(new[] { "24002", "tags", "0", "0", "f", "0", "0", "All tags across datasets" });
            relations.Rows.Add(new[] { "24003", "tag_fields", "0", "0", "f", "0", "0", "Tag metadata fields (key/value)" });
            relations.Rows.Add(new[] { "24004", "tag_uom", "0", "0", "f", "0", "0", "Tag units of measure" });
            relations.Rows.Add(new[] { "24005", "data", "0", "0", "f", "0", "0", "Time-series TVQ data" });
            return relations;
        }

        // Here the tables are typed VIEW, while the relation listing above calls them "table".
        if (Contains(sql, "pg_tables") || Contains(sql, "information_schema.tables"))
        {
            var tables = new QueryResult
            {
                Columns = { new PgColumn("table_schema", Oids.Text), new PgColumn("table_name", Oids.Text), new PgColumn("table_type", Oids.Text) }
            };
            foreach (var name in TableNames)
            {
                tables.Rows.Add(new[] { "public", name, "VIEW" });
            }
            return tables;
        }

        if (Contains(sql, "information_schema.columns"))
        {
            // Any WHERE clause is ignored: every column of every table in ColumnSchema is
            // returned.
            var columns = new QueryResult
            {
                Columns = { new PgColumn("table_name", Oids.Text), new PgColumn("column_name", Oids.Text), new PgColumn("data_type", Oids.Text) }
            };
            foreach (var (table, column, type) in ColumnSchema())
            {
                columns.Rows.Add(new[] { table, column, type });
            }
            return columns;
        }

        // psql meta-command dependencies we don't emulate: a single null value
        if (Contains(sql, "pg_replication_slots") || Contains(sql, "pg_extension") ||
            Contains(sql, "bdr"))
        {
            // Matched by substring, so "bdr" anywhere in the text, even inside another word,
            // selects this answer.
            return SingleValue("type", null);
        }

        // Generic reads of system functions
        if (!Contains(sql, "FROM") && sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
        {
            // Covers pg_ function calls without FROM, which TryHandle routes here before its own
            // no-FROM fallback. For example, "SELECT pg_backend_pid()" gives column "result"
            // holding null.
            var alias = Regex.Match(sql, @"\bAS\s+(\w+)\s*;?\s*$", RegexOptions.IgnoreCase);
            var column = alias.Success ? alias.Groups[1].Value : "result";
            return SingleValue(column, null);
        }

        // Reached only for pg_type queries that contain FROM, since the no-FROM case above returns
        // first. The rows use PostgreSQL's standard oids for these six types.
        if (Contains(sql, "pg_type"))
        {
            var types = new QueryResult
            {
                Columns = { new PgColumn("oid", Oids.Int4), new PgColumn("typname", Oids.Text), new PgColumn("typtype", Oids.Text), new PgColumn("typlen", Oids.Int4) }
            };
            types.Rows.Add(new[] { "16", "bool", "b", "1" });
            types.Rows.Add(new[] { "23", "int4", "b", "4" });
            types.Rows.Add(new[] { "20", "int8", "b", "8" });
            types.Rows.Add(new[] { "25", "text", "b", "-1" });
            types.Rows.Add(new[] { "701", "float8", "b", "8" });
            types.Rows.Add(new[] { "1184", "timestamptz", "b", "8" });
            return types;
        }

        // Columns and Rows are both empty, so the client sees a result with no columns.
        return new QueryResult();
    }

    /// <summary>
    /// Column metadata for the historian-shaped virtual tables.
    /// </summary>
    private static IEnumerable<(string Table, string Column, string Type)> ColumnSchema() => new[]
    {
        ("datasets", "name", "text"),
        ("datasets", "size_gb", "double precision"),
        ("datasets", "tag_count", "bigint"),
        ("datasets", "age_days", "double precision"),
        ("tags", "dataset", "text"),
        ("tags", "name", "text"),
        ("tags", "description", "text"),
        ("tags", "data_type", "text"),
        ("tags", "tag_type", "text"),
        ("tag_fields", "dataset", "text"),
        ("tag_fields", "tag", "text"),
        ("tag_fields", "key", "text"),
        ("tag_fields", "value", "text"),
        ("tag_uom", "dataset", "text"),
        ("tag_uom", "tag", "text"),
        ("tag_uom", "key", "integer"),
        ("tag_uom", "unit", "text"),
        ("data", "dataset", "text"),
        ("data", "tag", "text"),
        ("data", "timestamp", "timestamp with time zone"),
        ("data", "value", "double precision"),
        ("data", "quality", "integer"),
    };

    /// <summary>
    /// Builds one column and one row. The type defaults to text, so callers pass an oid only for
    /// bool or numeric answers.
    /// </summary>
    private static QueryResult SingleValue(string column, string? value, int oid = Oids.Text)
    {
        var result = new QueryResult { Columns = { new PgColumn(column, oid) } };
        result.Rows.Add(new[] { value });
        return result;
    }

    /// <summary>
    /// A case-insensitive substring test, so a keyword also matches inside longer identifiers.
    /// </summary>
    private static bool Contains(string source, string value) =>
        source.Contains(value, StringComparison.OrdinalIgnoreCase);
}
