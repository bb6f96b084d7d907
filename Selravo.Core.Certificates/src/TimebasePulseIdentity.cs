using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace Selravo.Core.Certificates;

/// <summary>
/// Marks Selravo's own Pulse server certificate. Pulse stamps it with this marker URI as an extra
/// Subject Alternative Name so the certificate can be recognised reliably.
/// </summary>
public static class SelravoPulseIdentity
{
  public const string MarkerUri = "urn:timebase:pulse";

  // 2.5.29.17 Subject Alternative Name (RFC 5280)
  private const string SubjectAlternativeNameOid = "2.5.29.17";

  /// <summary>
  /// True when the certificate carries the <see cref="MarkerUri"/> URI SAN.
  /// </summary>
  public static bool HasMarker(X509Certificate2 certificate)
  {
    ArgumentNullException.ThrowIfNull(certificate);

    var sanExtension = certificate.Extensions[SubjectAlternativeNameOid];
    if (sanExtension == null)
    {
      return false;
    }

    try
    {
      // X.509 v3 extensions per RFC 5280 are DER-encoded.
      var reader = new AsnReader(sanExtension.RawData, AsnEncodingRules.DER);
      var generalNames = reader.ReadSequence();
      var uriTag = new Asn1Tag(TagClass.ContextSpecific, 6); // GeneralName [6] iA5String (URI)

      while (generalNames.HasData)
      {
        // Only URI entries are decoded. Every other variant, such as DNS or IP, is skipped whole
        // so the reader stays aligned on the next entry.
        if (generalNames.PeekTag().HasSameClassAndValue(uriTag))
        {
          var uri = generalNames.ReadCharacterString(UniversalTagNumber.IA5String, uriTag);
          // The comparison ignores case, so "URN:TIMEBASE:PULSE" also matches.
          if (string.Equals(uri, MarkerUri, StringComparison.OrdinalIgnoreCase))
          {
            return true;
          }
        }
        else
        {
          generalNames.ReadEncodedValue(); // skip other GeneralName variants
        }
      }
    }
    catch (AsnContentException)
    {
      return false;
    }

    return false;
  }
}
