#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Belvevio {

#region Messages
public sealed partial class DataMessage : pb::IMessage<DataMessage>
    , pb::IBufferMessage
{
    public static partial class Types {

        public sealed partial class Contact : pb::IMessage<Contact>
            , pb::IBufferMessage
        {
            public static partial class Types {
                public sealed partial class Avatar : pb::IMessage<Avatar>
                    , pb::IBufferMessage
                {
                    /// <summary>Gets whether the "isProfile" field is set</summary>
                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public bool HasIsProfile {
                        // Bit 0x1 of _hasBits0 records whether IsProfile is set. A bool can't
                        // signal presence through its own value, because false is both the default
                        // and a legal value to send.
                        get { return (_hasBits0 & 1) != 0; }
                    }
                    /// <summary>Clears the value of the "isProfile" field</summary>
                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public void ClearIsProfile() {
                        // Only the presence bit is dropped. Hashing and InternalWriteTo check
                        // HasIsProfile, so once the bit is off the field is neither hashed nor
                        // written, even though the old bool may still be held.
                        _hasBits0 &= ~1;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public override bool Equals(object other) {
                        // A null argument or another type becomes null through the "as" cast, and
                        // the typed overload then returns false.
                        return Equals(other as Avatar);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public bool Equals(Avatar other) {
                        if (ReferenceEquals(other, null)) {
                            return false;
                        }
                        if (ReferenceEquals(other, this)) {
                            return true;
                        }
                        // object.Equals copes with null on either side before it calls
                        // AttachmentPointer's own Equals. Two Avatars with no submessage therefore
                        // match on this field.
                        if (!object.Equals(Avatar_, other.Avatar_)) return false;
                        if (IsProfile != other.IsProfile) return false;
                        // Unknown fields take part in equality, so two messages that differ only
                        // in fields this schema has no case for are not equal.
                        return Equals(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public override int GetHashCode() {
                        // Starts at 1 and XORs in the hash of each field that is present, so unset
                        // fields add nothing. Because XOR doesn't depend on order, the order of
                        // these lines doesn't affect the result.
                        int hash = 1;
                        if (avatar_ != null) hash ^= Avatar_.GetHashCode();
                        if (HasIsProfile) hash ^= IsProfile.GetHashCode();
                        if (_unknownFields != null) {
                            hash ^= _unknownFields.GetHashCode();
                        }
                        return hash;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public override string ToString() {
                        // JsonFormatter.ToDiagnosticString renders the message as JSON text for
                        // logs and debugging, not as the binary wire form.
                        return pb::JsonFormatter.ToDiagnosticString(this);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public void WriteTo(pb::CodedOutputStream output) {
                        // WriteRawMessage hands off to IBufferMessage.InternalWriteTo below, where
                        // the per-field writing happens.
                        output.WriteRawMessage(this);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
                        if (avatar_ != null) {
                            // Tag 10 is (field 1 << 3) | wire type 2, i.e. 8 + 2: a
                            // length-delimited field. WriteMessage then writes the length prefix
                            // followed by the nested message's bytes.
                            output.WriteRawTag(10);
                            output.WriteMessage(Avatar_);
                        }
                        if (HasIsProfile) {
                            // Tag 16 is (field 2 << 3) | wire type 0, i.e. a varint holding 0 or 1
                            // for the bool. It is written whenever the bit is set, including for
                            // false.
                            output.WriteRawTag(16);
                            output.WriteBool(IsProfile);
                        }
                        if (_unknownFields != null) {
                            // Fields this class has no case for are written after the known ones,
                            // so bytes read earlier are emitted again unchanged.
                            _unknownFields.WriteTo(ref output);
                        }
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public int CalculateSize() {
                        int size = 0;
                        if (avatar_ != null) {
                            // One tag byte plus ComputeMessageSize, which covers both the length
                            // prefix and the nested message's own size. This must mirror the
                            // WriteMessage branch in InternalWriteTo.
                            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Avatar_);
                        }
                        if (HasIsProfile) {
                            // One byte for tag 16 plus one byte for the bool varint, so a set
                            // IsProfile always adds 2 bytes, whether true or false.
                            size += 1 + 1;
                        }
                        if (_unknownFields != null) {
                            size += _unknownFields.CalculateSize();
                        }
                        return size;
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public void MergeFrom(Avatar other) {
                        // Merging from null is a no-op rather than an error.
                        if (other == null) {
                            return;
                        }
                        if (other.avatar_ != null) {
                            // An empty AttachmentPointer is created first so the other side's
                            // submessage is merged field by field into ours rather than replacing
                            // it.
                            if (avatar_ == null) {
                                Avatar_ = new global::Belvevio.AttachmentPointer();
                            }
                            Avatar_.MergeFrom(other.Avatar_);
                        }
                        if (other.HasIsProfile) {
                            // Only a set IsProfile on the other side overwrites ours. If other has
                            // the bit off, our value and presence stay as they were.
                            IsProfile = other.IsProfile;
                        }
                        // UnknownFieldSet.MergeFrom combines both sets, and either one may be
                        // null.
                        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    public void MergeFrom(pb::CodedInputStream input) {
                        // ReadRawMessage drives InternalMergeFrom. Because this merges into the
                        // existing instance, fields already set survive unless the input carries a
                        // new value for them.
                        input.ReadRawMessage(this);
                    }

                    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
                        uint tag;
                        // ReadTag returns 0 at the end of the input or of the current
                        // length-limited message, which ends the loop.
                        while ((tag = input.ReadTag()) != 0) {
                            // Wire type 4 marks the end of a group. Returning here hands control
                            // back to whatever is reading the enclosing group.
                            if ((tag & 7) == 4) {
                                // Abort on any end group tag.
                                return;
                            }
                            switch (tag) {
                                default:
                                    // The switch matches whole tags, so any unlisted tag lands
                                    // here and is kept for re-serialization. That includes field 1
                                    // sent as a varint (tag 8) instead of length-delimited.
                                    _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                                    break;
                                case 10: {
                                    // A repeated tag 10 merges into the AttachmentPointer already
                                    // read instead of discarding it, which is how protobuf
                                    // combines repeated embedded messages.
                                    if (avatar_ == null) {
                                        Avatar_ = new global::Belvevio.AttachmentPointer();
                                    }
                                    input.ReadMessage(Avatar_);
                                    break;
                                }
                                case 16: {
                                    // A later tag 16 in the same input overwrites an earlier one:
                                    // last value wins.
                                    IsProfile = input.ReadBool();
                                    break;
                                }
                            }
                        }
                    }

                    /// <summary>
                    /// The parser's factory builds a fresh empty Avatar for every parse, so parsed
                    /// messages share no state.
                    /// </summary>
                    private static readonly pb::MessageParser<Avatar> _parser = new pb::MessageParser<Avatar>(() => new Avatar());
                    private static readonly bool IsProfileDefaultValue = false;
                }

            }
        }

        [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
        public sealed partial class Sticker : pb::IMessage<Sticker>
            , pb::IBufferMessage
        {
            /// <summary>
            /// Holds fields read from the wire that InternalMergeFrom has no case for. It stays
            /// null until the first one arrives, and every use below checks for null.
            /// </summary>
            private pb::UnknownFieldSet _unknownFields;
            /// <summary>
            /// Presence bits for value-type fields. In Sticker only bit 0x1 (StickerId) is used.
            /// </summary>
            private int _hasBits0;

            /// <summary>Field number for the "packId" field.</summary>
            public const int PackIdFieldNumber = 1;
            /// <summary>
            /// Null means unset. The getter substitutes ByteString.Empty, so callers never get null
            /// back.
            /// </summary>
            private pb::ByteString packId_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public pb::ByteString PackId {
                get { return packId_ ?? PackIdDefaultValue; }
                set {
                    // CheckNotNull throws ArgumentNullException on null. To unset the field, call
                    // ClearPackId rather than assigning null.
                    packId_ = pb::ProtoPreconditions.CheckNotNull(value, nameof(value));
                }
            }
            /// <summary>Gets whether the "packId" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasPackId {
                // Presence is non-null, not non-empty. An explicitly assigned empty ByteString
                // still counts as set and is written as tag 10 with length 0.
                get { return packId_ != null; }
            }
            /// <summary>Clears the value of the "packId" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearPackId() {
                packId_ = null;
            }

            /// <summary>Field number for the "packKey" field.</summary>
            public const int PackKeyFieldNumber = 2;
            /// <summary>
            /// Same scheme as packId_: null means unset, and the getter maps that to
            /// ByteString.Empty.
            /// </summary>
            private pb::ByteString packKey_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public pb::ByteString PackKey {
                get { return packKey_ ?? PackKeyDefaultValue; }
                set {
                    packKey_ = pb::ProtoPreconditions.CheckNotNull(value, nameof(value));
                }
            }
            /// <summary>Gets whether the "packKey" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasPackKey {
                // As with HasPackId, an empty but assigned value still counts as present.
                get { return packKey_ != null; }
            }
            /// <summary>Clears the value of the "packKey" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearPackKey() {
                packKey_ = null;
            }

            /// <summary>Field number for the "stickerId" field.</summary>
            public const int StickerIdFieldNumber = 3;
            private uint stickerId_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public uint StickerId {
                // With the bit off the getter returns 0, even if stickerId_ still holds a value
                // left behind by ClearStickerId.
                get { if ((_hasBits0 & 1) != 0) { return stickerId_; } else { return StickerIdDefaultValue; } }
                set {
                    // Any assignment, including 0, sets bit 0x1. An explicit 0 is then written as
                    // tag 24 followed by a one-byte varint 0.
                    _hasBits0 |= 1;
                    stickerId_ = value;
                }
            }
            /// <summary>Gets whether the "stickerId" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasStickerId {
                get { return (_hasBits0 & 1) != 0; }
            }
            /// <summary>Clears the value of the "stickerId" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearStickerId() {
                // Only the bit is cleared. stickerId_ keeps its old number, but the getter,
                // hashing and writing all ignore it.
                _hasBits0 &= ~1;
            }

            /// <summary>Field number for the "data" field.</summary>
            public const int DataFieldNumber = 4;
            /// <summary>
            /// Data has no Has property or bit. Null is the unset state, and the setter below
            /// accepts null without a check, so assigning null clears it.
            /// </summary>
            private global::Belvevio.AttachmentPointer data_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public global::Belvevio.AttachmentPointer Data {
                get { return data_; }
                set {
                    data_ = value;
                }
            }

            /// <summary>Field number for the "emoji" field.</summary>
            public const int EmojiFieldNumber = 5;
            /// <summary>
            /// Null means unset. The getter maps that to the empty string default.
            /// </summary>
            private string emoji_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public string Emoji {
                get { return emoji_ ?? EmojiDefaultValue; }
                set {
                    // Like the byte fields, assigning null throws. Use ClearEmoji to unset.
                    emoji_ = pb::ProtoPreconditions.CheckNotNull(value, nameof(value));
                }
            }
            /// <summary>Gets whether the "emoji" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasEmoji {
                get { return emoji_ != null; }
            }
            /// <summary>Clears the value of the "emoji" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearEmoji() {
                emoji_ = null;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pb::MessageParser<Sticker> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pbr::MessageDescriptor Descriptor {
                // Index 3 is this message's position among DataMessage's nested types in the
                // schema descriptor. It has to stay in step with the order of the nested messages
                // there.
                get { return global::Belvevio.DataMessage.Descriptor.NestedTypes[3]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            pbr::MessageDescriptor pb::IMessage.Descriptor {
                get { return Descriptor; }
            }

            /// <summary>
            /// A new Sticker starts with every field unset: null references and _hasBits0 equal to
            /// 0.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Sticker() {
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Sticker(Sticker other) : this() {
                // Copying _hasBits0 carries StickerId's presence across along with its value.
                _hasBits0 = other._hasBits0;
                // ByteString and string are immutable types, so sharing these references with the
                // source can't let later changes leak between the two objects.
                packId_ = other.packId_;
                packKey_ = other.packKey_;
                stickerId_ = other.stickerId_;
                // data_ is the one field holding a mutable message, so it goes through Clone. A
                // null source stays null.
                data_ = other.data_ != null ? other.data_.Clone() : null;
                emoji_ = other.emoji_;
                _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Sticker Clone() {
                // Clone delegates to the copy constructor above, so any new field must be copied
                // there too.
                return new Sticker(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override bool Equals(object other) {
                return Equals(other as Sticker);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool Equals(Sticker other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                // The comparison uses getters, i.e. effective values. An unset PackId and one set
                // to ByteString.Empty compare equal here, and ByteString's == compares contents,
                // not references.
                if (PackId != other.PackId) return false;
                if (PackKey != other.PackKey) return false;
                // For the same reason, an unset StickerId and an explicit 0 compare equal.
                if (StickerId != other.StickerId) return false;
                if (!object.Equals(Data, other.Data)) return false;
                // String == compares characters ordinally, so emoji that look the same but are
                // encoded differently are not equal.
                if (Emoji != other.Emoji) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override int GetHashCode() {
                int hash = 1;
                // Only present fields are mixed into the hash, using the same XOR scheme as
                // Avatar.
                if (HasPackId) hash ^= PackId.GetHashCode();
                if (HasPackKey) hash ^= PackKey.GetHashCode();
                if (HasStickerId) hash ^= StickerId.GetHashCode();
                if (data_ != null) hash ^= Data.GetHashCode();
                if (HasEmoji) hash ^= Emoji.GetHashCode();
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override string ToString() {
                return pb::JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void WriteTo(pb::CodedOutputStream output) {
                output.WriteRawMessage(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
                // Fields are written in ascending field number. Tags follow (number << 3) | wire
                // type: 10 is field 1 and 18 is field 2, both length-delimited.
                if (HasPackId) {
                    output.WriteRawTag(10);
                    output.WriteBytes(PackId);
                }
                if (HasPackKey) {
                    output.WriteRawTag(18);
                    output.WriteBytes(PackKey);
                }
                if (HasStickerId) {
                    output.WriteRawTag(24);
                    // Tag 24 is field 3 with varint wire type. The varint takes 1 byte below 128;
                    // for example, 300 is written as the two bytes 0xAC 0x02.
                    output.WriteUInt32(StickerId);
                }
                if (data_ != null) {
                    // Tag 34 is field 4, length-delimited. The nested message is preceded by its
                    // byte length.
                    output.WriteRawTag(34);
                    output.WriteMessage(Data);
                }
                if (HasEmoji) {
                    output.WriteRawTag(42);
                    // Tag 42 is field 5. WriteString writes the UTF-8 byte length and then the
                    // UTF-8 bytes.
                    output.WriteString(Emoji);
                }
                if (_unknownFields != null) {
                    _unknownFields.WriteTo(ref output);
                }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public int CalculateSize() {
                // This must count exactly what InternalWriteTo emits. Each tag here costs one byte
                // because field numbers 1 to 15 fit in a single tag byte.
                int size = 0;
                if (HasPackId) {
                    // ComputeBytesSize is the varint length prefix plus the byte count. For
                    // example, a 16-byte PackId gives 1 + 16 = 17, and with the tag byte the total
                    // is 18.
                    size += 1 + pb::CodedOutputStream.ComputeBytesSize(PackId);
                }
                if (HasPackKey) {
                    size += 1 + pb::CodedOutputStream.ComputeBytesSize(PackKey);
                }
                if (HasStickerId) {
                    // For example, StickerId 300 needs a 2-byte varint, so this adds 1 + 2 = 3.
                    size += 1 + pb::CodedOutputStream.ComputeUInt32Size(StickerId);
                }
                if (data_ != null) {
                    size += 1 + pb::CodedOutputStream.ComputeMessageSize(Data);
                }
                if (HasEmoji) {
                    // ComputeStringSize counts UTF-8 bytes, not chars. A single emoji often takes
                    // four bytes plus its one-byte length prefix.
                    size += 1 + pb::CodedOutputStream.ComputeStringSize(Emoji);
                }
                if (_unknownFields != null) {
                    size += _unknownFields.CalculateSize();
                }
                return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void MergeFrom(Sticker other) {
                // As in Avatar, merging from null leaves this message untouched.
                if (other == null) {
                    return;
                }
                if (other.HasPackId) {
                    // Set scalar and byte fields on the other side replace ours. Fields unset
                    // there leave ours unchanged.
                    PackId = other.PackId;
                }
                if (other.HasPackKey) {
                    PackKey = other.PackKey;
                }
                if (other.HasStickerId) {
                    StickerId = other.StickerId;
                }
                if (other.data_ != null) {
                    // A missing Data is created empty first, so the other side's AttachmentPointer
                    // is merged into it rather than assigned by reference.
                    if (data_ == null) {
                        Data = new global::Belvevio.AttachmentPointer();
                    }
                    Data.MergeFrom(other.Data);
                }
                if (other.HasEmoji) {
                    Emoji = other.Emoji;
                }
                // Unknown fields from both sides are combined rather than replaced.
                _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void MergeFrom(pb::CodedInputStream input) {
                // Parsing into an existing Sticker merges, so call Parser.ParseFrom or start from
                // new Sticker() to get only the input's fields.
                input.ReadRawMessage(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
                uint tag;
                // Reading stops when ReadTag returns 0 at the end of this message's bytes.
                while ((tag = input.ReadTag()) != 0) {
                    if ((tag & 7) == 4) {
                        // Abort on any end group tag.
                        return;
                    }
                    switch (tag) {
                        default:
                            // Every tag not matched below, including a known field number with an
                            // unexpected wire type, is preserved in _unknownFields.
                            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                            break;
                        case 10: {
                            // Goes through the property setter. A repeated tag 10 replaces the
                            // earlier PackId.
                            PackId = input.ReadBytes();
                            break;
                        }
                        case 18: {
                            PackKey = input.ReadBytes();
                            break;
                        }
                        case 24: {
                            // Goes through the setter, so bit 0x1 is set even when the decoded
                            // value is 0.
                            StickerId = input.ReadUInt32();
                            break;
                        }
                        case 34: {
                            // Repeated tag 34 entries merge into the same AttachmentPointer
                            // instead of replacing it.
                            if (data_ == null) {
                                Data = new global::Belvevio.AttachmentPointer();
                            }
                            input.ReadMessage(Data);
                            break;
                        }
                        case 42: {
                            // ReadString decodes the length-prefixed UTF-8 bytes, and a later tag
                            // 42 replaces an earlier Emoji.
                            Emoji = input.ReadString();
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// The factory gives each parse a fresh, empty Sticker.
            /// </summary>
            private static readonly pb::MessageParser<Sticker> _parser = new pb::MessageParser<Sticker>(() => new Sticker());
            /// <summary>
            /// These defaults are what the getters return for unset fields, so PackId and PackKey
            /// read as an empty ByteString rather than null.
            /// </summary>
            private static readonly pb::ByteString PackIdDefaultValue = pb::ByteString.Empty;
            private static readonly pb::ByteString PackKeyDefaultValue = pb::ByteString.Empty;
            /// <summary>
            /// StickerId reads as 0 when unset, which is why HasStickerId is the only way to tell
            /// "unset" from "set to 0".
            /// </summary>
            private static readonly uint StickerIdDefaultValue = 0;
            private static readonly string EmojiDefaultValue = "";

        }

        [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
        public sealed partial class Reaction : pb::IMessage<Reaction>
            , pb::IBufferMessage
        {
            /// <summary>
            /// Null until InternalMergeFrom meets a tag it has no case for.
            /// </summary>
            private pb::UnknownFieldSet _unknownFields;
            /// <summary>
            /// Bit 0x1 tracks Remove and bit 0x2 tracks TargetSentTimestamp, so each can be set and
            /// cleared without touching the other.
            /// </summary>
            private int _hasBits0;

            /// <summary>Field number for the "emoji" field.</summary>
            public const int EmojiFieldNumber = 1;
            /// <summary>
            /// Null means unset. The getter maps it to the empty string.
            /// </summary>
            private string emoji_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public string Emoji {
                get { return emoji_ ?? EmojiDefaultValue; }
                set {
                    emoji_ = pb::ProtoPreconditions.CheckNotNull(value, nameof(value));
                }
            }
            /// <summary>Gets whether the "emoji" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasEmoji {
                get { return emoji_ != null; }
            }
            /// <summary>Clears the value of the "emoji" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearEmoji() {
                emoji_ = null;
            }

            /// <summary>Field number for the "remove" field.</summary>
            public const int RemoveFieldNumber = 2;
            private bool remove_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool Remove {
                // Reads as false when bit 0x1 is off, so only HasRemove tells an explicit false
                // from an absent one.
                get { if ((_hasBits0 & 1) != 0) { return remove_; } else { return RemoveDefaultValue; } }
                set {
                    // Any assignment, false included, marks Remove as present.
                    _hasBits0 |= 1;
                    remove_ = value;
                }
            }
            /// <summary>Gets whether the "remove" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasRemove {
                get { return (_hasBits0 & 1) != 0; }
            }
            /// <summary>Clears the value of the "remove" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearRemove() {
                // Clears only bit 0x1, leaving TargetSentTimestamp's bit 0x2 as it was.
                _hasBits0 &= ~1;
            }

            /// <summary>Field number for the "targetAuthorAci" field.</summary>
            public const int TargetAuthorAciFieldNumber = 4;
            private string targetAuthorAci_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public string TargetAuthorAci {
                // Null means unset, mapped to the empty string. Assigning null throws, so use
                // ClearTargetAuthorAci to unset.
                get { return targetAuthorAci_ ?? TargetAuthorAciDefaultValue; }
                set {
                    targetAuthorAci_ = pb::ProtoPreconditions.CheckNotNull(value, nameof(value));
                }
            }
            /// <summary>Gets whether the "targetAuthorAci" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasTargetAuthorAci {
                get { return targetAuthorAci_ != null; }
            }
            /// <summary>Clears the value of the "targetAuthorAci" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearTargetAuthorAci() {
                targetAuthorAci_ = null;
            }

            /// <summary>Field number for the "targetSentTimestamp" field.</summary>
            public const int TargetSentTimestampFieldNumber = 5;
            private ulong targetSentTimestamp_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public ulong TargetSentTimestamp {
                // Uses bit 0x2. For example, with both value fields set _hasBits0 is 3, and the
                // getter returns the stored timestamp because 3 & 2 is nonzero.
                get { if ((_hasBits0 & 2) != 0) { return targetSentTimestamp_; } else { return TargetSentTimestampDefaultValue; } }
                set {
                    // Setting the timestamp ORs in 2. From 1 (only Remove set) this gives 3.
                    _hasBits0 |= 2;
                    targetSentTimestamp_ = value;
                }
            }
            /// <summary>Gets whether the "targetSentTimestamp" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasTargetSentTimestamp {
                get { return (_hasBits0 & 2) != 0; }
            }
            /// <summary>Clears the value of the "targetSentTimestamp" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearTargetSentTimestamp() {
                // For example, 3 & ~2 leaves 1: the timestamp becomes unset and Remove stays set.
                _hasBits0 &= ~2;
            }

            /// <summary>Field number for the "targetAuthorAciBinary" field.</summary>
            public const int TargetAuthorAciBinaryFieldNumber = 6;
            private pb::ByteString targetAuthorAciBinary_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public pb::ByteString TargetAuthorAciBinary {
                // Null means unset. The getter then yields ByteString.Empty rather than null.
                get { return targetAuthorAciBinary_ ?? TargetAuthorAciBinaryDefaultValue; }
                set {
                    targetAuthorAciBinary_ = pb::ProtoPreconditions.CheckNotNull(value, nameof(value));
                }
            }
            /// <summary>Gets whether the "targetAuthorAciBinary" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasTargetAuthorAciBinary {
                // As with the other byte fields, an assigned empty ByteString still counts as
                // present.
                get { return targetAuthorAciBinary_ != null; }
            }
            /// <summary>Clears the value of the "targetAuthorAciBinary" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearTargetAuthorAciBinary() {
                targetAuthorAciBinary_ = null;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pb::MessageParser<Reaction> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pbr::MessageDescriptor Descriptor {
                // Index 4 is this message's slot among DataMessage's nested types and must match
                // the schema's order.
                get { return global::Belvevio.DataMessage.Descriptor.NestedTypes[4]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            pbr::MessageDescriptor pb::IMessage.Descriptor {
                get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Reaction() {
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Reaction(Reaction other) : this() {
                // Copying _hasBits0 keeps both Remove and TargetSentTimestamp presence in the
                // copy.
                _hasBits0 = other._hasBits0;
                emoji_ = other.emoji_;
                remove_ = other.remove_;
                targetAuthorAci_ = other.targetAuthorAci_;
                targetSentTimestamp_ = other.targetSentTimestamp_;
                // Every field copied here is a value type, string or ByteString, so plain
                // assignment gives a copy whose later changes don't affect the source.
                targetAuthorAciBinary_ = other.targetAuthorAciBinary_;
                _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Reaction Clone() {
                // Clone relies on the copy constructor, which must be extended whenever a field is
                // added.
                return new Reaction(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override bool Equals(object other) {
                return Equals(other as Reaction);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool Equals(Reaction other) {
                if (ReferenceEquals(other, null)) {
                    return false;
                }
                if (ReferenceEquals(other, this)) {
                    return true;
                }
                // Compared by effective value: an unset Emoji equals one set to the empty string.
                if (Emoji != other.Emoji) return false;
                // An unset Remove and an explicit false compare equal.
                if (Remove != other.Remove) return false;
                if (TargetAuthorAci != other.TargetAuthorAci) return false;
                if (TargetSentTimestamp != other.TargetSentTimestamp) return false;
                // ByteString's == compares the bytes themselves, not the instances.
                if (TargetAuthorAciBinary != other.TargetAuthorAciBinary) return false;
                // Messages that differ only in unknown fields are reported as not equal.
                return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override int GetHashCode() {
                int hash = 1;
                // Only present fields feed the XOR hash, and each absent field contributes
                // nothing.
                if (HasEmoji) hash ^= Emoji.GetHashCode();
                if (HasRemove) hash ^= Remove.GetHashCode();
                if (HasTargetAuthorAci) hash ^= TargetAuthorAci.GetHashCode();
                if (HasTargetSentTimestamp) hash ^= TargetSentTimestamp.GetHashCode();
                if (HasTargetAuthorAciBinary) hash ^= TargetAuthorAciBinary.GetHashCode();
                if (_unknownFields != null) {
                    hash ^= _unknownFields.GetHashCode();
                }
                return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override string ToString() {
                // Produces JSON text for debugging through JsonFormatter, not the binary wire
                // form.
                return pb::JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void WriteTo(pb::CodedOutputStream output) {
                // Hands off to the IBufferMessage write path, the same route Sticker and Avatar
                // use.
                output.WriteRawMessage(this);
            }
        }
    }
}
#endregion

}

#endregion Designer generated code
