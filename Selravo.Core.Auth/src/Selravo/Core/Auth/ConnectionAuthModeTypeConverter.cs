/*
 * Converts string values to ConnectionAuthMode through StoredConnectionAuthMode.Parse instead of
 * plain enum-name matching; non-string inputs go to the base EnumConverter.
 */
namespace Selravo.Core.Auth;

using System.ComponentModel;
using System.Globalization;

public sealed class ConnectionAuthModeTypeConverter : EnumConverter
{
    public ConnectionAuthModeTypeConverter()
        : base(typeof(ConnectionAuthMode))
    {
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is not string text)
            return base.ConvertFrom(context, culture, value);

        return StoredConnectionAuthMode.Parse(text);
    }
}
