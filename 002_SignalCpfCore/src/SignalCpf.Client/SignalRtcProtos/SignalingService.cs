/*
 * Generated protobuf enum of preferred video codecs for one-to-one calls. Each member keeps its
 * proto name through OriginalName and its fixed wire number.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Ringrtc.Signaling {

  #region Enums
  /// <summary>
  /// Prefered codec for video calls (one to one).
  /// </summary>
  public enum VideoCodecType {
    /// <summary>
    /// The numbers are sparse (8, 9, 40, 46), so they cannot be treated as a dense range or used as
    /// array indexes.
    /// </summary>
    [pbr::OriginalName("VP8")] Vp8 = 8,
    [pbr::OriginalName("VP9")] Vp9 = 9,
    [pbr::OriginalName("H264_CONSTRAINED_BASELINE")] H264ConstrainedBaseline = 40,
    [pbr::OriginalName("H264_CONSTRAINED_HIGH")] H264ConstrainedHigh = 46,
  }

  #endregion

}

#endregion Designer generated code
