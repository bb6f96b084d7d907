namespace Selravo.Core.API.HostSettings
{
    /// <summary>
    /// What a host settings save should do about a secret field.
    /// </summary>
    public enum SecretChange
    {
        /// Leave whatever is stored in place.
        Keep,

        /// Replace the stored value.
        Set,

        /// Remove the stored value.
        Clear,
    }
}
