/*
 * Turns a map of compound type descriptors, keyed by URI, into C# source parsed as Roslyn syntax
 * trees. It builds one readonly record struct per compound and one static coercion class, all in
 * the CompiledCompounds namespace. BuildTypeNameMap runs first, and its URI-to-name map is shared
 * by every emitter, so struct names, field types and the generated To/ToListOf method names agree.
 * A failure while building one source is recorded as an error keyed by URI, or by the coercion
 * class name, and generation continues. The result holds the trees, the name map and the errors.
 */
namespace Selravo.Atlas.Infrastructure.Compilation;

using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;


public static class CompoundCodeGen
{
    /// <summary>
    /// Both the struct sources and the coercion source declare this namespace, so the coercion
    /// methods can name the structs without qualification.
    /// </summary>
    internal const string CompoundNamespace = "CompiledCompounds";

    internal const string CoercionClassName = "CompoundCoercion";


    public static CompoundCodegenResult Generate(
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes)
    {
        // With no compounds nothing is emitted, not even the coercion class.
        if (compoundTypes.Count == 0)
        {
            return new CompoundCodegenResult(
                Array.Empty<SyntaxTree>(),
                new Dictionary<string, string>(StringComparer.Ordinal),
                Array.Empty<CompoundCompilationError>());
        }

        IReadOnlyDictionary<string, string> typeNames = BuildTypeNameMap(compoundTypes);

        var errors = new List<CompoundCompilationError>();
        // The extra slot is for the single coercion-class tree added after the loop.
        var trees = new List<SyntaxTree>(compoundTypes.Count + 1);

        foreach ((string uri, CompoundTypeDescriptor descriptor) in compoundTypes)
        {
            // An exception for one compound is recorded against its URI, and the remaining
            // compounds are still emitted.
            try
            {
                string source = BuildRecordStructSource(descriptor, typeNames);
                trees.Add(CSharpSyntaxTree.ParseText(source));
            }
            catch (Exception ex)
            {
                errors.Add(new CompoundCompilationError(uri, new[] { ex.Message }));
            }
        }


        // The coercion class covers every compound in the input, including any whose struct source
        // failed above.
        try
        {
            string coercionSource = BuildCoercionSource(compoundTypes, typeNames);
            trees.Add(CSharpSyntaxTree.ParseText(coercionSource));
        }
        catch (Exception ex)
        {
            errors.Add(new CompoundCompilationError(CoercionClassName, new[] { ex.Message }));
        }

        return new CompoundCodegenResult(trees, typeNames, errors);
    }

    internal static IReadOnlyDictionary<string, string> BuildTypeNameMap(
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes)
    {
        var localNameTally = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (string uri in compoundTypes.Keys)
        {
            string localName = SanitiseIdentifier(LocalName(uri));
            if (!localNameTally.TryGetValue(localName, out List<string>? bucket))
            {
                localNameTally[localName] = bucket = new List<string>();
            }
            bucket.Add(uri);
        }

        var result = new Dictionary<string, string>(compoundTypes.Count, StringComparer.Ordinal);
        foreach ((string localName, List<string> uris) in localNameTally)
        {
            if (uris.Count == 1)
            {
                result[uris[0]] = localName;
                continue;
            }
            foreach (string uri in uris)
            {
                result[uri] = SanitiseIdentifier(uri);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the text after the last ':', '/' or '#', or the whole string if none occurs.
    /// "urn:x:Temp" gives "Temp"; a URI ending in a separator gives "", which SanitiseIdentifier
    /// then turns into "_".
    /// </summary>
    internal static string LocalName(string uri)
    {
        int cut = -1;
        for (int i = uri.Length - 1; i >= 0; i--)
        {
            char c = uri[i];
            if (c == ':' || c == '/' || c == '#')
            {
                cut = i;
                break;
            }
        }
        return cut < 0 ? uri : uri[(cut + 1)..];
    }

    /// <summary>
    /// Replaces every character outside ASCII letters and digits with '_' (non-ASCII letters
    /// included) and prefixes '_' when the result starts with a digit, so "3d-point" becomes
    /// "_3d_point". Keywords are left alone; callers handle them.
    /// </summary>
    internal static string SanitiseIdentifier(string text)
    {
        if (string.IsNullOrEmpty(text)) return "_";
        string sanitised = Regex.Replace(text, @"[^a-zA-Z0-9]", "_");
        if (char.IsDigit(sanitised[0])) sanitised = "_" + sanitised;
        return sanitised;
    }

    /// <summary>
    /// The C# identifier of each field, in field order: its sanitised name, with a "_2", "_3", ...
    /// suffix where an earlier field of the same compound already took that identifier.
    /// </summary>
    internal static string[] FieldIdentifiers(CompoundTypeDescriptor descriptor)
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var identifiers = new string[descriptor.Fields.Length];
        for (int i = 0; i < identifiers.Length; i++)
        {
            string baseName = SanitiseIdentifier(descriptor.Fields[i].Name);
            identifiers[i] = baseName;
            // Tries suffixes _2, _3, … until the set accepts the name. Fields "a-b", "a_b",
            // "a_b_2" yield "a_b", "a_b_2", "a_b_2_2".
            for (int n = 2; !taken.Add(identifiers[i]); n++) identifiers[i] = baseName + "_" + n;
        }
        return identifiers;
    }

    /// <summary>
    /// Resolution order: an XSD type with a public CLR mapping wins, then the nested compound's
    /// URI, then a TypeUri that names another compound; anything else becomes "object".
    /// </summary>
    internal static string ClrTypeNameForField(
        CompoundFieldDescriptor field,
        IReadOnlyDictionary<string, string> typeNames)
    {

        Type? clr = XsdTypes.GetPublicClrType(field.TypeUri);
        if (clr != null) return FormatClrTypeName(clr);


        if (field.NestedCompound != null && typeNames.TryGetValue(field.NestedCompound.Uri, out string? nestedName))
            return nestedName;

        if (!string.IsNullOrEmpty(field.TypeUri) && typeNames.TryGetValue(field.TypeUri, out string? otherCompound))
            return otherCompound;
        return "object";
    }

    /// <summary>
    /// Repeats the two compound lookups of ClrTypeNameForField. A hit tells the emitters to call
    /// the generated To{Name} method for that field instead of Coerce&lt;T&gt;.
    /// </summary>
    private static bool TryGetCompoundName(
        CompoundFieldDescriptor field,
        IReadOnlyDictionary<string, string> typeNames,
        out string? name)
    {
        if (field.NestedCompound != null && typeNames.TryGetValue(field.NestedCompound.Uri, out name))
            return true;
        name = null;
        return !string.IsNullOrEmpty(field.TypeUri) && typeNames.TryGetValue(field.TypeUri, out name);
    }

    /// <summary>
    /// Common primitives use their keywords. DateTime and every other type are written with
    /// global:: so that a generated compound sharing a simple name, such as one named "DateTime",
    /// cannot capture the reference inside CompiledCompounds.
    /// </summary>
    private static string FormatClrTypeName(Type t)
    {
        if (t == typeof(string)) return "string";
        if (t == typeof(double)) return "double";
        if (t == typeof(float)) return "float";
        if (t == typeof(int)) return "int";
        if (t == typeof(long)) return "long";
        if (t == typeof(bool)) return "bool";
        if (t == typeof(DateTime)) return "global::System.DateTime";
        if (t == typeof(object)) return "object";

        return "global::" + t.FullName;
    }

    private static string BuildRecordStructSource(
        CompoundTypeDescriptor descriptor,
        IReadOnlyDictionary<string, string> typeNames)
    {
        // The lookup uses descriptor.Uri rather than the dictionary key; if the two differ it
        // throws KeyNotFoundException, which Generate records as an error.
        string typeName = typeNames[descriptor.Uri];
        var sb = new StringBuilder();
        sb.AppendLine("using System;");
        sb.AppendLine("using System.Collections.Generic;");
        sb.AppendLine();
        sb.Append("namespace ").Append(CompoundNamespace).AppendLine(";");
        sb.AppendLine();

        if (descriptor.Fields.Length == 0)
        {

            // A compound with no fields still gets a type, with an empty positional parameter
            // list, so the coercion methods that mention it compile.
            sb.Append("public readonly record struct ").Append(typeName).AppendLine("();");
            return sb.ToString();
        }

        // Positional parameters follow descriptor field order. The generated coercion methods call
        // this constructor positionally, so both must iterate Fields in the same order. Example:
        // fields x (double) and class (string) give "Point(double x, string @class);".
        sb.Append("public readonly record struct ").Append(typeName).AppendLine("(");
        string[] fieldNames = FieldIdentifiers(descriptor);
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            CompoundFieldDescriptor field = descriptor.Fields[i];
            string fieldType = ClrTypeNameForField(field, typeNames);
            string fieldName = fieldNames[i];
            // A field named like a C# keyword is declared verbatim; its property keeps the bare name.
            sb.Append("    ").Append(fieldType).Append(' ')
                .Append(SyntaxFacts.GetKeywordKind(fieldName) == SyntaxKind.None ? "" : "@").Append(fieldName);
            if (i < descriptor.Fields.Length - 1)
            {
                sb.AppendLine(",");
            }
            else
            {
                sb.AppendLine(");");
            }
        }
        return sb.ToString();
    }

    private static string BuildCoercionSource(
        IReadOnlyDictionary<string, CompoundTypeDescriptor> compoundTypes,
        IReadOnlyDictionary<string, string> typeNames)
    {
        var sb = new StringBuilder();
        sb.AppendLine("using System;");
        sb.AppendLine("using System.Collections;");
        sb.AppendLine("using System.Collections.Generic;");
        // The generated code uses CompoundValue from this namespace, so its compilation must
        // reference the assembly that defines that type.
        sb.AppendLine("using Selravo.Atlas.Shared.Model;");
        sb.AppendLine();
        sb.Append("namespace ").Append(CompoundNamespace).AppendLine(";");
        sb.AppendLine();
        sb.Append("public static class ").AppendLine(CoercionClassName);
        sb.AppendLine("{");


        // Emitted helper: null gives default, a value already of type T passes through, and
        // anything else goes through Convert.ChangeType with any failure turned into default. So
        // Coerce<int>("42") is 42 and Coerce<int>("abc") is 0.
        sb.AppendLine("    internal static T Coerce<T>(object? value)");
        sb.AppendLine("    {");
        sb.AppendLine("        if (value is null) return default!;");
        sb.AppendLine("        if (value is T t) return t;");
        sb.AppendLine("        try { return (T)Convert.ChangeType(value, typeof(T)); }");
        sb.AppendLine("        catch { return default!; }");
        sb.AppendLine("    }");
        sb.AppendLine();

        foreach ((string uri, CompoundTypeDescriptor descriptor) in compoundTypes)
        {
            string typeName = typeNames[uri];
            EmitCoercionMethod(sb, typeName, descriptor, typeNames);
            sb.AppendLine();
            EmitListCoercionMethod(sb, typeName);
            sb.AppendLine();
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Emits ToListOf{Name}. An existing IReadOnlyList of the struct is returned as is, any other
    /// IEnumerable is converted element by element through To{Name}, and null or any other value
    /// yields an empty array.
    /// </summary>
    private static void EmitListCoercionMethod(StringBuilder sb, string typeName)
    {
        sb.Append("    public static IReadOnlyList<").Append(typeName).Append("> ToListOf").Append(typeName).AppendLine("(object? value)");
        sb.AppendLine("    {");
        sb.Append("        if (value is IReadOnlyList<").Append(typeName).AppendLine("> already) return already;");
        // This check must follow the IReadOnlyList check, or existing lists would be copied
        // needlessly.
        sb.AppendLine("        if (value is System.Collections.IEnumerable seq)");
        sb.AppendLine("        {");
        sb.Append("            var list = new List<").Append(typeName).AppendLine(">();");
        sb.AppendLine("            foreach (var item in seq)");
        sb.Append("                list.Add(To").Append(typeName).AppendLine("(item));");
        sb.AppendLine("            return list;");
        sb.AppendLine("        }");
        sb.Append("        return System.Array.Empty<").Append(typeName).AppendLine(">();");
        sb.AppendLine("    }");
    }

    /// <summary>
    /// Emits To{Name}, which tries each source in order: null, a value already of the struct type,
    /// a CompoundValue, an IDictionary&lt;string, object?&gt;, then a non-generic IDictionary, and
    /// returns default otherwise. Each branch reads fields by their raw descriptor name, not the
    /// sanitised identifier, and passes them positionally.
    /// </summary>
    private static void EmitCoercionMethod(
        StringBuilder sb,
        string typeName,
        CompoundTypeDescriptor descriptor,
        IReadOnlyDictionary<string, string> typeNames)
    {
        sb.Append("    public static ").Append(typeName).Append(" To").Append(typeName).AppendLine("(object? value)");
        sb.AppendLine("    {");

        if (descriptor.Fields.Length == 0)
        {

            // With no fields there is nothing to read, so only the pass-through case differs from
            // default.
            sb.Append("        return value is ").Append(typeName).AppendLine(" already ? already : default;");
            sb.AppendLine("    }");
            return;
        }

        sb.AppendLine("        if (value is null) return default;");
        sb.Append("        if (value is ").Append(typeName).AppendLine(" already) return already;");
        sb.AppendLine();


        sb.AppendLine("        if (value is CompoundValue cv)");
        sb.AppendLine("        {");
        sb.Append("            return new ").Append(typeName).AppendLine("(");
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            EmitFieldFromCompoundValue(sb, descriptor.Fields[i], typeNames, isLast: i == descriptor.Fields.Length - 1);
        }
        sb.AppendLine("        }");
        sb.AppendLine();


        // Matches only dictionaries typed exactly as string to object?. A Dictionary<string,
        // string> skips this branch and reaches the non-generic IDictionary branch, because
        // Dictionary<,> also implements IDictionary.
        sb.AppendLine("        if (value is IDictionary<string, object?> d)");
        sb.AppendLine("        {");
        sb.Append("            return new ").Append(typeName).AppendLine("(");
        // The identifiers are used here only to name the out variables of TryGetValue.
        string[] fieldNames = FieldIdentifiers(descriptor);
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            EmitFieldFromGenericDictionary(sb, descriptor.Fields[i], fieldNames[i], typeNames, isLast: i == descriptor.Fields.Length - 1);
        }
        sb.AppendLine("        }");
        sb.AppendLine();

        sb.AppendLine("        if (value is IDictionary idict)");
        sb.AppendLine("        {");
        sb.Append("            return new ").Append(typeName).AppendLine("(");
        for (int i = 0; i < descriptor.Fields.Length; i++)
        {
            EmitFieldFromNonGenericDictionary(sb, descriptor.Fields[i], typeNames, isLast: i == descriptor.Fields.Length - 1);
        }
        sb.AppendLine("        }");
        sb.AppendLine();

        sb.AppendLine("        return default;");
        sb.AppendLine("    }");
    }

    private static void EmitFieldFromCompoundValue(
        StringBuilder sb,
        CompoundFieldDescriptor field,
        IReadOnlyDictionary<string, string> typeNames,
        bool isLast)
    {
        // Emits one constructor argument, To{Nested}(cv.GetField("key")) or
        // Coerce<type>(cv.GetField("key")), and closes the constructor call after the last field.
        string fieldType = ClrTypeNameForField(field, typeNames);
        string key = EscapeStringLiteral(field.Name);
        sb.Append("                ");
        if (TryGetCompoundName(field, typeNames, out string? nestedName))
        {
            sb.Append("To").Append(nestedName).Append("(cv.GetField(\"").Append(key).Append("\"))");
        }
        else
        {
            sb.Append("Coerce<").Append(fieldType).Append(">(cv.GetField(\"").Append(key).Append("\"))");
        }
        sb.AppendLine(isLast ? ");" : ",");
    }

    private static void EmitFieldFromGenericDictionary(
        StringBuilder sb,
        CompoundFieldDescriptor field,
        string fieldName,
        IReadOnlyDictionary<string, string> typeNames,
        bool isLast)
    {
        string fieldType = ClrTypeNameForField(field, typeNames);
        string key = EscapeStringLiteral(field.Name);
        sb.Append("                ");
        if (TryGetCompoundName(field, typeNames, out string? nestedName))
        {
            // The out-variable name includes the field's identifier to keep it unique among the
            // arguments of one constructor call.
            sb.Append("To").Append(nestedName).Append("(d.TryGetValue(\"").Append(key).Append("\", out var _v_").Append(fieldName).Append(") ? _v_").Append(fieldName).Append(" : null)");
        }
        else
        {
            // Example: a double field named "max temp" emits Coerce<double>(d.TryGetValue("max
            // temp", out var _v_max_temp) ? _v_max_temp : null). A missing key passes null, which
            // yields default.
            sb.Append("Coerce<").Append(fieldType).Append(">(d.TryGetValue(\"").Append(key).Append("\", out var _v_").Append(fieldName).Append(") ? _v_").Append(fieldName).Append(" : null)");
        }
        sb.AppendLine(isLast ? ");" : ",");
    }

    private static void EmitFieldFromNonGenericDictionary(
        StringBuilder sb,
        CompoundFieldDescriptor field,
        IReadOnlyDictionary<string, string> typeNames,
        bool isLast)
    {
        string fieldType = ClrTypeNameForField(field, typeNames);
        string key = EscapeStringLiteral(field.Name);
        sb.Append("                ");
        if (TryGetCompoundName(field, typeNames, out string? nestedName))
        {
            // Contains is checked before indexing, so a missing key yields null and the field
            // takes its default. The escaped key is written into the emitted code twice.
            sb.Append("To").Append(nestedName).Append("(idict.Contains(\"").Append(key).Append("\") ? idict[\"").Append(key).Append("\"] : null)");
        }
        else
        {
            sb.Append("Coerce<").Append(fieldType).Append(">(idict.Contains(\"").Append(key).Append("\") ? idict[\"").Append(key).Append("\"] : null)");
        }
        sb.AppendLine(isLast ? ");" : ",");
    }

    /// <summary>
    /// Backslashes are escaped before quotes; the reverse order would double the backslash just
    /// added before each quote. a"b\ becomes a\"b\\.
    /// </summary>
    private static string EscapeStringLiteral(string s)
        => s.Replace("\\", "\\\\").Replace("\"", "\\\"");


    /// <summary>
    /// TypeNamesByUri covers every input URI, including those whose struct source failed; all three
    /// collections are empty for empty input.
    /// </summary>
    public sealed record CompoundCodegenResult(
        IReadOnlyList<SyntaxTree> SyntaxTrees,
        IReadOnlyDictionary<string, string> TypeNamesByUri,
        IReadOnlyList<CompoundCompilationError> Errors);
}
