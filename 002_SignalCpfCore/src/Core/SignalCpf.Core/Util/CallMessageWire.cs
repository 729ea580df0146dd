/*
 * Builds outgoing 1:1 call-signaling Content messages, and reads the media kind and signal
 * presence back from incoming ones. FromEngineSignal is the entry point for engine output: it
 * picks a destination device and dispatches on the signal kind to the Offer, Answer, IceUpdate,
 * Busy or Hangup builder. Each builder fills one CallMessage field and turns a null opaque payload
 * into an empty ByteString.
 */
using Google.Protobuf;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// Map 1:1 call signaling onto <c>Belvevio.CallMessage</c>: offer video =
/// <c>OfferVideoCall</c>, otherwise <c>OfferAudioCall</c>; hangup carries its subtype and the
/// sender's local <c>device_id</c>; busy is 1:1 only.
/// <para>
/// <c>DestinationDeviceId</c> is set only when a destination device is given.
/// </para>
/// </summary>
public static class CallMessageWire
{
    public static Belvevio.Content Hangup(ulong callId, int hangupType, uint localDeviceId, uint? destinationDeviceId)
    {
        // The hangup type is cast from the int directly into the protobuf enum. DeviceId is the
        // sender's own device, not the destination.
        var call = new Belvevio.CallMessage
        {
            Hangup = new Belvevio.CallMessage.Types.Hangup
            {
                Id = callId,
                Type = (Belvevio.CallMessage.Types.Hangup.Types.Type)hangupType,
                DeviceId = localDeviceId,
            },
        };
        // When destinationDeviceId is null the field is left unset rather than set to 0; every
        // builder follows this pattern.
        if (destinationDeviceId is { } destination)
        {
            call.DestinationDeviceId = destination;
        }

        return new Belvevio.Content { CallMessage = call };
    }

    public static Belvevio.Content Busy(ulong callId, uint? destinationDeviceId)
    {
        var call = new Belvevio.CallMessage { Busy = new Belvevio.CallMessage.Types.Busy { Id = callId } };
        if (destinationDeviceId is { } destination)
        {
            call.DestinationDeviceId = destination;
        }

        return new Belvevio.Content { CallMessage = call };
    }

    public static Belvevio.Content Offer(
        ulong callId,
        DirectCallMediaKind media,
        byte[] opaque,
        uint? destinationDeviceId)
    {
        // Only DirectCallMediaKind.Video yields OfferVideoCall; every other media kind is sent as
        // an audio offer.
        var call = new Belvevio.CallMessage
        {
            Offer = new Belvevio.CallMessage.Types.Offer
            {
                Id = callId,
                Type = media == DirectCallMediaKind.Video
                    ? Belvevio.CallMessage.Types.Offer.Types.Type.OfferVideoCall
                    : Belvevio.CallMessage.Types.Offer.Types.Type.OfferAudioCall,
                Opaque = ByteString.CopyFrom(opaque ?? []),
            },
        };
        if (destinationDeviceId is { } destination)
        {
            call.DestinationDeviceId = destination;
        }

        return new Belvevio.Content { CallMessage = call };
    }

    public static Belvevio.Content Answer(ulong callId, byte[] opaque, uint? destinationDeviceId)
    {
        var call = new Belvevio.CallMessage
        {
            Answer = new Belvevio.CallMessage.Types.Answer { Id = callId, Opaque = ByteString.CopyFrom(opaque ?? []) },
        };
        if (destinationDeviceId is { } destination)
        {
            call.DestinationDeviceId = destination;
        }

        return new Belvevio.Content { CallMessage = call };
    }

    public static Belvevio.Content IceUpdate(ulong callId, IReadOnlyList<byte[]> opaques, uint? destinationDeviceId)
    {
        var call = new Belvevio.CallMessage();
        // Each opaque candidate becomes its own IceUpdate entry carrying the same call id. A null
        // or empty list leaves the message with no ICE entries, and a null entry is sent as an
        // empty payload.
        foreach (var one in opaques ?? [])
        {
            call.IceUpdate.Add(new Belvevio.CallMessage.Types.IceUpdate
            {
                Id = callId,
                Opaque = ByteString.CopyFrom(one ?? []),
            });
        }

        if (destinationDeviceId is { } destination)
        {
            call.DestinationDeviceId = destination;
        }

        return new Belvevio.Content { CallMessage = call };
    }

    public static Belvevio.Content FromEngineSignal(RingRtcSignal signal, uint localDeviceId)
    {
        // Broadcast signals and non-positive remote device ids get no destination. For example,
        // Broadcast false with RemoteDeviceId 2 targets device 2, while RemoteDeviceId 0 leaves
        // the field unset.
        uint? destination = signal.Broadcast || signal.RemoteDeviceId <= 0
            ? null
            : (uint)signal.RemoteDeviceId;

        // Any kind other than Answer, Ice, Busy and Hangup is built as an offer. There, OfferType
        // 1 means video and any other value, such as 0, means audio.
        return signal.Kind switch
        {
            RingRtcSignalKind.Answer => Answer(signal.CallId, signal.Opaque ?? [], destination),
            RingRtcSignalKind.Ice => IceUpdate(signal.CallId, signal.IceOpaques ?? [], destination),
            RingRtcSignalKind.Busy => Busy(signal.CallId, destination),
            RingRtcSignalKind.Hangup => Hangup(signal.CallId, signal.HangupType, localDeviceId, destination),
            _ => Offer(
                signal.CallId,
                signal.OfferType == 1 ? DirectCallMediaKind.Video : DirectCallMediaKind.Audio,
                signal.Opaque ?? [],
                destination),
        };
    }

    /// <summary>
    /// Any offer type other than OfferVideoCall maps to audio, matching the choice made in Offer.
    /// </summary>
    public static DirectCallMediaKind MediaFromOffer(Belvevio.CallMessage.Types.Offer offer) =>
        offer.Type == Belvevio.CallMessage.Types.Offer.Types.Type.OfferVideoCall
            ? DirectCallMediaKind.Video
            : DirectCallMediaKind.Audio;

    // Opaque call payload marked as droppable.
    public static Belvevio.Content OpaqueDroppable(byte[] data) => new()
    {
        CallMessage = new Belvevio.CallMessage
        {
            Opaque = new Belvevio.CallMessage.Types.Opaque
            {
                Data = ByteString.CopyFrom(data ?? []),
                Urgency = Belvevio.CallMessage.Types.Opaque.Types.Urgency.Droppable,
            },
        },
    };

    /// <summary>True when the call message carries actual call-control/signaling payloads.</summary>
    public static bool IsDirectSignal(Belvevio.CallMessage call) =>
        call.Offer is not null
        || call.Answer is not null
        || call.Hangup is not null
        || call.Busy is not null
        || call.IceUpdate.Count > 0
        || call.Opaque is not null;
}
