#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Canary.Views.Grpc.Common
{

        #region Enums
        /// <summary>
        /// Success is zero, the protobuf default, so an unset status reads as success.
        /// CheckExtendedStatus means the call completed but may still have failed, so callers must
        /// inspect the extended status bytes.
        /// </summary>
        public enum ApiCallStatusType {
          /// <summary>
          ///API request was successful
          /// </summary>
          [pbr::OriginalName("SUCCESS")] Success = 0,
          /// <summary>
          ///No license available for requested service
          /// </summary>
          [pbr::OriginalName("NO_LICENSE")] NoLicense = 1,
          /// <summary>
          ///Request completed but check extended status bytes for failure reasons
          /// </summary>
          [pbr::OriginalName("CHECK_EXTENDED_STATUS")] CheckExtendedStatus = 2,
        }

        #endregion

}

#endregion Designer generated code
