namespace Selravo.Core.UI.Contracts;

/// <summary>Marks the interface of the methods a hub calls on its clients; names the hub.</summary>
[AttributeUsage(AttributeTargets.Interface, Inherited = false)]
public sealed class HubReceiverAttribute(string hub) : Attribute
{
    public string Hub { get; } = hub;
}
