using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Belvevio;

public sealed partial class SyncMessage {
    public static partial class Types {
        public sealed partial class Viewed {
            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public int CalculateSize() {
                int size = 0;
                if (HasSenderAci) {
                    size += 1 + CodedOutputStream.ComputeStringSize(SenderAci);
                }
                if (HasTimestamp) {
                    size += 1 + CodedOutputStream.ComputeUInt64Size(Timestamp);
                }
                if (HasSenderAciBinary) {
                    size += 1 + CodedOutputStream.ComputeBytesSize(SenderAciBinary);
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void MergeFrom(Viewed other) {
                if (other == null) {
                    return;
                }
                if (other.HasSenderAci) {
                    SenderAci = other.SenderAci;
                }
                if (other.HasTimestamp) {
                    Timestamp = other.Timestamp;
                }
                if (other.HasSenderAciBinary) {
                    SenderAciBinary = other.SenderAciBinary;
                }
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void MergeFrom(CodedInputStream input) {
                input.ReadRawMessage(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
                uint tag;
                while ((tag = input.ReadTag()) != 0) {
                    if ((tag & 7) == 4) {
                        return;
                    }
                    switch (tag) {
                        default:
                            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                            break;
                        case 16:
                            Timestamp = input.ReadUInt64();
                            break;
                        case 26:
                            SenderAci = input.ReadString();
                            break;
                        case 34:
                            SenderAciBinary = input.ReadBytes();
                            break;
                    }
                }
            }

            private static readonly MessageParser<Viewed> _parser = new MessageParser<Viewed>(() => new Viewed());
            private static readonly string SenderAciDefaultValue = "";
            private static readonly ulong TimestampDefaultValue = 0UL;
            private static readonly ByteString SenderAciBinaryDefaultValue = ByteString.Empty;
        }

        [DebuggerDisplay("{ToString(),nq}")]
        public sealed class Configuration : IMessage<Configuration>, IMessage, System.IEquatable<Configuration>, IDeepCloneable<Configuration>, IBufferMessage {
            private UnknownFieldSet _unknownFields;
            private int _hasBits0;

            public const int ReadReceiptsFieldNumber = 1;
            private bool readReceipts_;
            public const int UnidentifiedDeliveryIndicatorsFieldNumber = 2;
            private bool unidentifiedDeliveryIndicators_;
            public const int TypingIndicatorsFieldNumber = 3;
            private bool typingIndicators_;
            public const int LinkPreviewsFieldNumber = 6;
            private bool linkPreviews_;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageParser<Configuration> Parser { get { return _parser; } }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageDescriptor Descriptor {
                get { return SyncMessage.Descriptor.NestedTypes[6]; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            MessageDescriptor IMessage.Descriptor {
                get { return Descriptor; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public Configuration() {
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public Configuration(Configuration other) : this() {
                _hasBits0 = other._hasBits0;
                readReceipts_ = other.readReceipts_;
                unidentifiedDeliveryIndicators_ = other.unidentifiedDeliveryIndicators_;
                typingIndicators_ = other.typingIndicators_;
                linkPreviews_ = other.linkPreviews_;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public Configuration Clone() {
                return new Configuration(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool ReadReceipts {
                get { return (_hasBits0 & 1) != 0 ? readReceipts_ : ReadReceiptsDefaultValue; }
                set {
                    _hasBits0 |= 1;
                    readReceipts_ = value;
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasReadReceipts {
                get { return (_hasBits0 & 1) != 0; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearReadReceipts() {
                _hasBits0 &= ~1;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool UnidentifiedDeliveryIndicators {
                get { return (_hasBits0 & 2) != 0 ? unidentifiedDeliveryIndicators_ : UnidentifiedDeliveryIndicatorsDefaultValue; }
                set {
                    _hasBits0 |= 2;
                    unidentifiedDeliveryIndicators_ = value;
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasUnidentifiedDeliveryIndicators {
                get { return (_hasBits0 & 2) != 0; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearUnidentifiedDeliveryIndicators() {
                _hasBits0 &= ~2;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool TypingIndicators {
                get { return (_hasBits0 & 4) != 0 ? typingIndicators_ : TypingIndicatorsDefaultValue; }
                set {
                    _hasBits0 |= 4;
                    typingIndicators_ = value;
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasTypingIndicators {
                get { return (_hasBits0 & 4) != 0; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearTypingIndicators() {
                _hasBits0 &= ~4;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool LinkPreviews {
                get { return (_hasBits0 & 8) != 0 ? linkPreviews_ : LinkPreviewsDefaultValue; }
                set {
                    _hasBits0 |= 8;
                    linkPreviews_ = value;
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasLinkPreviews {
                get { return (_hasBits0 & 8) != 0; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearLinkPreviews() {
                _hasBits0 &= ~8;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override bool Equals(object other) {
                return Equals(other as Configuration);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool Equals(Configuration other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                if (ReadReceipts != other.ReadReceipts) return false;
                if (UnidentifiedDeliveryIndicators != other.UnidentifiedDeliveryIndicators) return false;
                if (TypingIndicators != other.TypingIndicators) return false;
                if (LinkPreviews != other.LinkPreviews) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override int GetHashCode() {
                int hash = 1;
                if (HasReadReceipts) hash ^= ReadReceipts.GetHashCode();
                if (HasUnidentifiedDeliveryIndicators) hash ^= UnidentifiedDeliveryIndicators.GetHashCode();
                if (HasTypingIndicators) hash ^= TypingIndicators.GetHashCode();
                if (HasLinkPreviews) hash ^= LinkPreviews.GetHashCode();
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override string ToString() {
                return JsonFormatter.ToDiagnosticString(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void WriteTo(CodedOutputStream output) {
                output.WriteRawMessage(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            void IBufferMessage.InternalWriteTo(ref WriteContext output) {
                if (HasReadReceipts) {
                    output.WriteRawTag(8);
                    output.WriteBool(ReadReceipts);
                }
                if (HasUnidentifiedDeliveryIndicators) {
                    output.WriteRawTag(16);
                    output.WriteBool(UnidentifiedDeliveryIndicators);
                }
                if (HasTypingIndicators) {
                    output.WriteRawTag(24);
                    output.WriteBool(TypingIndicators);
                }
                if (HasLinkPreviews) {
                    output.WriteRawTag(48);
                    output.WriteBool(LinkPreviews);
                }
                if (_unknownFields != null) {
                    _unknownFields.WriteTo(ref output);
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public int CalculateSize() {
                int size = 0;
                if (HasReadReceipts) {
                    size += 1 + 1;
                }
                if (HasUnidentifiedDeliveryIndicators) {
                    size += 1 + 1;
                }
                if (HasTypingIndicators) {
                    size += 1 + 1;
                }
                if (HasLinkPreviews) {
                    size += 1 + 1;
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void MergeFrom(Configuration other) {
                if (other == null) {
                    return;
                }
                if (other.HasReadReceipts) {
                    ReadReceipts = other.ReadReceipts;
                }
                if (other.HasUnidentifiedDeliveryIndicators) {
                    UnidentifiedDeliveryIndicators = other.UnidentifiedDeliveryIndicators;
                }
                if (other.HasTypingIndicators) {
                    TypingIndicators = other.TypingIndicators;
                }
                if (other.HasLinkPreviews) {
                    LinkPreviews = other.LinkPreviews;
                }
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void MergeFrom(CodedInputStream input) {
                input.ReadRawMessage(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
                uint tag;
                while ((tag = input.ReadTag()) != 0) {
                    if ((tag & 7) == 4) {
                        return;
                    }
                    switch (tag) {
                        default:
                            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                            break;
                        case 8:
                            ReadReceipts = input.ReadBool();
                            break;
                        case 16:
                            UnidentifiedDeliveryIndicators = input.ReadBool();
                            break;
                        case 24:
                            TypingIndicators = input.ReadBool();
                            break;
                        case 48:
                            LinkPreviews = input.ReadBool();
                            break;
                    }
                }
            }

            private static readonly MessageParser<Configuration> _parser = new MessageParser<Configuration>(() => new Configuration());
            private static readonly bool ReadReceiptsDefaultValue = false;
            private static readonly bool UnidentifiedDeliveryIndicatorsDefaultValue = false;
            private static readonly bool TypingIndicatorsDefaultValue = false;
            private static readonly bool LinkPreviewsDefaultValue = false;
        }

        [DebuggerDisplay("{ToString(),nq}")]
        public sealed class StickerPackOperation : IMessage<StickerPackOperation>, IMessage, System.IEquatable<StickerPackOperation>, IDeepCloneable<StickerPackOperation>, IBufferMessage {
            private UnknownFieldSet _unknownFields;
            private int _hasBits0;

            public const int PackIdFieldNumber = 1;
            private ByteString packId_;
            public const int PackKeyFieldNumber = 2;
            private ByteString packKey_;
            public const int TypeFieldNumber = 3;
            private Types.Type type_;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageParser<StickerPackOperation> Parser { get { return _parser; } }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageDescriptor Descriptor {
                get { return SyncMessage.Descriptor.NestedTypes[7]; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            MessageDescriptor IMessage.Descriptor {
                get { return Descriptor; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public StickerPackOperation() {
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public StickerPackOperation(StickerPackOperation other) : this() {
                _hasBits0 = other._hasBits0;
                packId_ = other.packId_;
                packKey_ = other.packKey_;
                type_ = other.type_;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public StickerPackOperation Clone() {
                return new StickerPackOperation(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public ByteString PackId {
                get { return packId_ ?? PackIdDefaultValue; }
                set { packId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasPackId {
                get { return packId_ != null; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearPackId() {
                packId_ = null;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public ByteString PackKey {
                get { return packKey_ ?? PackKeyDefaultValue; }
                set { packKey_ = ProtoPreconditions.CheckNotNull(value, "value"); }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasPackKey {
                get { return packKey_ != null; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearPackKey() {
                packKey_ = null;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public Types.Type Type {
                get { return (_hasBits0 & 1) != 0 ? type_ : TypeDefaultValue; }
                set {
                    _hasBits0 |= 1;
                    type_ = value;
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasType {
                get { return (_hasBits0 & 1) != 0; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearType() {
                _hasBits0 &= ~1;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override bool Equals(object other) {
                return Equals(other as StickerPackOperation);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool Equals(StickerPackOperation other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                if (PackId != other.PackId) return false;
                if (PackKey != other.PackKey) return false;
                if (Type != other.Type) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override int GetHashCode() {
                int hash = 1;
                if (HasPackId) hash ^= PackId.GetHashCode();
                if (HasPackKey) hash ^= PackKey.GetHashCode();
                if (HasType) hash ^= Type.GetHashCode();
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override string ToString() {
                return JsonFormatter.ToDiagnosticString(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void WriteTo(CodedOutputStream output) {
                output.WriteRawMessage(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            void IBufferMessage.InternalWriteTo(ref WriteContext output) {
                if (HasPackId) {
                    output.WriteRawTag(10);
                    output.WriteBytes(PackId);
                }
                if (HasPackKey) {
                    output.WriteRawTag(18);
                    output.WriteBytes(PackKey);
                }
                if (HasType) {
                    output.WriteRawTag(24);
                    output.WriteEnum((int)Type);
                }
                if (_unknownFields != null) {
                    _unknownFields.WriteTo(ref output);
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public int CalculateSize() {
                int size = 0;
                if (HasPackId) {
                    size += 1 + CodedOutputStream.ComputeBytesSize(PackId);
                }
                if (HasPackKey) {
                    size += 1 + CodedOutputStream.ComputeBytesSize(PackKey);
                }
                if (HasType) {
                    size += 1 + CodedOutputStream.ComputeEnumSize((int)Type);
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void MergeFrom(StickerPackOperation other) {
                if (other == null) {
                    return;
                }
                if (other.HasPackId) {
                    PackId = other.PackId;
                }
                if (other.HasPackKey) {
                    PackKey = other.PackKey;
                }
                if (other.HasType) {
                    Type = other.Type;
                }
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void MergeFrom(CodedInputStream input) {
                input.ReadRawMessage(this);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
                uint tag;
                while ((tag = input.ReadTag()) != 0) {
                    if ((tag & 7) == 4) {
                        return;
                    }
                    switch (tag) {
                        default:
                            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                            break;
                        case 10:
                            PackId = input.ReadBytes();
                            break;
                        case 18:
                            PackKey = input.ReadBytes();
                            break;
                        case 24:
                            Type = (Types.Type)input.ReadEnum();
                            break;
                    }
                }
            }

            private static readonly MessageParser<StickerPackOperation> _parser = new MessageParser<StickerPackOperation>(() => new StickerPackOperation());
            private static readonly ByteString PackIdDefaultValue = ByteString.Empty;
            private static readonly ByteString PackKeyDefaultValue = ByteString.Empty;
            private static readonly Types.Type TypeDefaultValue = Types.Type.Install;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static class Types {
                public enum Type {
                    [Google.Protobuf.Reflection.OriginalName("INSTALL")] Install = 0,
                    [Google.Protobuf.Reflection.OriginalName("REMOVE")] Remove = 1,
                }
            }
        }

        [DebuggerDisplay("{ToString(),nq}")]
        public sealed partial class ViewOnceOpen : IMessage<ViewOnceOpen>, IMessage, System.IEquatable<ViewOnceOpen>, IDeepCloneable<ViewOnceOpen>, IBufferMessage {
            private UnknownFieldSet _unknownFields;
            private int _hasBits0;

            public const int SenderAciFieldNumber = 3;
            private string senderAci_;
            public const int TimestampFieldNumber = 2;
            private ulong timestamp_;
            public const int SenderAciBinaryFieldNumber = 4;
            private ByteString senderAciBinary_;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageParser<ViewOnceOpen> Parser { get { return _parser; } }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageDescriptor Descriptor {
                get { return SyncMessage.Descriptor.NestedTypes[8]; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            MessageDescriptor IMessage.Descriptor {
                get { return Descriptor; }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public ViewOnceOpen() {
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public ViewOnceOpen(ViewOnceOpen other) : this() {
                _hasBits0 = other._hasBits0;
                senderAci_ = other.senderAci_;
                timestamp_ = other.timestamp_;
                senderAciBinary_ = other.senderAciBinary_;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public ViewOnceOpen Clone() {
                return new ViewOnceOpen(this);
            }
        }
    }
}
