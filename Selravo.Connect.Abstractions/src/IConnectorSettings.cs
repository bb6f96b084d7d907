namespace Selravo.Connect.Abstractions
{
    /// <summary>
    /// Marks a connector plug-in's settings class, the shape its module binds from the
    /// instance's configuration section.
    /// </summary>
    public interface IConnectorSettings
    {
    }
}
