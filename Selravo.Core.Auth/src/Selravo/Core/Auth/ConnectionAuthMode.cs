using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Selravo.Core.Auth
{
    /// <summary>
    /// How an outbound Selravo connection signs in.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<ConnectionAuthMode>))]
    [TypeConverter(typeof(ConnectionAuthModeTypeConverter))]
    public enum ConnectionAuthMode
    {
        /// <summary>
        /// The component does not require sign-in, so nothing is sent.
        /// </summary>
        [Display(Name = "None", Order = 0)]
        Off = 0,

        /// <summary>
        /// The component requires sign-in, using this host's own identity
        /// from settings.config.
        /// </summary>
        [Display(Name = "This host", Order = 1)]
        Host = 1,

        /// <summary>
        /// The component requires sign-in, using the client and the identity
        /// provider given here.
        /// </summary>
        [Display(Name = "Custom client", Order = 2)]
        Custom = 2
    }
}
