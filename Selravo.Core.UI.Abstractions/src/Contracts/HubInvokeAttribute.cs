namespace Selravo.Core.UI.Contracts;

/// <summary>Marks the interface of the methods clients invoke on a hub; names the hub.</summary>
[AttributeUsage(AttributeTargets.Interface, Inherited = false)]
public sealed class HubInvokeAttribute(string hub) : Attribute
{
    public string Hub { get; } = hub;
}
