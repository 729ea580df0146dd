#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Belvevio {

  #region Messages
	public sealed partial class SyncMessage : pb::IMessage<SyncMessage>
      , pb::IBufferMessage
  {
    #region Nested types
    /// <summary>Container for nested types declared in the SyncMessage message type.</summary>
    public static partial class Types {
      public sealed partial class Sent : pb::IMessage<Sent>
          , pb::IBufferMessage
      {
        #region Nested types
        /// <summary>Container for nested types declared in the Sent message type.</summary>
        public static partial class Types {
          /// <summary>
          /// One recipient of a sent story: a destination id held as text, as bytes or both, a list
          /// of distribution list ids, and a reply flag. The debugger shows it through ToString,
          /// which gives its JSON form.
          /// </summary>
          [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
          public sealed class StoryMessageRecipient : pb::IMessage<StoryMessageRecipient>
              , pb::IBufferMessage
          {
            /// <summary>
            /// Shared by every caller. The factory lambda makes an empty instance, which the parser
            /// then fills through MergeFrom.
            /// </summary>
            private static readonly pb::MessageParser<StoryMessageRecipient> _parser = new pb::MessageParser<StoryMessageRecipient>(() => new StoryMessageRecipient());
            /// <summary>
            /// Collects fields whose tags InternalMergeFrom has no case for. It stays null until
            /// the first such field arrives, and InternalWriteTo writes it back after the known
            /// fields.
            /// </summary>
            private pb::UnknownFieldSet _unknownFields;
            /// <summary>
            /// Presence bits for value-type fields, because a bare bool can't tell unset from
            /// false. Only bit 0 (value 1) is used, for IsAllowedToReply.
            /// </summary>
            private int _hasBits0;

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pb::MessageParser<StoryMessageRecipient> Parser { get { return _parser; } }

            /// <summary>
            /// Takes entry 1 of Sent's nested message types. The index must match the order of the
            /// nested types in the schema descriptor, or this returns another type's descriptor.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pbr::MessageDescriptor Descriptor {
              get { return global::Belvevio.SyncMessage.Types.Sent.Descriptor.NestedTypes[1]; }
            }

            /// <summary>
            /// Explicit interface member, so code that reflects through IMessage gets the same
            /// static descriptor.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            pbr::MessageDescriptor pb::IMessage.Descriptor {
              get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public StoryMessageRecipient() {
            }

            /// <summary>
            /// Strings and ByteString are immutable, so they are shared by reference. The list is
            /// cloned, so later edits to either copy's list don't reach the other. Copying
            /// _hasBits0 carries IsAllowedToReply's presence over along with its value.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public StoryMessageRecipient(StoryMessageRecipient other) : this() {
              _hasBits0 = other._hasBits0;
              destinationServiceId_ = other.destinationServiceId_;
              distributionListIds_ = other.distributionListIds_.Clone();
              isAllowedToReply_ = other.isAllowedToReply_;
              destinationServiceIdBinary_ = other.destinationServiceIdBinary_;
              _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
            }

            /// <summary>
            /// Gives an independent copy through the copy constructor, including unknown fields.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public StoryMessageRecipient Clone() {
              return new StoryMessageRecipient(this);
            }

            /// <summary>Field number for the "destinationServiceId" field.</summary>
            public const int DestinationServiceIdFieldNumber = 1;
            /// <summary>
            /// Returned by the getter while the field is absent, so readers never see null.
            /// </summary>
            private static readonly string DestinationServiceIdDefaultValue = "";

            /// <summary>
            /// Null means absent, and HasDestinationServiceId reads exactly this.
            /// </summary>
            private string destinationServiceId_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public string DestinationServiceId {
              // Absent and set-to-default read the same here. Use HasDestinationServiceId to tell
              // them apart.
              get { return destinationServiceId_ ?? DestinationServiceIdDefaultValue; }
              set {
                // CheckNotNull throws ArgumentNullException on null, so the only way to make the
                // field absent again is ClearDestinationServiceId.
                destinationServiceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
              }
            }
            /// <summary>Gets whether the destinationServiceId field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasDestinationServiceId {
              get { return destinationServiceId_ != null; }
            }
            /// <summary>Clears the value of the destinationServiceId field</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearDestinationServiceId() {
              // Back to null: HasDestinationServiceId turns false, and the field drops out of
              // writing, sizing and hashing.
              destinationServiceId_ = null;
            }

            /// <summary>Field number for the "distributionListIds" field.</summary>
            public const int DistributionListIdsFieldNumber = 2;
            /// <summary>
            /// Tag 18 is (field 2 &lt;&lt; 3) | wire type 2, length-delimited. Each string is
            /// written with its own tag.
            /// </summary>
            private static readonly pb::FieldCodec<string> _repeated_distributionListIds_codec
                = pb::FieldCodec.ForString(18);
            /// <summary>
            /// Readonly and never null, with no setter. Callers change the list in place, and an
            /// empty list writes nothing.
            /// </summary>
            private readonly pbc::RepeatedField<string> distributionListIds_ = new pbc::RepeatedField<string>();
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public pbc::RepeatedField<string> DistributionListIds {
              get { return distributionListIds_; }
            }

            /// <summary>Field number for the "isAllowedToReply" field.</summary>
            public const int IsAllowedToReplyFieldNumber = 3;
            private static readonly bool IsAllowedToReplyDefaultValue = false;

            private bool isAllowedToReply_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool IsAllowedToReply {
              // Reads the stored value only when bit 0 is set. For example, after IsAllowedToReply
              // = true and then ClearIsAllowedToReply, isAllowedToReply_ still holds true, but the
              // getter returns the default false.
              get { if ((_hasBits0 & 1) != 0) { return isAllowedToReply_; } else { return IsAllowedToReplyDefaultValue; } }
              set {
                // Setting marks presence even when the value is false, so an explicit false is
                // still written (tag 24 plus one byte).
                _hasBits0 |= 1;
                isAllowedToReply_ = value;
              }
            }
            /// <summary>Gets whether the "isAllowedToReply" field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasIsAllowedToReply {
              get { return (_hasBits0 & 1) != 0; }
            }
            /// <summary>Clears the value of the "isAllowedToReply" field</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearIsAllowedToReply() {
              // Clears only the presence bit. The stale stored value is left in place and ignored
              // by the getter.
              _hasBits0 &= ~1;
            }

            /// <summary>Field number for the "destinationServiceIdBinary" field.</summary>
            public const int DestinationServiceIdBinaryFieldNumber = 5;
            private static readonly pb::ByteString DestinationServiceIdBinaryDefaultValue = pb::ByteString.Empty;

            /// <summary>
            /// Null means absent, like destinationServiceId_.
            /// </summary>
            private pb::ByteString destinationServiceIdBinary_;
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public pb::ByteString DestinationServiceIdBinary {
              // Falls back to ByteString.Empty while absent. Check HasDestinationServiceIdBinary
              // to tell absent from set-to-empty.
              get { return destinationServiceIdBinary_ ?? DestinationServiceIdBinaryDefaultValue; }
              set {
                // Rejects null the same way as the string setter. ClearDestinationServiceIdBinary
                // is the way to unset the field.
                destinationServiceIdBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
              }
            }
            /// <summary>Gets whether the destinationServiceIdBinary field is set</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool HasDestinationServiceIdBinary {
              get { return destinationServiceIdBinary_ != null; }
            }
            /// <summary>Clears the value of the destinationServiceIdBinary field</summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void ClearDestinationServiceIdBinary() {
              destinationServiceIdBinary_ = null;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override bool Equals(object other) {
              // The as-cast gives null for other types, and the typed overload then returns false.
              return Equals(other as StoryMessageRecipient);
            }

            /// <summary>
            /// Checks null and identity first. It then compares fields through their getters, so an
            /// absent field compares as its default. After that come the list, element by element,
            /// and the unknown fields.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool Equals(StoryMessageRecipient other) {
              if (ReferenceEquals(other, null)) {
                return false;
              }
              if (ReferenceEquals(other, this)) {
                return true;
              }
              // String == compares by value, not by reference.
              if (DestinationServiceId != other.DestinationServiceId) return false;
              if(!distributionListIds_.Equals(other.distributionListIds_)) return false;
              if (IsAllowedToReply != other.IsAllowedToReply) return false;
              // ByteString == compares byte content.
              if (DestinationServiceIdBinary != other.DestinationServiceIdBinary) return false;
              // Static object.Equals counts two null unknown-field sets as equal.
              return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override int GetHashCode() {
              // Starts at 1 and XORs in the hash of each present optional field. The list is
              // always mixed in, even when empty.
              int hash = 1;
              if (HasDestinationServiceId) hash ^= DestinationServiceId.GetHashCode();
              hash ^= distributionListIds_.GetHashCode();
              if (HasIsAllowedToReply) hash ^= IsAllowedToReply.GetHashCode();
              if (HasDestinationServiceIdBinary) hash ^= DestinationServiceIdBinary.GetHashCode();
              if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
              }
              return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override string ToString() {
              // JSON text for logs and the debugger. It is not the wire encoding.
              return pb::JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void WriteTo(pb::CodedOutputStream output) {
              // WriteRawMessage calls back into InternalWriteTo below.
              output.WriteRawMessage(this);
            }
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
              // Writes only present fields, in field-number order 1, 2, 3, 5. Tag 10 is (1 << 3) |
              // 2: field 1, length-delimited.
              if (HasDestinationServiceId) {
                output.WriteRawTag(10);
                output.WriteString(DestinationServiceId);
              }
              // Writes one tagged entry per element, and nothing for an empty list.
              distributionListIds_.WriteTo(ref output, _repeated_distributionListIds_codec);
              if (HasIsAllowedToReply) {
                // Tag 24 is (3 << 3) | 0: field 3 as a varint.
                output.WriteRawTag(24);
                output.WriteBool(IsAllowedToReply);
              }
              if (HasDestinationServiceIdBinary) {
                // Tag 42 is (5 << 3) | 2: field 5, length-delimited.
                output.WriteRawTag(42);
                output.WriteBytes(DestinationServiceIdBinary);
              }
              // Unknown fields go last, so a read-then-write keeps them but may move them after
              // the known fields.
              if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
              }
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public int CalculateSize() {
              // Must count exactly the bytes InternalWriteTo writes. When this message is nested
              // in another, its length prefix is taken from this size.
              int size = 0;
              if (HasDestinationServiceId) {
                // One byte for tag 10, plus ComputeStringSize, which counts the length prefix and
                // the UTF-8 bytes. For "abc" that is 1 + 1 + 3 = 5.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(DestinationServiceId);
              }
              size += distributionListIds_.CalculateSize(_repeated_distributionListIds_codec);
              if (HasIsAllowedToReply) {
                // One byte for tag 24 and one for the bool varint (0 or 1).
                size += 1 + 1;
              }
              if (HasDestinationServiceIdBinary) {
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(DestinationServiceIdBinary);
              }
              if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
              }
              return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void MergeFrom(StoryMessageRecipient other) {
              if (other == null) {
                return;
              }
              if (other.HasDestinationServiceId) {
                DestinationServiceId = other.DestinationServiceId;
              }
              // Appends rather than replaces. Merging ["x","y"] into ["x"] gives ["x","x","y"].
              distributionListIds_.Add(other.distributionListIds_);
              if (other.HasIsAllowedToReply) {
                IsAllowedToReply = other.IsAllowedToReply;
              }
              if (other.HasDestinationServiceIdBinary) {
                DestinationServiceIdBinary = other.DestinationServiceIdBinary;
              }
              // Combines both unknown-field sets, so nothing already gathered on this instance is
              // lost.
              _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void MergeFrom(pb::CodedInputStream input) {
              // Merges into existing state instead of resetting it first. ReadRawMessage calls
              // back into InternalMergeFrom.
              input.ReadRawMessage(this);
            }
            [global::System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
              uint tag;
              // ReadTag gives 0 at the end of the input, which ends the loop.
              while ((tag = input.ReadTag()) != 0) {
              // The low 3 bits of a tag are the wire type, and 4 is end-group. Returning hands
              // control back to whoever opened the group.
              if ((tag & 7) == 4) {
                // Abort on any end group tag.
                return;
              }
              switch(tag) {
                  default:
                    // Also catches a known field number sent with an unexpected wire type. For
                    // example, field 3 arriving as tag 26 ((3 << 3) | 2) lands here and not in the
                    // bool case.
                    _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                  case 10: {
                    // If field 1 occurs more than once, the setter overwrites each time, so the
                    // last value wins.
                    DestinationServiceId = input.ReadString();
                    break;
                  }
                  case 18: {
                    // Adds every entry this tag carries to what is already in the list.
                    distributionListIds_.AddEntriesFrom(ref input, _repeated_distributionListIds_codec);
                    break;
                  }
                  case 24: {
                    // Goes through the setter, so bit 0 is set even for a decoded false.
                    IsAllowedToReply = input.ReadBool();
                    break;
                  }
                  case 42: {
                    // As with field 1, a later occurrence replaces an earlier one.
                    DestinationServiceIdBinary = input.ReadBytes();
                    break;
                  }
                }
              }
            }

          }

        }
        #endregion

      }

      /// <summary>
      /// Contacts record: an optional attachment pointer (Blob) and an optional complete flag.
      /// Blob's presence is a null check, while Complete's presence is bit 0 of _hasBits0.
      /// </summary>
      [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
      public sealed class Contacts : pb::IMessage<Contacts>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Same pattern as the other parsers: an empty instance filled by MergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<Contacts> _parser = new pb::MessageParser<Contacts>(() => new Contacts());
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Bit 0 (value 1) marks Complete as present. No other bit is used.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<Contacts> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Entry 1 of SyncMessage's nested types. It must line up with the schema's declaration
          // order.
          get { return global::Belvevio.SyncMessage.Descriptor.NestedTypes[1]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Contacts() {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Contacts(Contacts other) : this() {
          _hasBits0 = other._hasBits0;
          // Blob is cloned deeply so the copy's attachment is independent. A null Blob stays null.
          blob_ = other.blob_ != null ? other.blob_.Clone() : null;
          complete_ = other.complete_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Contacts Clone() {
          return new Contacts(this);
        }

        /// <summary>Field number for the "blob" field.</summary>
        public const int BlobFieldNumber = 1;
        /// <summary>
        /// Null means absent. Unlike the string fields there is no Has or Clear member, and setting
        /// null clears it.
        /// </summary>
        private AttachmentPointer blob_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public AttachmentPointer Blob {
          get { return blob_; }
          set {
            // Accepts null without a check, which leaves the field absent.
            blob_ = value;
          }
        }

        /// <summary>Field number for the "complete" field.</summary>
        public const int CompleteFieldNumber = 2;
        private static readonly bool CompleteDefaultValue = false;

        private bool complete_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Complete {
          // Returns false while bit 0 is clear, whatever complete_ holds.
          get { if ((_hasBits0 & 1) != 0) { return complete_; } else { return CompleteDefaultValue; } }
          set {
            _hasBits0 |= 1;
            complete_ = value;
          }
        }
        /// <summary>Gets whether the "complete" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasComplete {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "complete" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearComplete() {
          // Drops only the presence bit. complete_ keeps its old value but is no longer read.
          _hasBits0 &= ~1;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as Contacts);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(Contacts other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // object.Equals handles null on either side before calling AttachmentPointer's own
          // Equals.
          if (!object.Equals(Blob, other.Blob)) return false;
          if (Complete != other.Complete) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          // Only a present Blob adds to the hash. An absent Blob and an absent Complete change
          // nothing.
          if (blob_ != null) hash ^= Blob.GetHashCode();
          if (HasComplete) hash ^= Complete.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          // Tag 10 is field 1, length-delimited. WriteMessage writes the nested message's length
          // and then its bytes.
          if (blob_ != null) {
            output.WriteRawTag(10);
            output.WriteMessage(Blob);
          }
          if (HasComplete) {
            // Tag 16 is (2 << 3) | 0: field 2 as a varint.
            output.WriteRawTag(16);
            output.WriteBool(Complete);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (blob_ != null) {
            // One tag byte plus ComputeMessageSize, which adds the length-prefix bytes to Blob's
            // own CalculateSize.
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Blob);
          }
          if (HasComplete) {
            size += 1 + 1;
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Contacts other) {
          if (other == null) {
            return;
          }
          // Merges Blob field by field instead of replacing it. An empty target is made first, so
          // this instance never shares other's Blob object.
          if (other.blob_ != null) {
            if (blob_ == null) {
              Blob = new global::Belvevio.AttachmentPointer();
            }
            Blob.MergeFrom(other.Blob);
          }
          if (other.HasComplete) {
            Complete = other.Complete;
          }
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          while ((tag = input.ReadTag()) != 0) {
          if ((tag & 7) == 4) {
            // Abort on any end group tag.
            return;
          }
          switch(tag) {
              default:
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // The first occurrence of field 1 creates Blob. A later occurrence merges into the
                // same instance, so its fields are combined with the earlier ones, not replacing
                // them.
                if (blob_ == null) {
                  Blob = new global::Belvevio.AttachmentPointer();
                }
                // Reads the length prefix and then parses that many bytes into Blob.
                input.ReadMessage(Blob);
                break;
              }
              case 16: {
                // Sets bit 0 as well, so a decoded false still counts as present.
                Complete = input.ReadBool();
                break;
              }
            }
          }
        }

      }

      [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
      public sealed partial class Blocked : pb::IMessage<Blocked>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Blocked carries only repeated fields, so it has no presence bits: an empty list is the
        /// absent state. This holds fields with unrecognised tags, and InternalWriteTo writes them
        /// back last.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<Blocked> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Entry 2 of SyncMessage's nested types.
          get { return global::Belvevio.SyncMessage.Descriptor.NestedTypes[2]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Blocked() {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Blocked(Blocked other) : this() {
          // Every list is cloned, so changes to the copy's lists never reach the original.
          numbers_ = other.numbers_.Clone();
          acis_ = other.acis_.Clone();
          groupIds_ = other.groupIds_.Clone();
          acisBinary_ = other.acisBinary_.Clone();
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Blocked Clone() {
          return new Blocked(this);
        }

        /// <summary>Field number for the "numbers" field.</summary>
        public const int NumbersFieldNumber = 1;
        /// <summary>
        /// Field 1, strings. Readonly and never null, and changed in place through Numbers.
        /// </summary>
        private readonly pbc::RepeatedField<string> numbers_ = new pbc::RepeatedField<string>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<string> Numbers {
          get { return numbers_; }
        }

        /// <summary>Field number for the "acis" field.</summary>
        public const int AcisFieldNumber = 3;
        /// <summary>
        /// Field 3, although it is declared second. The wire position comes from AcisFieldNumber,
        /// not from the order of declaration.
        /// </summary>
        private readonly pbc::RepeatedField<string> acis_ = new pbc::RepeatedField<string>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<string> Acis {
          get { return acis_; }
        }

        /// <summary>Field number for the "groupIds" field.</summary>
        public const int GroupIdsFieldNumber = 2;
        /// <summary>
        /// Field 2, byte strings.
        /// </summary>
        private readonly pbc::RepeatedField<pb::ByteString> groupIds_ = new pbc::RepeatedField<pb::ByteString>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<pb::ByteString> GroupIds {
          get { return groupIds_; }
        }

        /// <summary>Field number for the "acisBinary" field.</summary>
        public const int AcisBinaryFieldNumber = 4;
        /// <summary>
        /// Field 4, byte strings.
        /// </summary>
        private readonly pbc::RepeatedField<pb::ByteString> acisBinary_ = new pbc::RepeatedField<pb::ByteString>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<pb::ByteString> AcisBinary {
          get { return acisBinary_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
          // Non-Blocked values, and null, end up false in the typed overload.
          return Equals(other as Blocked);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(Blocked other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Compares the lists in order and element by element, so ["a","b"] and ["b","a"] are not
          // equal.
          if(!numbers_.Equals(other.numbers_)) return false;
          if(!acis_.Equals(other.acis_)) return false;
          if(!groupIds_.Equals(other.groupIds_)) return false;
          if(!acisBinary_.Equals(other.acisBinary_)) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          // All four lists are always mixed in. Only unknown fields are skipped when null.
          hash ^= numbers_.GetHashCode();
          hash ^= acis_.GetHashCode();
          hash ^= groupIds_.GetHashCode();
          hash ^= acisBinary_.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          // Written in field-number order 1, 2, 3, 4 (numbers, groupIds, acis, acisBinary), not in
          // declaration order. Empty lists write nothing.
          numbers_.WriteTo(ref output, _repeated_numbers_codec);
          groupIds_.WriteTo(ref output, _repeated_groupIds_codec);
          acis_.WriteTo(ref output, _repeated_acis_codec);
          acisBinary_.WriteTo(ref output, _repeated_acisBinary_codec);
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
          // The sum doesn't depend on order, so the different order from InternalWriteTo still
          // gives the same total.
          int size = 0;
          size += numbers_.CalculateSize(_repeated_numbers_codec);
          size += acis_.CalculateSize(_repeated_acis_codec);
          size += groupIds_.CalculateSize(_repeated_groupIds_codec);
          size += acisBinary_.CalculateSize(_repeated_acisBinary_codec);
          // Adds the unknown fields' bytes, since InternalWriteTo writes them too.
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

      }

    }
    #endregion

  }

  #endregion

}

#endregion Designer generated code
