/*
 * Protobuf enum of twelve avatar colors, A100 to A210, numbered 0 to 11. Each member keeps its
 * proto name through OriginalName, so reflection and JSON formatting use those names. As in
 * proto3, value 0 (A100) is what an unset field reads as.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Belvevio {

  #region Enums
  /// <summary>
  /// The numbers are wire values: a serialized message carries 0 to 11, not the names. Reordering
  /// or renumbering members would change how stored or sent data is read back.
  /// </summary>
  public enum AvatarColor {
    [pbr::OriginalName("A100")] A100 = 0,
    [pbr::OriginalName("A110")] A110 = 1,
    [pbr::OriginalName("A120")] A120 = 2,
    [pbr::OriginalName("A130")] A130 = 3,
    [pbr::OriginalName("A140")] A140 = 4,
    [pbr::OriginalName("A150")] A150 = 5,
    [pbr::OriginalName("A160")] A160 = 6,
    [pbr::OriginalName("A170")] A170 = 7,
    [pbr::OriginalName("A180")] A180 = 8,
    [pbr::OriginalName("A190")] A190 = 9,
    [pbr::OriginalName("A200")] A200 = 10,
    [pbr::OriginalName("A210")] A210 = 11,
  }
  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
