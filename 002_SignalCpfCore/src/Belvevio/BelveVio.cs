/*
 * Protocol Buffers message classes nested in DataMessage.Types: PollVote, PinMessage and
 * UnpinMessage each hold a target author byte string and a target sent timestamp. PollVote adds a
 * list of option indexes and a vote count. PinMessage adds a pin duration that is either a number
 * of seconds or a forever flag. Byte-string presence is a non-null reference, scalar presence is a
 * bit in _hasBits0, and the pin duration is a case enum sharing one object slot. For PollVote and
 * PinMessage, WriteTo and MergeFrom(CodedInputStream) pass the message to the stream, which calls
 * back into InternalWriteTo or InternalMergeFrom, and CalculateSize mirrors the write path field
 * for field.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Belvevio {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class DataMessage : pb::IMessage<DataMessage>
      , pb::IBufferMessage
  {
    #region Nested types
    /// <summary>Container for nested types declared in the DataMessage message type.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static partial class Types {
      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed partial class PollVote : pb::IMessage<PollVote>
          , pb::IBufferMessage
      {
        /// <summary>
        /// One parser is shared by every PollVote; its factory makes an empty instance, which
        /// parsing then fills through MergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<PollVote> _parser = new pb::MessageParser<PollVote>(() => new PollVote());

        /// <summary>
        /// Empty byte string used as the reported value of the author field while
        /// targetAuthorAciBinary_ is null.
        /// </summary>
        private static readonly pb::ByteString TargetAuthorAciBinaryDefaultValue = pb::ByteString.Empty;

        /// <summary>Gets whether the "targetAuthorAciBinary" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasTargetAuthorAciBinary {
          // Presence of the byte field is a non-null reference, not a bit, so a field that was set
          // to a zero-length ByteString still counts as present.
          get { return targetAuthorAciBinary_ != null; }
        }
        /// <summary>Clears the value of the "targetAuthorAciBinary" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTargetAuthorAciBinary() {
          // Nulling the reference makes HasTargetAuthorAciBinary false, so InternalWriteTo,
          // CalculateSize and GetHashCode all skip the field.
          targetAuthorAciBinary_ = null;
        }

        /// <summary>
        /// Zero is what an unset timestamp reads as; only HasTargetSentTimestamp tells an explicit
        /// 0 apart from no value.
        /// </summary>
        private static readonly ulong TargetSentTimestampDefaultValue = 0UL;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong TargetSentTimestamp {
          // Bit 0 (mask 1) of _hasBits0 records presence; while it is clear the stored value is
          // ignored, so whatever Clear left behind is never seen.
          get { if ((_hasBits0 & 1) != 0) { return targetSentTimestamp_; } else { return TargetSentTimestampDefaultValue; } }
          set {
            // The bit is set even for 0, so an explicit 0 is still written to the wire as tag 16
            // followed by the single byte 0.
            _hasBits0 |= 1;
            targetSentTimestamp_ = value;
          }
        }
        /// <summary>Gets whether the "targetSentTimestamp" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasTargetSentTimestamp {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "targetSentTimestamp" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTargetSentTimestamp() {
          // Only the presence bit is dropped; targetSentTimestamp_ keeps its old value, but the
          // getter hides it from then on.
          _hasBits0 &= ~1;
        }

        /// <summary>
        /// Tag 24 is field 3 shifted left by three with wire type 0 (varint), so the list is
        /// written unpacked: OptionIndexes [1, 2] becomes the bytes 24, 1, 24, 2.
        /// </summary>
        private static readonly pb::FieldCodec<uint> _repeated_optionIndexes_codec
            = pb::FieldCodec.ForUInt32(24);

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<uint> OptionIndexes {
          // Read-only property: callers add to or remove from the list in place, and Equals,
          // GetHashCode and MergeFrom work on its contents.
          get { return optionIndexes_; }
        }

        /// <summary>
        /// Unset vote count reads as 0, just like an explicit 0; HasVoteCount is the only way to
        /// tell them apart.
        /// </summary>
        private static readonly uint VoteCountDefaultValue = 0;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint VoteCount {
          // Bit 1 (mask 2) of _hasBits0 tracks this field, separate from the timestamp's bit 0, so
          // each can be set or cleared on its own.
          get { if ((_hasBits0 & 2) != 0) { return voteCount_; } else { return VoteCountDefaultValue; } }
          set {
            _hasBits0 |= 2;
            voteCount_ = value;
          }
        }
        /// <summary>Gets whether the "voteCount" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasVoteCount {
          get { return (_hasBits0 & 2) != 0; }
        }
        /// <summary>Clears the value of the "voteCount" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearVoteCount() {
          // Clears only mask 2; the timestamp bit is untouched.
          _hasBits0 &= ~2;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
          // The as cast yields null for any other type, which the typed overload turns into false.
          return Equals(other as PollVote);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(PollVote other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // ByteString compares by content here, and because the getters are compared, an unset
          // field equals one explicitly set to its default value.
          if (TargetAuthorAciBinary != other.TargetAuthorAciBinary) return false;
          if (TargetSentTimestamp != other.TargetSentTimestamp) return false;
          // RepeatedField equality is element by element in order, so [1, 2] and [2, 1] are not
          // equal.
          if(!optionIndexes_.Equals(other.optionIndexes_)) return false;
          if (VoteCount != other.VoteCount) return false;
          // Unknown fields take part, so two messages that differ only in unrecognised data
          // compare unequal; the static Equals treats two null sets as equal.
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
          // Starts at 1 and XORs in each present field; XOR makes the result independent of the
          // order the fields are combined in.
          int hash = 1;
          if (HasTargetAuthorAciBinary) hash ^= TargetAuthorAciBinary.GetHashCode();
          if (HasTargetSentTimestamp) hash ^= TargetSentTimestamp.GetHashCode();
          // The list's hash is always mixed in, even when the list is empty.
          hash ^= optionIndexes_.GetHashCode();
          if (HasVoteCount) hash ^= VoteCount.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
          // Gives a JSON-style diagnostic text, which the DebuggerDisplay attribute on the class
          // also shows.
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          // WriteRawMessage works through the IBufferMessage interface and ends up in
          // InternalWriteTo below.
          output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          // Fields are written in ascending field-number order, and absent ones produce no bytes
          // at all.
          if (HasTargetAuthorAciBinary) {
            // Tag 10 is field 1 with wire type 2 (length-delimited); WriteBytes emits a varint
            // length and then the raw bytes.
            output.WriteRawTag(10);
            output.WriteBytes(TargetAuthorAciBinary);
          }
          if (HasTargetSentTimestamp) {
            // Tag 16 is field 2 with wire type 0; the timestamp is written as a varint of 1 to 10
            // bytes.
            output.WriteRawTag(16);
            output.WriteUInt64(TargetSentTimestamp);
          }
          // Writes one tag-24 entry per element and nothing for an empty list.
          optionIndexes_.WriteTo(ref output, _repeated_optionIndexes_codec);
          if (HasVoteCount) {
            // Tag 32 is field 4 with wire type 0.
            output.WriteRawTag(32);
            output.WriteUInt32(VoteCount);
          }
          // Unknown fields read earlier are written back last, so data this class does not
          // recognise survives a read-then-write cycle.
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
          // Has to agree byte for byte with InternalWriteTo; each "1 +" is the single tag byte,
          // which is enough because every tag here is below 128.
          int size = 0;
          if (HasTargetAuthorAciBinary) {
            // ComputeBytesSize includes the length prefix: a 5-byte value costs 1 + 1 + 5 = 7
            // bytes in total.
            size += 1 + pb::CodedOutputStream.ComputeBytesSize(TargetAuthorAciBinary);
          }
          if (HasTargetSentTimestamp) {
            // Varint width depends on magnitude: a timestamp below 128 takes 1 byte, and a full
            // 64-bit value takes 10.
            size += 1 + pb::CodedOutputStream.ComputeUInt64Size(TargetSentTimestamp);
          }
          // Each unpacked element costs a tag byte plus its varint: [1, 200] gives (1 + 1) + (1 +
          // 2) = 5 bytes.
          size += optionIndexes_.CalculateSize(_repeated_optionIndexes_codec);
          if (HasVoteCount) {
            // Example: VoteCount 300 needs a 2-byte varint, so it adds 1 + 2 = 3 bytes.
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(VoteCount);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(PollVote other) {
          // Merging from null is a no-op instead of an error.
          if (other == null) {
            return;
          }
          // Only fields present in other overwrite this message; fields absent there keep their
          // current values.
          if (other.HasTargetAuthorAciBinary) {
            TargetAuthorAciBinary = other.TargetAuthorAciBinary;
          }
          if (other.HasTargetSentTimestamp) {
            TargetSentTimestamp = other.TargetSentTimestamp;
          }
          // Repeated values are appended, not replaced: [1] merged with [2, 3] gives [1, 2, 3].
          optionIndexes_.Add(other.optionIndexes_);
          if (other.HasVoteCount) {
            VoteCount = other.VoteCount;
          }
          // Creates the unknown-field set on demand and leaves it null when neither side has any
          // unknown fields.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          // Reading into an instance that already holds data merges into it, using the same rules
          // as MergeFrom(PollVote).
          input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          // ReadTag returns 0 at the end of the input or the current length limit, which ends the
          // loop.
          while ((tag = input.ReadTag()) != 0) {
            // tag & 7 extracts the wire type, and 4 marks end-group; for example, tag 12 is field
            // 1 ending a group.
            if ((tag & 7) == 4) {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
              default:
                // Tags not listed below, including a known field number sent with another wire
                // type (such as 8, field 1 as a varint), are kept as unknown fields rather than
                // dropped.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // If a field appears more than once, each read overwrites the last, so the final
                // occurrence wins.
                TargetAuthorAciBinary = input.ReadBytes();
                break;
              }
              case 16: {
                TargetSentTimestamp = input.ReadUInt64();
                break;
              }
              // Tag 26 is field 3 as length-delimited (packed) and 24 is a single varint;
              // AddEntriesFrom takes either form and appends to the list.
              case 26:
              case 24: {
                optionIndexes_.AddEntriesFrom(ref input, _repeated_optionIndexes_codec);
                break;
              }
              case 32: {
                // Reading through the setter also sets mask 2, so even a decoded 0 counts as
                // present.
                VoteCount = input.ReadUInt32();
                break;
              }
            }
          }
        }
      }

      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed partial class PinMessage : pb::IMessage<PinMessage>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Stays null until an unrecognised field is parsed or merged in; every user checks for
        /// null before touching it.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// In PinMessage only bit 0 (the timestamp) is used; the pin duration tracks itself through
        /// pinDurationCase_.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<PinMessage> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          get { return global::Belvevio.DataMessage.Descriptor.NestedTypes[global::Belvevio.DataMessage.RequiredProtocolVersionFieldNumber]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PinMessage() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PinMessage(PinMessage other) : this() {
          // Presence bits and raw fields are copied directly, so a cleared timestamp stays cleared
          // in the copy.
          _hasBits0 = other._hasBits0;
          // Sharing the ByteString reference is enough because ByteString is immutable.
          targetAuthorAciBinary_ = other.targetAuthorAciBinary_;
          targetSentTimestamp_ = other.targetSentTimestamp_;
          // The oneof is copied through its setters, which also set the case; when other's case is
          // None nothing is copied and the copy stays None.
          switch (other.PinDurationCase) {
            case PinDurationOneofCase.PinDurationSeconds:
              PinDurationSeconds = other.PinDurationSeconds;
              break;
            case PinDurationOneofCase.PinDurationForever:
              PinDurationForever = other.PinDurationForever;
              break;
          }

          // Unknown fields are cloned, so later merges into one message do not change the other.
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PinMessage Clone() {
          // Produces an independent copy through the copy constructor.
          return new PinMessage(this);
        }

        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        private static readonly pb::MessageParser<PinMessage> _parser = new pb::MessageParser<PinMessage>(() => new PinMessage());

        /// <summary>Field number for the "targetAuthorAciBinary" field.</summary>
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public const int TargetAuthorAciBinaryFieldNumber = 1;

        /// <summary>
        /// Null means unset; the getter and HasTargetAuthorAciBinary both rely on this.
        /// </summary>
        private pb::ByteString targetAuthorAciBinary_;

        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        private static readonly pb::ByteString TargetAuthorAciBinaryDefaultValue = pb::ByteString.Empty;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString TargetAuthorAciBinary {
          // When unset, the getter returns the empty default instead of null, so callers never
          // receive null.
          get { return targetAuthorAciBinary_ ?? TargetAuthorAciBinaryDefaultValue; }
          set {
            // CheckNotNull throws ArgumentNullException for null; ClearTargetAuthorAciBinary is
            // the way to unset the field.
            targetAuthorAciBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "targetAuthorAciBinary" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasTargetAuthorAciBinary {
          get { return targetAuthorAciBinary_ != null; }
        }
        /// <summary>Clears the value of the "targetAuthorAciBinary" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTargetAuthorAciBinary() {
          targetAuthorAciBinary_ = null;
        }

        /// <summary>Field number for the "targetSentTimestamp" field.</summary>
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public const int TargetSentTimestampFieldNumber = 2;

        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        private static readonly ulong TargetSentTimestampDefaultValue = 0UL;

        /// <summary>
        /// Raw storage for the timestamp; it is only meaningful while bit 0 of _hasBits0 is set.
        /// </summary>
        private ulong targetSentTimestamp_;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong TargetSentTimestamp {
          // Same presence scheme as in PollVote: mask 1 gates the stored value.
          get { if ((_hasBits0 & 1) != 0) { return targetSentTimestamp_; } else { return TargetSentTimestampDefaultValue; } }
          set {
            _hasBits0 |= 1;
            targetSentTimestamp_ = value;
          }
        }
        /// <summary>Gets whether the "targetSentTimestamp" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasTargetSentTimestamp {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "targetSentTimestamp" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTargetSentTimestamp() {
          _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "pinDurationSeconds" field.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public const int PinDurationSecondsFieldNumber = 3;
        /// <summary>Field number for the "pinDurationForever" field.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public const int PinDurationForeverFieldNumber = 4;

        /// <summary>
        /// One slot holds either a boxed uint (seconds) or a boxed bool (forever), depending on
        /// pinDurationCase_; setting either member replaces the other.
        /// </summary>
        private object pinDuration_;
        /// <summary>Enum of possible cases for the "pinDuration" oneof.</summary>
        public enum PinDurationOneofCase {
          /// <summary>
          /// Apart from None, the enum values equal the members' field numbers, 3 and 4.
          /// </summary>
          None = 0,
          PinDurationSeconds = 3,
          PinDurationForever = 4,
        }
        /// <summary>
        /// New messages start with no duration selected, so both duration getters return their
        /// defaults.
        /// </summary>
        private PinDurationOneofCase pinDurationCase_ = PinDurationOneofCase.None;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint PinDurationSeconds {
          // The unboxing cast happens only when the case says seconds; while forever is active
          // this reads 0.
          get { return HasPinDurationSeconds ? (uint) pinDuration_ : 0; }
          set {
            // Example: setting PinDurationForever to true and then PinDurationSeconds to 60 leaves
            // the case at seconds, and PinDurationForever then reads false.
            pinDuration_ = value;
            pinDurationCase_ = PinDurationOneofCase.PinDurationSeconds;
          }
        }
        /// <summary>Gets whether the "pinDurationSeconds" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasPinDurationSeconds {
          get { return pinDurationCase_ == PinDurationOneofCase.PinDurationSeconds; }
        }
        /// <summary>Clears the value of the "pinDurationSeconds" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPinDurationSeconds() {
          // Clears only if seconds is the active member; called while forever is active, it leaves
          // forever in place.
          if (HasPinDurationSeconds) {
            ClearPinDuration();
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool PinDurationForever {
          // Reads false both when forever is unset and when the seconds member is active.
          get { return HasPinDurationForever ? (bool) pinDuration_ : false; }
          set {
            // Setting false still selects this case, so the message writes tag 32 followed by a 0
            // byte.
            pinDuration_ = value;
            pinDurationCase_ = PinDurationOneofCase.PinDurationForever;
          }
        }
        /// <summary>Gets whether the "pinDurationForever" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasPinDurationForever {
          get { return pinDurationCase_ == PinDurationOneofCase.PinDurationForever; }
        }
        /// <summary>Clears the value of the "pinDurationForever" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPinDurationForever() {
          // Same guard as the seconds member: an active seconds value is left alone.
          if (HasPinDurationForever) {
            ClearPinDuration();
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PinDurationOneofCase PinDurationCase {
          get { return pinDurationCase_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPinDuration() {
          // Resets the case and drops the boxed value together, so the case and the slot never
          // disagree.
          pinDurationCase_ = PinDurationOneofCase.None;
          pinDuration_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as PinMessage);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(PinMessage other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Compares the visible values, so an unset author field equals one set to empty bytes.
          if (TargetAuthorAciBinary != other.TargetAuthorAciBinary) return false;
          if (TargetSentTimestamp != other.TargetSentTimestamp) return false;
          // The duration getters alone cannot tell an explicit 0 seconds from no duration, which
          // is why the case is also compared below.
          if (PinDurationSeconds != other.PinDurationSeconds) return false;
          if (PinDurationForever != other.PinDurationForever) return false;
          // Example: PinDurationSeconds set to 0 versus no duration gives equal getter values but
          // different cases, so the messages are unequal.
          if (PinDurationCase != other.PinDurationCase) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          if (HasTargetAuthorAciBinary) hash ^= TargetAuthorAciBinary.GetHashCode();
          if (HasTargetSentTimestamp) hash ^= TargetSentTimestamp.GetHashCode();
          if (HasPinDurationSeconds) hash ^= PinDurationSeconds.GetHashCode();
          if (HasPinDurationForever) hash ^= PinDurationForever.GetHashCode();
          // The case is XORed in as its number (0, 3 or 4), which separates an explicit 0 seconds
          // from None in the hash.
          hash ^= (int) pinDurationCase_;
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          // Fields are written in field-number order; at most one of the two duration members can
          // be present.
          if (HasTargetAuthorAciBinary) {
            output.WriteRawTag(10);
            output.WriteBytes(TargetAuthorAciBinary);
          }
          if (HasTargetSentTimestamp) {
            output.WriteRawTag(16);
            output.WriteUInt64(TargetSentTimestamp);
          }
          if (HasPinDurationSeconds) {
            // Tag 24 is field 3 with wire type 0; the seconds are written as a varint.
            output.WriteRawTag(24);
            output.WriteUInt32(PinDurationSeconds);
          }
          if (HasPinDurationForever) {
            // Tag 32 is field 4 with wire type 0; the bool is written as a single byte, 0 or 1.
            output.WriteRawTag(32);
            output.WriteBool(PinDurationForever);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (HasTargetAuthorAciBinary) {
            size += 1 + pb::CodedOutputStream.ComputeBytesSize(TargetAuthorAciBinary);
          }
          if (HasTargetSentTimestamp) {
            size += 1 + pb::CodedOutputStream.ComputeUInt64Size(TargetSentTimestamp);
          }
          if (HasPinDurationSeconds) {
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(PinDurationSeconds);
          }
          if (HasPinDurationForever) {
            // A bool always costs 2 bytes: one tag byte and one value byte.
            size += 2;
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(PinMessage other) {
          // A null source is ignored.
          if (other == null) {
            return;
          }
          if (other.HasTargetAuthorAciBinary) {
            TargetAuthorAciBinary = other.TargetAuthorAciBinary;
          }
          if (other.HasTargetSentTimestamp) {
            TargetSentTimestamp = other.TargetSentTimestamp;
          }
          // The other message's active duration replaces whichever one this message holds; if
          // other has none, this one keeps its own.
          switch (other.PinDurationCase) {
            case PinDurationOneofCase.PinDurationSeconds:
              PinDurationSeconds = other.PinDurationSeconds;
              break;
            case PinDurationOneofCase.PinDurationForever:
              PinDurationForever = other.PinDurationForever;
              break;
          }

          // Unknown fields from both sides are combined, and the set is created only if needed.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          // Same loop as PollVote: it ends when ReadTag returns 0, and unlisted tags go to
          // _unknownFields.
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
                TargetAuthorAciBinary = input.ReadBytes();
                break;
              }
              case 16: {
                TargetSentTimestamp = input.ReadUInt64();
                break;
              }
              case 24: {
                // Reading seconds through the setter switches the case, so if both duration fields
                // occur in the input, the later one decides the final case.
                PinDurationSeconds = input.ReadUInt32();
                break;
              }
              case 32: {
                // The bool is read as a varint, where any nonzero value means true.
                PinDurationForever = input.ReadBool();
                break;
              }
            }
          }
        }
      }

      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed partial class UnpinMessage : pb::IMessage<UnpinMessage>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Null until unrecognised data is parsed or merged.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Only bit 0 (the timestamp) is used in UnpinMessage.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<UnpinMessage> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          get { return global::Belvevio.DataMessage.Descriptor.NestedTypes[13]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public UnpinMessage() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public UnpinMessage(UnpinMessage other) : this() {
          // Copies the presence bits with the fields, so the copy reports the same Has values as
          // the source.
          _hasBits0 = other._hasBits0;
          targetAuthorAciBinary_ = other.targetAuthorAciBinary_;
          targetSentTimestamp_ = other.targetSentTimestamp_;
          // The unknown-field set is cloned rather than shared.
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public UnpinMessage Clone() {
          return new UnpinMessage(this);
        }

        /// <summary>Field number for the "targetAuthorAciBinary" field.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public const int TargetAuthorAciBinaryFieldNumber = 1;

        private pb::ByteString targetAuthorAciBinary_;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString TargetAuthorAciBinary {
          // Unset reads as the empty default, never as null.
          get { return targetAuthorAciBinary_ ?? TargetAuthorAciBinaryDefaultValue; }
          set {
            // Null is rejected with ArgumentNullException; use ClearTargetAuthorAciBinary to unset
            // the field.
            targetAuthorAciBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "targetAuthorAciBinary" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasTargetAuthorAciBinary {
          get { return targetAuthorAciBinary_ != null; }
        }
        /// <summary>Clears the value of the "targetAuthorAciBinary" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTargetAuthorAciBinary() {
          targetAuthorAciBinary_ = null;
        }

        /// <summary>Field number for the "targetSentTimestamp" field.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public const int TargetSentTimestampFieldNumber = 2;

        private ulong targetSentTimestamp_;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong TargetSentTimestamp {
          // Mask 1 of _hasBits0 gates the stored value, as in the other two messages.
          get { if ((_hasBits0 & 1) != 0) { return targetSentTimestamp_; } else { return TargetSentTimestampDefaultValue; } }
          set {
            _hasBits0 |= 1;
            targetSentTimestamp_ = value;
          }
        }
        /// <summary>Gets whether the "targetSentTimestamp" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasTargetSentTimestamp {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "targetSentTimestamp" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTargetSentTimestamp() {
          _hasBits0 &= ~1;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
          // Any non-UnpinMessage argument becomes null through the cast and then compares unequal.
          return Equals(other as UnpinMessage);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(UnpinMessage other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Getter values are compared, so unset fields equal fields explicitly set to their
          // defaults, while unknown fields must also match.
          if (TargetAuthorAciBinary != other.TargetAuthorAciBinary) return false;
          if (TargetSentTimestamp != other.TargetSentTimestamp) return false;
          return Equals(_unknownFields, other._unknownFields);
        }
      }

    }
    #endregion

  }

  #endregion

}

#endregion Designer generated code
