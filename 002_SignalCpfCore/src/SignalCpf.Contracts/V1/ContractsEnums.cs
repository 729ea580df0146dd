/*
 * Generated protobuf enums for message delivery status and device-linking progress. Each name maps
 * to a fixed wire number, and zero is the unspecified value.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;
namespace SignalCpf.Contracts.V1 {

  #region Enums
  public enum MessageStatus {
    /// <summary>
    /// Zero is the protobuf default, so a field that was never set reads as Unspecified rather than
    /// as a real status.
    /// </summary>
    [pbr::OriginalName("MESSAGE_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("MESSAGE_STATUS_PENDING")] Pending = 1,
    [pbr::OriginalName("MESSAGE_STATUS_SENT")] Sent = 2,
    [pbr::OriginalName("MESSAGE_STATUS_DELIVERED")] Delivered = 3,
    [pbr::OriginalName("MESSAGE_STATUS_READ")] Read = 4,
    [pbr::OriginalName("MESSAGE_STATUS_FAILED")] Failed = 5,
  }

  public enum ProvisioningProgressKind {
    /// <summary>
    /// As with MessageStatus, an unset progress kind reads as Unspecified. The meaningful kinds
    /// start at 1.
    /// </summary>
    [pbr::OriginalName("PROVISIONING_PROGRESS_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PROVISIONING_PROGRESS_KIND_QR_READY")] QrReady = 1,
    [pbr::OriginalName("PROVISIONING_PROGRESS_KIND_WAITING_FOR_SCAN")] WaitingForScan = 2,
    [pbr::OriginalName("PROVISIONING_PROGRESS_KIND_LINKED")] Linked = 3,
    [pbr::OriginalName("PROVISIONING_PROGRESS_KIND_FAILED")] Failed = 4,
    [pbr::OriginalName("PROVISIONING_PROGRESS_KIND_TIMEOUT")] Timeout = 5,
  }

  #endregion

}

#endregion Designer generated code
