/*
 * Turns a settings type into a property-panel schema by reflection. FieldsOf walks a type's public
 * settable properties, FieldOf builds each field's metadata, and TypeOf picks its editor. Object
 * fields and arrays of complex items recurse back into FieldsOf, and a set of the types on the
 * current nesting path stops a type from expanding inside itself. Defaults and instance-member
 * option lists are read from one throwaway instance per type, made by TryCreate. Groups are
 * collected into one shared list for top-level fields only, then sorted into the schema.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;

using Selravo.Core.UI.Annotations;
using Selravo.Core.UI.Enums;

namespace Selravo.Core.UI.Schema;

/// <summary>
/// Builds the property panel of a settings type from its public properties and their annotations
/// (<c>Display</c>, <c>DefaultValue</c>, <c>Required</c>, <c>Range</c>, <c>DataType</c> and the
/// <c>Selravo.Core.UI.Annotations</c> attributes).
/// </summary>
public static class SchemaGenerator
{
    public static PropertySchema Generate<T>() => Generate(typeof(T));

    public static PropertySchema Generate(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);

        var groups = new List<PropertyGroup>();
        var schema = new PropertySchema
        {
            Entity = type.Name,
            Groups = groups,
            Fields = FieldsOf(type, prefix: string.Empty, groups, [type]),
        };
        schema.Groups = [.. groups.OrderBy(g => g.Order)];
        return schema;
    }

    private static List<PropertyMetadata> FieldsOf(Type type, string prefix, List<PropertyGroup> groups, HashSet<Type> path)
    {
        // One instance serves every property of this type, both for defaults and for option
        // members that are not static; it is null when the type cannot be built.
        var instance = TryCreate(type);
        var fields = new List<PropertyMetadata>();
        var index = 0;

        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // The index is counted before the filters, so a skipped property still takes up a
            // position; the first property read gets 1.
            index++;
            // A property is skipped if it is an indexer, has no getter, or has no public setter
            // (get-only or private set).
            if (property.GetIndexParameters().Length > 0 || property.GetMethod is null || property.SetMethod?.IsPublic != true)
                continue;
            // Only JsonIgnore with the Always condition hides a field; conditions such as
            // WhenWritingNull keep it.
            if (property.GetCustomAttribute<JsonIgnoreAttribute>() is { Condition: JsonIgnoreCondition.Always })
                continue;

            fields.Add(FieldOf(property, type, instance, prefix, index, groups, path));
        }

        // OrderBy is stable, so fields with equal Order stay in reflection order; a Display Order
        // of 0 on the third property sorts it ahead of fields whose order falls back to index 1.
        return [.. fields.OrderBy(f => f.Order)];
    }

    /// <summary>A bound of a numeric range; a range over another type (a TimeSpan, say) gives none.</summary>
    private static double? NumericBound(RangeAttribute? range, object? bound) =>
        range?.OperandType == typeof(int) || range?.OperandType == typeof(double)
            ? Convert.ToDouble(bound, CultureInfo.InvariantCulture)
            : null;

    private static PropertyMetadata FieldOf(PropertyInfo property, Type owner, object? instance, string prefix, int index,
        List<PropertyGroup> groups, HashSet<Type> path)
    {
        var display = property.GetCustomAttribute<DisplayAttribute>();
        var range = property.GetCustomAttribute<RangeAttribute>();
        var group = property.GetCustomAttribute<GroupAttribute>();
        // Nullable is unwrapped, so int? gets the Integer editor and a nullable enum still gets
        // its options.
        var valueType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        // Display wins over DisplayName and Description. Order falls back to the reflection index,
        // and a GroupAttribute name wins over Display's GroupName.
        var field = new PropertyMetadata
        {
            Id = property.Name,
            Label = display?.GetName() ?? property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name,
            Order = display?.GetOrder() ?? index,
            Help = display?.GetDescription() ?? property.GetCustomAttribute<DescriptionAttribute>()?.Description,
            Placeholder = display?.GetPrompt(),
            Group = group?.Name ?? display?.GetGroupName(),
            Required = property.GetCustomAttribute<RequiredAttribute>() is not null,
            ReadOnly = property.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly == true
                || property.GetCustomAttribute<EditableAttribute>()?.AllowEdit == false,
            Hidden = property.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false,
            Min = NumericBound(range, range?.Minimum),
            Max = NumericBound(range, range?.Maximum),
            Pattern = property.GetCustomAttribute<RegularExpressionAttribute>()?.Pattern,
            AlwaysEnabled = property.GetCustomAttribute<AlwaysEnabledAttribute>() is not null,
            Type = TypeOf(property, valueType),
        };

        // A group is registered by the first field that names it. A group named only through
        // Display takes the current count as its Order; with two groups already known, it gets 2.
        if (field.Group is { } groupName && !groups.Any(g => g.Name == groupName))
            groups.Add(new PropertyGroup { Name = groupName, Label = group?.Label ?? groupName, Order = group?.Order ?? groups.Count });

        // The prefix makes the source path absolute for nested objects: DisplayWhen("Mode") inside
        // property Conn becomes "Conn.Mode". Array item fields use an empty prefix, so their
        // conditions stay relative to the item.
        var conditions = property.GetCustomAttributes<DisplayWhenAttribute>()
            .Select(when => new PropertyCondition
            {
                SourceProperty = prefix + when.Property,
                Operator = when.Condition,
                Value = Plain(when.Value),
            })
            .ToList();
        // With no conditions the list stays null, and the JSON writer leaves it out.
        if (conditions.Count > 0)
            field.DisplayConditions = conditions;

        // OptionsSource takes precedence over an enum's own members. Enum option values are member
        // names, which matches how Plain writes enum defaults.
        if (property.GetCustomAttribute<OptionsSourceAttribute>() is { } source)
            field.Options = OptionsFrom(owner, instance, source.MemberName);
        else if (valueType.IsEnum)
            field.Options = [.. valueType.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => new PropertyOptionValue
            {
                Text = f.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? f.Name,
                Value = f.Name,
                Description = f.GetCustomAttribute<DisplayAttribute>()?.GetDescription(),
            })];

        // Recursion happens only when path.Add succeeds, so a type already among the ancestors
        // falls to default and gets a Default instead of Fields. Nested calls get a fresh group
        // list, so groups used inside nested types never reach schema.Groups.
        switch (field.Type)
        {
            case PropertyFieldType.Object when path.Add(valueType):
                field.Fields = FieldsOf(valueType, prefix + property.Name + ".", groups: [], path);
                // The type is removed again after recursion, so the path holds only ancestors and
                // a sibling of the same type still expands.
                path.Remove(valueType);
                break;
            case PropertyFieldType.Array when ItemTypeOf(valueType) is { } itemType && IsComplex(itemType) && path.Add(itemType):
                field.ItemSchema = new PropertyItemSchema { Fields = FieldsOf(itemType, string.Empty, groups: [], path) };
                path.Remove(itemType);
                break;
            default:
                field.Default = DefaultOf(property, instance);
                break;
        }

        return field;
    }

    /// <summary>
    /// Checks run from the most explicit to the least: explicit attribute, password, DataType,
    /// select, bool, integer, number, collection, object, text. For example, string[] gives
    /// ArrayText, List of a settings class gives Array, and TimeSpan or DateTime, being structs,
    /// end as Text.
    /// </summary>
    private static PropertyFieldType TypeOf(PropertyInfo property, Type valueType)
    {
        if (property.GetCustomAttribute<PropertyFieldTypeAttribute>() is { } explicitType)
            return explicitType.Type;
        if (property.GetCustomAttribute<PasswordPropertyTextAttribute>()?.Password == true)
            return PropertyFieldType.Password;

        switch (property.GetCustomAttribute<DataTypeAttribute>()?.DataType)
        {
            case DataType.Password: return PropertyFieldType.Password;
            case DataType.Url: return PropertyFieldType.Url;
        }

        if (property.GetCustomAttribute<OptionsSourceAttribute>() is not null || valueType.IsEnum)
            return PropertyFieldType.Select;
        if (valueType == typeof(bool))
            return PropertyFieldType.Boolean;

        switch (Type.GetTypeCode(valueType))
        {
            case TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32
                or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64:
                return PropertyFieldType.Integer;
            case TypeCode.Single or TypeCode.Double or TypeCode.Decimal:
                return PropertyFieldType.Number;
        }

        if (ItemTypeOf(valueType) is { } itemType)
            return IsComplex(itemType) ? PropertyFieldType.Array : PropertyFieldType.ArrayText;

        return IsComplex(valueType) ? PropertyFieldType.Object : PropertyFieldType.Text;
    }

    /// <summary>A settings object of its own: a class with public properties, outside the base library.</summary>
    private static bool IsComplex(Type type) =>
        type.IsClass && type != typeof(string) && type.Assembly != typeof(object).Assembly
        && !typeof(IEnumerable).IsAssignableFrom(type);

    /// <summary>The element type of an array, list or set, or the value type of a string-keyed dictionary.</summary>
    private static Type? ItemTypeOf(Type type)
    {
        // String is excluded because it implements IEnumerable of char and would otherwise count
        // as a collection.
        if (type == typeof(string))
            return null;
        if (type.IsArray)
            return type.GetElementType();

        // A property declared as IEnumerable<T> does not list that interface among its own
        // interfaces, so the type itself is checked first.
        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        if (enumerable is null)
            return null;

        var element = enumerable.GetGenericArguments()[0];
        // For a dictionary the element is a KeyValuePair, and its value type is used.
        return element.IsGenericType && element.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)
            ? element.GetGenericArguments()[1]
            : element;
    }

    private static object? TryCreate(Type type)
    {
        // Structs always construct. A class without a parameterless constructor, or one whose
        // constructor throws, yields null, which leaves defaults and instance options unavailable.
        if (type.IsAbstract || type.IsInterface || (type.IsClass && type.GetConstructor(Type.EmptyTypes) is null))
            return null;
        try
        {
            return Activator.CreateInstance(type);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The <c>DefaultValue</c> of the property, else the value a new instance carries.</summary>
    private static object? DefaultOf(PropertyInfo property, object? instance)
    {
        // A declared DefaultValue wins over whatever the new instance holds.
        if (property.GetCustomAttribute<DefaultValueAttribute>() is { } declared)
            return Plain(declared.Value);
        if (instance is null)
            return null;

        var value = property.GetValue(instance);
        // Collection values give no default; only scalars and plain objects pass through Plain.
        return value is IEnumerable and not string ? null : Plain(value);
    }

    /// <summary>Enum values are stored by name; a time span as its constant text.</summary>
    private static object? Plain(object? value) => value switch
    {
        Enum e => e.ToString(),
        TimeSpan span => span.ToString("c", CultureInfo.InvariantCulture),
        _ => value,
    };

    /// <summary>
    /// Reads the choices from the named member. A plug-in carries its own copy of this assembly, so
    /// options of another load context are copied by their property names.
    /// </summary>
    private static List<PropertyOptionValue>? OptionsFrom(Type owner, object? instance, string memberName)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        var member = owner.GetMember(memberName, flags).FirstOrDefault();
        // Static members are read with a null target. Instance members need the instance from
        // TryCreate and give no options when it is null.
        var target = member switch
        {
            MethodInfo { IsStatic: true } or PropertyInfo { GetMethod.IsStatic: true } or FieldInfo { IsStatic: true } => null,
            _ => instance,
        };

        // A missing member, a method with parameters, or an instance member without an instance
        // all give null, and the field keeps Select with no options.
        var result = member switch
        {
            MethodInfo method when method.GetParameters().Length == 0 && (method.IsStatic || target is not null) => method.Invoke(target, null),
            PropertyInfo p when p.GetMethod is { } get && (get.IsStatic || target is not null) => p.GetValue(target),
            FieldInfo f when f.IsStatic || target is not null => f.GetValue(target),
            _ => null,
        };

        if (result is not IEnumerable items)
            return null;

        var options = new List<PropertyOptionValue>();
        foreach (var item in items)
        {
            // Options of this assembly's own type are kept as they are. Other items are read by
            // property name: Text falls back to ToString and Value to the item itself, so the
            // string "a" yields Text "a" and Value "a".
            if (item is PropertyOptionValue option)
            {
                options.Add(option);
                continue;
            }

            // Null items are dropped rather than turned into empty options.
            if (item is null)
                continue;

            var itemType = item.GetType();
            options.Add(new PropertyOptionValue
            {
                Text = itemType.GetProperty(nameof(PropertyOptionValue.Text))?.GetValue(item) as string ?? item.ToString() ?? string.Empty,
                Value = itemType.GetProperty(nameof(PropertyOptionValue.Value)) is { } valueProperty ? valueProperty.GetValue(item) : item,
                Description = itemType.GetProperty(nameof(PropertyOptionValue.Description))?.GetValue(item) as string,
            });
        }

        return options;
    }
}
