/*
 * Supplies constant label and help text for the connection authentication mode setting.
 */
using System.ComponentModel.DataAnnotations;

namespace Selravo.Core.Auth
{
    public static class ConnectionAuthModeDisplay
    {
        public const string Label = "Authentication";

        /// <summary>
        /// Repeats each enum value's Display name, so renaming a choice means editing this text
        /// too.
        /// </summary>
        public const string Description =
            "Whether the component you are connecting to requires sign-in, and which identity "
            + "to use. None: it does not require sign-in and nothing is sent. This host: it "
            + "requires sign-in and this host's own identity from settings.config is used. "
            + "Custom client: it requires sign-in and the client and identity provider below "
            + "are used.";
    }
}
