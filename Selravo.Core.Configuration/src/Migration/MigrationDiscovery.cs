/*
 * Uses reflection to list every concrete type in an assembly that implements IDocumentMigration,
 * skipping abstract classes, interfaces and open generic definitions; no instances are created.
 */
using System.Reflection;

namespace Selravo.Core.Configuration.Migration;

public static class MigrationDiscovery
{
    public static IReadOnlyList<Type> DocumentMigrationTypesIn(Assembly assembly)
    {
        return assembly.GetTypes()
            .Where(t => t is not null
                        && !t.IsAbstract
                        && !t.IsInterface
                        && !t.IsGenericTypeDefinition
                        && typeof(IDocumentMigration).IsAssignableFrom(t))
            .ToList();
    }
}
