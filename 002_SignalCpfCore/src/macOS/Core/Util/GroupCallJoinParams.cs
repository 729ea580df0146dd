namespace SignalCpf.Core.Util;

/// <summary>
/// HTTP request bodies for the group-voip <c>/v1/conference/join</c> endpoint.
/// See <c>.reference/ringrtc/rust/device/sfu/src/endpoints.rs</c>.
/// </summary>
public sealed record GroupCallJoinParams(
    string ConversationId,
    string IceUfrag,
    string IcePwd,
    byte[] DhePublicKey,
    byte[]? CallLinkRootKey = null,
    byte[]? AdminPasskey = null);
