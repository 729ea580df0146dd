/*
 * Protobuf enum of provisioning versions. Current is an alias that shares value 1 with
 * TabletSupport.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Belvevio {

  #region Enums
  public enum ProvisioningVersion {
    [pbr::OriginalName("INITIAL")] Initial = 0,
    [pbr::OriginalName("TABLET_SUPPORT")] TabletSupport = 1,
    /// <summary>
    /// Current equals TabletSupport. PreferredAlias = false keeps TABLET_SUPPORT as the name used
    /// when value 1 is formatted.
    /// </summary>
    [pbr::OriginalName("CURRENT", PreferredAlias = false)] Current = 1,
  }
  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
