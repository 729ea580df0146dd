#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Ringrtc.GroupCall
{

    /// <summary>Holder for reflection information generated from RingRtcGroupCall.proto</summary>
    public static partial class RingRtcGroupCallReflection
    {

        #region Descriptor
        /// <summary>File descriptor for RingRtcGroupCall.proto</summary>
        public static pbr::FileDescriptor Descriptor
        {
            // Returns the descriptor built by the static constructor. Reading this property is
            // what first triggers that constructor, so a successful read never returns an unset
            // value.
            get { return descriptor; }
        }
        /// <summary>
        /// Assigned only in the static constructor. Everything else reads it through Descriptor.
        /// </summary>
        private static pbr::FileDescriptor descriptor;

        /// <summary>
        /// The CLR runs a static constructor at most once and blocks other threads until it
        /// finishes, so concurrent first readers of Descriptor all see the same instance. If any
        /// step here throws, later uses of this class fail with a TypeInitializationException for
        /// the lifetime of the application domain.
        /// </summary>
        static RingRtcGroupCallReflection()
        {
            // The string pieces are joined in order into one Base64 text and decoded into the
            // serialized file descriptor. The text must stay byte-exact, because changing,
            // reordering or dropping a piece changes the descriptor or makes FromBase64String
            // throw a FormatException. That exception would surface as a type-initialization
            // failure.
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                  "ChZSaW5nUnRjR3JvdXBDYWxsLnByb3RvEgpncm91cF9jYWxsIvsFCgtEZXZp",
                  "Y2VUb1NmdRJCCg12aWRlb19yZXF1ZXN0GAEgASgLMisuZ3JvdXBfY2FsbC5E",
                  "ZXZpY2VUb1NmdS5WaWRlb1JlcXVlc3RNZXNzYWdlEjMKBWxlYXZlGAIgASgL",
                  "MiQuZ3JvdXBfY2FsbC5EZXZpY2VUb1NmdS5MZWF2ZU1lc3NhZ2USPQoHYXBw",
                  "cm92ZRgDIAEoCzIqLmdyb3VwX2NhbGwuRGV2aWNlVG9TZnUuR2VuZXJpY0Fk",
                  "bWluQWN0aW9uSAASOgoEZGVueRgEIAEoCzIqLmdyb3VwX2NhbGwuRGV2aWNl",
                  "VG9TZnUuR2VuZXJpY0FkbWluQWN0aW9uSAASPAoGcmVtb3ZlGAUgASgLMiou",
                  "Z3JvdXBfY2FsbC5EZXZpY2VUb1NmdS5HZW5lcmljQWRtaW5BY3Rpb25IABI7",
                  "CgVibG9jaxgGIAEoCzIqLmdyb3VwX2NhbGwuRGV2aWNlVG9TZnUuR2VuZXJp",
                  "Y0FkbWluQWN0aW9uSAASNQoKcmFpc2VfaGFuZBgHIAEoCzIhLmdyb3VwX2Nh",
                  "bGwuRGV2aWNlVG9TZnUuUmFpc2VIYW5kGsoBChNWaWRlb1JlcXVlc3RNZXNz",
                  "YWdlEkoKCHJlcXVlc3RzGAEgAygLMjguZ3JvdXBfY2FsbC5EZXZpY2VUb1Nm",
                  "dS5WaWRlb1JlcXVlc3RNZXNzYWdlLlZpZGVvUmVxdWVzdBIQCghtYXhfa2Jw",
                  "cxgDIAEoDRIdChVhY3RpdmVfc3BlYWtlcl9oZWlnaHQYBCABKA0aMAoMVmlk",
                  "ZW9SZXF1ZXN0Eg4KBmhlaWdodBgCIAEoDRIQCghkZW11eF9pZBgDIAEoB0oE",
                  "CAIQAxoOCgxMZWF2ZU1lc3NhZ2UaLQoSR2VuZXJpY0FkbWluQWN0aW9uEhcK",
                  "D3RhcmdldF9kZW11eF9pZBgBIAEoBxoqCglSYWlzZUhhbmQSDQoFcmFpc2UY",
                  "ASABKAgSDgoGc2VxbnVtGAIgASgNQg4KDGFkbWluX2FjdGlvbiLUCAoLU2Z1",
                  "VG9EZXZpY2USMAoHc3BlYWtlchgEIAEoCzIfLmdyb3VwX2NhbGwuU2Z1VG9E",
                  "ZXZpY2UuU3BlYWtlchJJChVkZXZpY2Vfam9pbmVkX29yX2xlZnQYBiABKAsy",
                  "Ki5ncm91cF9jYWxsLlNmdVRvRGV2aWNlLkRldmljZUpvaW5lZE9yTGVmdBI/",
                  "Cg9jdXJyZW50X2RldmljZXMYByABKAsyJi5ncm91cF9jYWxsLlNmdVRvRGV2",
                  "aWNlLkN1cnJlbnREZXZpY2VzEjAKB3JlbW92ZWQYCSABKAsyHy5ncm91cF9j",
                  "YWxsLlNmdVRvRGV2aWNlLlJlbW92ZWQSOQoMcmFpc2VkX2hhbmRzGAogASgL",
                  "MiMuZ3JvdXBfY2FsbC5TZnVUb0RldmljZS5SYWlzZWRIYW5kcxo6Cg5QZWVr",
                  "RGV2aWNlSW5mbxIQCghkZW11eF9pZBgBIAEoBxIWCg5vcGFxdWVfdXNlcl9p",
                  "ZBgCIAEoCRq+AwoIUGVla0luZm8SDgoGZXJhX2lkGAEgASgJEjcKB2Rldmlj",
                  "ZXMYBCADKAsyJi5ncm91cF9jYWxsLlNmdVRvRGV2aWNlLlBlZWtEZXZpY2VJ",
                  "bmZvEj8KD3BlbmRpbmdfZGV2aWNlcxgFIAMoCzImLmdyb3VwX2NhbGwuU2Z1",
                  "VG9EZXZpY2UuUGVla0RldmljZUluZm8SRwoPY2FsbF9saW5rX3N0YXRlGAYg",
                  "ASgLMi4uZ3JvdXBfY2FsbC5TZnVUb0RldmljZS5QZWVrSW5mby5DYWxsTGlu",
                  "a1N0YXRlGqgBCg1DYWxsTGlua1N0YXRlEhYKDmVuY3J5cHRlZF9uYW1lGAEg",
                  "ASgJEksKDHJlc3RyaWN0aW9ucxgCIAEoDjI1Lmdyb3VwX2NhbGwuU2Z1VG9E",
                  "ZXZpY2UuUGVla0luZm8uQ2FsbExpbmtSZXN0cmljdGlvbnMSDwoHcmV2b2tl",
                  "ZBgDIAEoCBIhChlleHBpcmF0aW9uX3VuaXhfdGltZXN0YW1wGAQgASgEIjQK",
                  "FENhbGxMaW5rUmVzdHJpY3Rpb25zEggKBE5PTkUQABISCg5BRE1JTl9BUFBS",
                  "T1ZBTBABGkkKEkRldmljZUpvaW5lZE9yTGVmdBIzCglwZWVrX2luZm8YASAB",
                  "KAsyIC5ncm91cF9jYWxsLlNmdVRvRGV2aWNlLlBlZWtJbmZvGhsKB1NwZWFr",
                  "ZXISEAoIZGVtdXhfaWQYAiABKAcaYAoOQ3VycmVudERldmljZXMSHAoUZGVt",
                  "dXhfaWRzX3dpdGhfdmlkZW8YASADKA0SFQoNYWxsX2RlbXV4X2lkcxgCIAMo",
                  "BxIZChFhbGxvY2F0ZWRfaGVpZ2h0cxgDIAMoDRoJCgdSZW1vdmVkGkgKC1Jh",
                  "aXNlZEhhbmRzEhEKCWRlbXV4X2lkcxgBIAMoBxIPCgdzZXFudW1zGAIgAygN",
                  "EhUKDXRhcmdldF9zZXFudW0YAyABKA0irQQKDkRldmljZVRvRGV2aWNlEhAK",
                  "CGdyb3VwX2lkGAEgASgMEjYKCW1lZGlhX2tleRgCIAEoCzIjLmdyb3VwX2Nh",
                  "bGwuRGV2aWNlVG9EZXZpY2UuTWVkaWFLZXkSNwoJaGVhcnRiZWF0GAMgASgL",
                  "MiQuZ3JvdXBfY2FsbC5EZXZpY2VUb0RldmljZS5IZWFydGJlYXQSMwoHbGVh",
                  "dmluZxgEIAEoCzIiLmdyb3VwX2NhbGwuRGV2aWNlVG9EZXZpY2UuTGVhdmlu",
                  "ZxI1CghyZWFjdGlvbhgFIAEoCzIjLmdyb3VwX2NhbGwuRGV2aWNlVG9EZXZp",
                  "Y2UuUmVhY3Rpb24SOgoTcmVtb3RlX211dGVfcmVxdWVzdBgGIAEoCzIdLmdy",
                  "b3VwX2NhbGwuUmVtb3RlTXV0ZVJlcXVlc3QaRQoITWVkaWFLZXkSFwoPcmF0",
                  "Y2hldF9jb3VudGVyGAEgASgNEg4KBnNlY3JldBgCIAEoDBIQCghkZW11eF9p",
                  "ZBgDIAEoBxphCglIZWFydGJlYXQSEwoLYXVkaW9fbXV0ZWQYASABKAgSEwoL",
                  "dmlkZW9fbXV0ZWQYAiABKAgSEgoKcHJlc2VudGluZxgDIAEoCBIWCg5zaGFy",
                  "aW5nX3NjcmVlbhgEIAEoCBobCgdMZWF2aW5nEhAKCGRlbXV4X2lkGAEgASgN",
                  "GikKCFJlYWN0aW9uEg0KBXZhbHVlGAEgASgJEg4KBnJlbW92ZRgCIAEoCCIs",
                  "ChFSZW1vdGVNdXRlUmVxdWVzdBIXCg90YXJnZXRfZGVtdXhfaWQYASABKAdC",
                  "FKoCEVJpbmdydGMuR3JvdXBDYWxs"));
            // Passes the decoded bytes with an empty dependency array, so no other file
            // descriptors are supplied to resolve references against. The outer
            // GeneratedClrTypeInfo takes null for file-level enums and for extensions and lists
            // the four top-level messages. Each inner entry gives, in order: the CLR type, its
            // static Parser, the property names in field order, any oneof names, nested enum
            // types, extensions and nested message infos. Entries are paired with descriptor
            // messages by position, so the array order must follow the message order in the
            // descriptor. For example, DeviceToSfu lists seven properties and one oneof,
            // AdminAction. PeekInfo is the only entry that supplies a nested enum,
            // CallLinkRestrictions. LeaveMessage and Removed pass null property arrays because
            // they carry no fields.
            descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
                new pbr::FileDescriptor[] { },
                new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToSfu), global::Ringrtc.GroupCall.DeviceToSfu.Parser, new[]{ "VideoRequest", "Leave", "Approve", "Deny", "Remove", "Block", "RaiseHand" }, new[]{ "AdminAction" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToSfu.Types.VideoRequestMessage), global::Ringrtc.GroupCall.DeviceToSfu.Types.VideoRequestMessage.Parser, new[]{ "Requests", "MaxKbps", "ActiveSpeakerHeight" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToSfu.Types.VideoRequestMessage.Types.VideoRequest), global::Ringrtc.GroupCall.DeviceToSfu.Types.VideoRequestMessage.Types.VideoRequest.Parser, new[]{ "Height", "DemuxId" }, null, null, null, null)}),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToSfu.Types.LeaveMessage), global::Ringrtc.GroupCall.DeviceToSfu.Types.LeaveMessage.Parser, null, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToSfu.Types.GenericAdminAction), global::Ringrtc.GroupCall.DeviceToSfu.Types.GenericAdminAction.Parser, new[]{ "TargetDemuxId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToSfu.Types.RaiseHand), global::Ringrtc.GroupCall.DeviceToSfu.Types.RaiseHand.Parser, new[]{ "Raise", "Seqnum" }, null, null, null, null)}),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice), global::Ringrtc.GroupCall.SfuToDevice.Parser, new[]{ "Speaker", "DeviceJoinedOrLeft", "CurrentDevices", "Removed", "RaisedHands" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.PeekDeviceInfo), global::Ringrtc.GroupCall.SfuToDevice.Types.PeekDeviceInfo.Parser, new[]{ "DemuxId", "OpaqueUserId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.PeekInfo), global::Ringrtc.GroupCall.SfuToDevice.Types.PeekInfo.Parser, new[]{ "EraId", "Devices", "PendingDevices", "CallLinkState" }, null, new[]{ typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.PeekInfo.Types.CallLinkRestrictions) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.PeekInfo.Types.CallLinkState), global::Ringrtc.GroupCall.SfuToDevice.Types.PeekInfo.Types.CallLinkState.Parser, new[]{ "EncryptedName", "Restrictions", "Revoked", "ExpirationUnixTimestamp" }, null, null, null, null)}),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.DeviceJoinedOrLeft), global::Ringrtc.GroupCall.SfuToDevice.Types.DeviceJoinedOrLeft.Parser, new[]{ "PeekInfo" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.Speaker), global::Ringrtc.GroupCall.SfuToDevice.Types.Speaker.Parser, new[]{ "DemuxId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.CurrentDevices), global::Ringrtc.GroupCall.SfuToDevice.Types.CurrentDevices.Parser, new[]{ "DemuxIdsWithVideo", "AllDemuxIds", "AllocatedHeights" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.Removed), global::Ringrtc.GroupCall.SfuToDevice.Types.Removed.Parser, null, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.SfuToDevice.Types.RaisedHands), global::Ringrtc.GroupCall.SfuToDevice.Types.RaisedHands.Parser, new[]{ "DemuxIds", "Seqnums", "TargetSeqnum" }, null, null, null, null)}),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToDevice), global::Ringrtc.GroupCall.DeviceToDevice.Parser, new[]{ "GroupId", "MediaKey", "Heartbeat", "Leaving", "Reaction", "RemoteMuteRequest" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToDevice.Types.MediaKey), global::Ringrtc.GroupCall.DeviceToDevice.Types.MediaKey.Parser, new[]{ "RatchetCounter", "Secret", "DemuxId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToDevice.Types.Heartbeat), global::Ringrtc.GroupCall.DeviceToDevice.Types.Heartbeat.Parser, new[]{ "AudioMuted", "VideoMuted", "Presenting", "SharingScreen" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToDevice.Types.Leaving), global::Ringrtc.GroupCall.DeviceToDevice.Types.Leaving.Parser, new[]{ "DemuxId" }, null, null, null, null),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.DeviceToDevice.Types.Reaction), global::Ringrtc.GroupCall.DeviceToDevice.Types.Reaction.Parser, new[]{ "Value", "Remove" }, null, null, null, null)}),
                    new pbr::GeneratedClrTypeInfo(typeof(global::Ringrtc.GroupCall.RemoteMuteRequest), global::Ringrtc.GroupCall.RemoteMuteRequest.Parser, new[]{ "TargetDemuxId" }, null, null, null, null)
                }));
        }
        #endregion

    }
}

#endregion Designer generated code
