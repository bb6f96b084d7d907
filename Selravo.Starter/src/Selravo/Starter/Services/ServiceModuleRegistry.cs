using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services;

/// <summary>
/// The service types the Starter knows, keyed by <see cref="IServiceModule.TypeName"/> (matched
/// ignoring case), in registration order.
/// </summary>
public sealed class ServiceModuleRegistry
{
    private readonly List<ResolveResult> _all = [];
    private readonly Dictionary<string, ResolveResult> _byType = new(StringComparer.OrdinalIgnoreCase);

    public ServiceModuleRegistry(IEnumerable<IServiceModule> modules)
    {
        foreach (var module in modules)
        {
            var entry = new ResolveResult(module);
            if (_byType.TryAdd(module.TypeName, entry))
                _all.Add(entry);
        }
    }

    public IReadOnlyList<ResolveResult> All => _all;

    public bool TryResolve(string? type, [NotNullWhen(true)] out ResolveResult? result)
    {
        result = null;
        return !string.IsNullOrEmpty(type) && _byType.TryGetValue(type, out result);
    }

    /// <summary>One registered module.</summary>
    public sealed class ResolveResult(IServiceModule module)
    {
        public IServiceModule Module { get; } = module;

        public string TypeName => Module.TypeName;

        public string DisplayName => Module.DisplayName;

        public Type ConfigType => Module.ConfigType;

        public LaunchDescriptor? Launch => Module.Launch;

        public ServiceConfigTransport ConfigTransport => Module.ConfigTransport;

        /// <summary>The data-annotation errors of <paramref name="config"/> and every nested settings object.</summary>
        public IReadOnlyList<string> Validate(IServiceConfig config) => ServiceModuleRegistry.Validate(config);
    }

    /// <summary>
    /// Validates an object and, recursively, its nested settings objects and collections against
    /// their data annotations (and <see cref="IValidatableObject"/>).
    /// </summary>
    public static IReadOnlyList<string> Validate(object config)
    {
        var errors = new List<string>();
        ValidateNode(config, string.Empty, errors, new HashSet<object>(ReferenceEqualityComparer.Instance));
        return errors;
    }

    private static void ValidateNode(object node, string path, List<string> errors, HashSet<object> seen)
    {
        if (!seen.Add(node))
            return;

        var results = new List<ValidationResult>();
        Validator.TryValidateObject(node, new ValidationContext(node), results, validateAllProperties: true);
        foreach (var result in results)
        {
            var members = result.MemberNames.Any() ? string.Join(", ", result.MemberNames.Select(m => path + m)) : path.TrimEnd('.');
            errors.Add(string.IsNullOrEmpty(members) ? result.ErrorMessage ?? "invalid" : $"{members}: {result.ErrorMessage}");
        }

        foreach (var property in node.GetType().GetProperties())
        {
            if (property.GetIndexParameters().Length > 0 || !property.CanRead)
                continue;
            var type = property.PropertyType;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType)
                continue;
            var value = property.GetValue(node);
            switch (value)
            {
                case null:
                    continue;
                case IEnumerable items and not string:
                    var i = 0;
                    foreach (var item in items)
                    {
                        if (item is not null && !item.GetType().IsPrimitive && item is not string)
                            ValidateNode(item, $"{path}{property.Name}[{i}].", errors, seen);
                        i++;
                    }
                    break;
                default:
                    ValidateNode(value, path + property.Name + ".", errors, seen);
                    break;
            }
        }
    }
}
