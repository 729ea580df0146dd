/*
 * Protocol Buffers message classes nested under SyncMessage.Types, each of which reads and writes
 * its own wire format. CallLinkUpdate carries two optional byte strings and an enum, and
 * CallLogEvent carries an enum, two unsigned 64-bit numbers and a byte string. DeleteForMe holds
 * four repeated lists of nested messages. Each message records which fields are present, either by
 * a null backing field or by a bit in a private bitmask, and that presence drives Equals,
 * GetHashCode, CalculateSize, the writer and MergeFrom alike. Parsing loops over tags, routes
 * known ones to property setters and keeps all other fields in an unknown-field set so they are
 * written back out unchanged.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
using gtcs = global::System.Threading.Tasks;
namespace Belvevio {

  public sealed partial class SyncMessage {

      /// <summary>Container for nested types declared in the SyncMessage message type.</summary>
      public static partial class Types {
    /// <summary>
    /// Message with optional fields rootKey (1, bytes), adminPasskey (2, bytes) and type (3, enum).
    /// Presence is tracked per field, so an absent field and a field set to its default are told
    /// apart on the wire.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class CallLinkUpdate : pb::IMessage<CallLinkUpdate>
        , pb::IBufferMessage
    {
      /// <summary>
      /// Shared parser whose factory builds an empty CallLinkUpdate for each parse; the parse then
      /// fills it through InternalMergeFrom.
      /// </summary>
      private static readonly pb::MessageParser<CallLinkUpdate> _parser = new pb::MessageParser<CallLinkUpdate>(() => new CallLinkUpdate());
      private pb::UnknownFieldSet _unknownFields;
      /// <summary>
      /// Presence bitmask for non-reference fields: bit value 1 marks Type as set. The two
      /// ByteString fields need no bit because null in their backing field already means unset.
      /// </summary>
      private int _hasBits0;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public static pb::MessageParser<CallLinkUpdate> Parser { get { return _parser; } }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public static pbr::MessageDescriptor Descriptor {
        // Looks up this message's descriptor by position in the parent's nested-type list, so the
        // index must stay in step with the order of nested types in the SyncMessage descriptor.
        get { return global::Belvevio.SyncMessage.Descriptor.NestedTypes[16]; }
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
      public static class Types {
        /// <summary>
        /// Only one named value exists, and it is 0, which also serves as the default that Type
        /// returns when unset.
        /// </summary>
        public enum Type {
          [pbr::OriginalName("UPDATE")] Update = 0,
        }

      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public CallLinkUpdate() {
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public CallLinkUpdate(CallLinkUpdate other) : this() {
        // Copies the presence bits together with the raw backing fields, so the copy reports
        // exactly the same Has* results; ByteString references are shared, and the unknown fields
        // are cloned so that later merges into the copy leave the source alone.
        _hasBits0 = other._hasBits0;
        rootKey_ = other.rootKey_;
        adminPasskey_ = other.adminPasskey_;
        type_ = other.type_;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public CallLinkUpdate Clone() {
        return new CallLinkUpdate(this);
      }

      /// <summary>Field number for the "rootKey" field.</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public const int RootKeyFieldNumber = 1;
      /// <summary>
      /// Value the getter returns while rootKey_ is null, so readers never see null.
      /// </summary>
      private static readonly pb::ByteString RootKeyDefaultValue = pb::ByteString.Empty;

      /// <summary>
      /// Null means the field is absent; any non-null value, even an empty ByteString, counts as
      /// present.
      /// </summary>
      private pb::ByteString rootKey_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public pb::ByteString RootKey {
        // Falls back to ByteString.Empty when unset, so callers that need to tell absent from
        // empty must check HasRootKey instead of the value.
        get { return rootKey_ ?? RootKeyDefaultValue; }
        set {
          // Rejects null through the precondition check; ClearRootKey is the only way to make the
          // field absent again.
          rootKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
      }
      /// <summary>Gets whether the "rootKey" field is set</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool HasRootKey {
        // True after any assignment, including ByteString.Empty, and after parsing a tag-10 field
        // of length zero.
        get { return rootKey_ != null; }
      }
      /// <summary>Clears the value of the "rootKey" field</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void ClearRootKey() {
        // Resetting to null drops presence, so the field is skipped by WriteTo, CalculateSize and
        // GetHashCode.
        rootKey_ = null;
      }

      /// <summary>Field number for the "adminPasskey" field.</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public const int AdminPasskeyFieldNumber = 2;
      /// <summary>
      /// Returned by AdminPasskey while adminPasskey_ is null.
      /// </summary>
      private static readonly pb::ByteString AdminPasskeyDefaultValue = pb::ByteString.Empty;

      private pb::ByteString adminPasskey_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public pb::ByteString AdminPasskey {
        // Same null-means-absent scheme as RootKey: an unset field reads as empty bytes.
        get { return adminPasskey_ ?? AdminPasskeyDefaultValue; }
        set {
          // Null is refused; use ClearAdminPasskey to unset.
          adminPasskey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
      }
      /// <summary>Gets whether the "adminPasskey" field is set</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool HasAdminPasskey {
        get { return adminPasskey_ != null; }
      }
      /// <summary>Clears the value of the "adminPasskey" field</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void ClearAdminPasskey() {
        adminPasskey_ = null;
      }

      /// <summary>Field number for the "type" field.</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public const int TypeFieldNumber = 3;
      /// <summary>
      /// Default returned while bit 1 is clear; it is the enum's 0 value.
      /// </summary>
      private static readonly global::Belvevio.SyncMessage.Types.CallLinkUpdate.Types.Type TypeDefaultValue = global::Belvevio.SyncMessage.Types.CallLinkUpdate.Types.Type.Update;

      private global::Belvevio.SyncMessage.Types.CallLinkUpdate.Types.Type type_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public global::Belvevio.SyncMessage.Types.CallLinkUpdate.Types.Type Type {
        // Reads type_ only when bit 1 is set, so a stale value left in type_ after ClearType never
        // leaks out.
        get { if ((_hasBits0 & 1) != 0) { return type_; } else { return TypeDefaultValue; } }
        set {
          // Setting the bit before storing makes any assignment, even of the default Update, count
          // as present and be serialized.
          _hasBits0 |= 1;
          type_ = value;
        }
      }
      /// <summary>Gets whether the "type" field is set</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool HasType {
        get { return (_hasBits0 & 1) != 0; }
      }
      /// <summary>Clears the value of the "type" field</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void ClearType() {
        // Clears only the presence bit; type_ keeps its old value but stays hidden behind the
        // getter until the next assignment.
        _hasBits0 &= ~1;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public override bool Equals(object other) {
        // A non-CallLinkUpdate argument becomes null through the as cast, which the typed overload
        // reports as not equal.
        return Equals(other as CallLinkUpdate);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool Equals(CallLinkUpdate other) {
        // Null is never equal to an instance.
        if (ReferenceEquals(other, null)) {
          return false;
        }
        // Same reference short-circuits the field comparisons.
        if (ReferenceEquals(other, this)) {
          return true;
        }
        // Compares the values returned by the getters, so an unset field takes part with its
        // default value; ByteString equality compares contents.
        if (RootKey != other.RootKey) return false;
        if (AdminPasskey != other.AdminPasskey) return false;
        if (Type != other.Type) return false;
        // Unknown fields must also match, so two messages that differ only in fields this class
        // does not know about are not equal.
        return Equals(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public override int GetHashCode() {
        // Starts from 1 and XORs in the hash of each present field, so field order plays no part
        // in the result.
        int hash = 1;
        if (HasRootKey) hash ^= RootKey.GetHashCode();
        if (HasAdminPasskey) hash ^= AdminPasskey.GetHashCode();
        if (HasType) hash ^= Type.GetHashCode();
        if (_unknownFields != null) {
          hash ^= _unknownFields.GetHashCode();
        }
        return hash;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public override string ToString() {
        // Renders the message as diagnostic JSON; the DebuggerDisplay attribute on the class shows
        // this same text.
        return pb::JsonFormatter.ToDiagnosticString(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void WriteTo(pb::CodedOutputStream output) {
        // Hands off to the buffer-based writer, which ends up in InternalWriteTo.
        output.WriteRawMessage(this);
      }
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
        // Each tag is (field number << 3) | wire type: 10 is field 1 with length-delimited type 2,
        // 18 is field 2 of the same type, and 24 is field 3 as a varint.
        if (HasRootKey) {
          output.WriteRawTag(10);
          // WriteBytes emits a varint length prefix followed by the raw bytes.
          output.WriteBytes(RootKey);
        }
        if (HasAdminPasskey) {
          output.WriteRawTag(18);
          output.WriteBytes(AdminPasskey);
        }
        if (HasType) {
          output.WriteRawTag(24);
          // Enums go out as their integer value encoded as a varint.
          output.WriteEnum((int) Type);
        }
        if (_unknownFields != null) {
          // Unknown fields captured during parsing are appended after the known ones so that a
          // round trip keeps them.
          _unknownFields.WriteTo(ref output);
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public int CalculateSize() {
        // Must add up exactly the bytes InternalWriteTo emits, because callers use it to size
        // buffers and length prefixes.
        int size = 0;
        if (HasRootKey) {
          // The leading 1 is the one-byte tag, which is enough for field numbers below 16; a
          // 32-byte RootKey adds 1 + (1 length byte + 32) = 34.
          size += 1 + pb::CodedOutputStream.ComputeBytesSize(RootKey);
        }
        if (HasAdminPasskey) {
          size += 1 + pb::CodedOutputStream.ComputeBytesSize(AdminPasskey);
        }
        if (HasType) {
          // Type Update is value 0, a one-byte varint, so a present Type adds 1 + 1 = 2.
          size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Type);
        }
        if (_unknownFields != null) {
          size += _unknownFields.CalculateSize();
        }
        return size;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void MergeFrom(CallLinkUpdate other) {
        // Merging null is a no-op instead of an error.
        if (other == null) {
          return;
        }
        // Only fields present in other overwrite this instance; fields absent there leave the
        // current values as they are.
        if (other.HasRootKey) {
          RootKey = other.RootKey;
        }
        if (other.HasAdminPasskey) {
          AdminPasskey = other.AdminPasskey;
        }
        if (other.HasType) {
          Type = other.Type;
        }
        // Unknown fields from both messages are combined and not replaced.
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void MergeFrom(pb::CodedInputStream input) {
        // Delegates to the buffer parser, which calls InternalMergeFrom; fields already set here
        // are kept unless the input carries them again.
        input.ReadRawMessage(this);
      }
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
        uint tag;
        // ReadTag yields 0 at the end of the input or of the current length limit, which ends the
        // loop.
        while ((tag = input.ReadTag()) != 0) {
          // Wire type 4 marks the end of a group, so this message's data ends here when it sits
          // inside one.
          if ((tag & 7) == 4) {
            // Abort on any end group tag.
            return;
          }
          switch(tag) {
            default:
              // Tags not listed below, including a known field number arriving with an unexpected
              // wire type, are stored as unknown fields.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            case 10: {
              // A repeated occurrence of the same tag overwrites the earlier value, so the last
              // one in the stream wins.
              RootKey = input.ReadBytes();
              break;
            }
            case 18: {
              AdminPasskey = input.ReadBytes();
              break;
            }
            case 24: {
              // The integer is cast without a range check, so a number outside the declared values
              // is stored as an unnamed enum value and written back unchanged.
              Type = (global::Belvevio.SyncMessage.Types.CallLinkUpdate.Types.Type) input.ReadEnum();
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Message with optional fields type (1, enum), timestamp (2, uint64), conversationId (3,
    /// bytes) and callId (4, uint64), using the same presence rules as CallLinkUpdate.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class CallLogEvent : pb::IMessage<CallLogEvent>
        , pb::IBufferMessage
    {
      private static readonly pb::MessageParser<CallLogEvent> _parser = new pb::MessageParser<CallLogEvent>(() => new CallLogEvent());
      private pb::UnknownFieldSet _unknownFields;
      /// <summary>
      /// Presence bits: 1 for Type, 2 for Timestamp, 4 for CallId; ConversationId uses null in its
      /// backing field instead.
      /// </summary>
      private int _hasBits0;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public static pb::MessageParser<CallLogEvent> Parser { get { return _parser; } }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public static pbr::MessageDescriptor Descriptor {
        // Positional lookup in the parent descriptor's nested types, which must match the
        // descriptor order.
        get { return global::Belvevio.SyncMessage.Descriptor.NestedTypes[17]; }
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
      public static class Types {
        /// <summary>
        /// Four named values 0 to 3; Clear, at 0, is what Type returns when unset.
        /// </summary>
        public enum Type {
          [pbr::OriginalName("CLEAR")] Clear = 0,
          [pbr::OriginalName("MARKED_AS_READ")] MarkedAsRead = 1,
          [pbr::OriginalName("MARKED_AS_READ_IN_CONVERSATION")] MarkedAsReadInConversation = 2,
          [pbr::OriginalName("CLEAR_IN_CONVERSATION")] ClearInConversation = 3,
        }

      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public CallLogEvent() {
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public CallLogEvent(CallLogEvent other) : this() {
        // Copies bitmask and backing fields together so each Has* result matches the source; the
        // unknown-field set is cloned and not shared.
        _hasBits0 = other._hasBits0;
        type_ = other.type_;
        timestamp_ = other.timestamp_;
        conversationId_ = other.conversationId_;
        callId_ = other.callId_;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public CallLogEvent Clone() {
        return new CallLogEvent(this);
      }

      /// <summary>Field number for the "type" field.</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public const int TypeFieldNumber = 1;

      /// <summary>
      /// Returned while bit 1 is clear.
      /// </summary>
      private static readonly global::Belvevio.SyncMessage.Types.CallLogEvent.Types.Type TypeDefaultValue = global::Belvevio.SyncMessage.Types.CallLogEvent.Types.Type.Clear;

      private global::Belvevio.SyncMessage.Types.CallLogEvent.Types.Type type_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public global::Belvevio.SyncMessage.Types.CallLogEvent.Types.Type Type {
        // Bit 1 decides between the stored value and Clear.
        get { if ((_hasBits0 & 1) != 0) { return type_; } else { return TypeDefaultValue; } }
        set {
          _hasBits0 |= 1;
          type_ = value;
        }
      }
      /// <summary>Gets whether the "type" field is set</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool HasType {
        get { return (_hasBits0 & 1) != 0; }
      }
      /// <summary>Clears the value of the "type" field</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void ClearType() {
        _hasBits0 &= ~1;
      }

      /// <summary>Field number for the "timestamp" field.</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public const int TimestampFieldNumber = 2;
      /// <summary>
      /// Reported for Timestamp while bit 2 is clear; an explicit 0 with the bit set is still
      /// written to the wire.
      /// </summary>
      private static readonly ulong TimestampDefaultValue = 0UL;

      private ulong timestamp_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public ulong Timestamp {
        // Gated on bit 2, so ClearTimestamp hides timestamp_ without resetting it.
        get { if ((_hasBits0 & 2) != 0) { return timestamp_; } else { return TimestampDefaultValue; } }
        set {
          _hasBits0 |= 2;
          timestamp_ = value;
        }
      }
      /// <summary>Gets whether the "timestamp" field is set</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool HasTimestamp {
        get { return (_hasBits0 & 2) != 0; }
      }
      /// <summary>Clears the value of the "timestamp" field</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void ClearTimestamp() {
        _hasBits0 &= ~2;
      }

      /// <summary>Field number for the "conversationId" field.</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public const int ConversationIdFieldNumber = 3;
      /// <summary>
      /// Returned while conversationId_ is null, so the getter never yields null.
      /// </summary>
      private static readonly pb::ByteString ConversationIdDefaultValue = pb::ByteString.Empty;

      private pb::ByteString conversationId_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public pb::ByteString ConversationId {
        // Unset reads as empty bytes; HasConversationId tells absent apart from an empty value.
        get { return conversationId_ ?? ConversationIdDefaultValue; }
        set {
          // Null is refused; ClearConversationId is the way to unset.
          conversationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
      }
      /// <summary>Gets whether the "conversationId" field is set</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool HasConversationId {
        get { return conversationId_ != null; }
      }
      /// <summary>Clears the value of the "conversationId" field</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void ClearConversationId() {
        conversationId_ = null;
      }

      /// <summary>Field number for the "callId" field.</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public const int CallIdFieldNumber = 4;
      private static readonly ulong CallIdDefaultValue = 0UL;

      private ulong callId_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public ulong CallId {
        // Gated on bit 4, with 0 as the fallback.
        get { if ((_hasBits0 & 4) != 0) { return callId_; } else { return CallIdDefaultValue; } }
        set {
          _hasBits0 |= 4;
          callId_ = value;
        }
      }
      /// <summary>Gets whether the "callId" field is set</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool HasCallId {
        get { return (_hasBits0 & 4) != 0; }
      }
      /// <summary>Clears the value of the "callId" field</summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void ClearCallId() {
        // Clears only bit 4; callId_ keeps its old value, hidden until reassigned.
        _hasBits0 &= ~4;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public override bool Equals(object other) {
        return Equals(other as CallLogEvent);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public bool Equals(CallLogEvent other) {
        if (ReferenceEquals(other, null)) {
          return false;
        }
        if (ReferenceEquals(other, this)) {
          return true;
        }
        // Compares through the getters, so absent fields take part with their defaults; the
        // unknown-field check below still has to match.
        if (Type != other.Type) return false;
        if (Timestamp != other.Timestamp) return false;
        if (ConversationId != other.ConversationId) return false;
        if (CallId != other.CallId) return false;
        return Equals(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public override int GetHashCode() {
        // XORs the hash of each present field into a start value of 1.
        int hash = 1;
        if (HasType) hash ^= Type.GetHashCode();
        if (HasTimestamp) hash ^= Timestamp.GetHashCode();
        if (HasConversationId) hash ^= ConversationId.GetHashCode();
        if (HasCallId) hash ^= CallId.GetHashCode();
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
        if (HasType) {
          // Tags: 8 is field 1 as a varint, 16 is field 2 as a varint, 26 is field 3
          // length-delimited, 32 is field 4 as a varint.
          output.WriteRawTag(8);
          output.WriteEnum((int) Type);
        }
        if (HasTimestamp) {
          output.WriteRawTag(16);
          // Unsigned 64-bit values are varints with 7 bits per byte, so 300 takes 2 bytes and the
          // largest values take 10.
          output.WriteUInt64(Timestamp);
        }
        if (HasConversationId) {
          output.WriteRawTag(26);
          output.WriteBytes(ConversationId);
        }
        if (HasCallId) {
          output.WriteRawTag(32);
          output.WriteUInt64(CallId);
        }
        if (_unknownFields != null) {
          // Unknown fields are written last so that they survive a parse-and-write round trip.
          _unknownFields.WriteTo(ref output);
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public int CalculateSize() {
        // Must match the byte count InternalWriteTo produces.
        int size = 0;
        if (HasType) {
          size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Type);
        }
        if (HasTimestamp) {
          // One tag byte plus the varint length: a Timestamp of 300 adds 1 + 2 = 3 bytes.
          size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Timestamp);
        }
        if (HasConversationId) {
          // Tag byte plus length prefix plus content bytes.
          size += 1 + pb::CodedOutputStream.ComputeBytesSize(ConversationId);
        }
        if (HasCallId) {
          size += 1 + pb::CodedOutputStream.ComputeUInt64Size(CallId);
        }
        if (_unknownFields != null) {
          size += _unknownFields.CalculateSize();
        }
        return size;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public void MergeFrom(CallLogEvent other) {
        // A null source leaves this message unchanged.
        if (other == null) {
          return;
        }
        // Fields are copied only when present in other, so a source carrying only CallId 9 merged
        // into a message with Timestamp 5 gives Timestamp 5 and CallId 9.
        if (other.HasType) {
          Type = other.Type;
        }
        if (other.HasTimestamp) {
          Timestamp = other.Timestamp;
        }
        if (other.HasConversationId) {
          ConversationId = other.ConversationId;
        }
        if (other.HasCallId) {
          CallId = other.CallId;
        }
        // Combines the unknown fields of both messages.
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
        // Reads tags until ReadTag returns 0 at the end of the current input limit.
        while ((tag = input.ReadTag()) != 0) {
          // An end-group wire type stops parsing of this message.
          if ((tag & 7) == 4) {
            // Abort on any end group tag.
            return;
          }
          switch(tag) {
            default:
              // Unrecognized tags are kept here and written back by InternalWriteTo.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            case 8: {
              // Numbers outside 0 to 3 are kept as unnamed enum values through the cast.
              Type = (global::Belvevio.SyncMessage.Types.CallLogEvent.Types.Type) input.ReadEnum();
              break;
            }
            case 16: {
              // When a tag repeats, the later value replaces the earlier one.
              Timestamp = input.ReadUInt64();
              break;
            }
            case 26: {
              ConversationId = input.ReadBytes();
              break;
            }
            case 32: {
              CallId = input.ReadUInt64();
              break;
            }
          }
        }
      }
    }


    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed partial class DeleteForMe : pb::IMessage<DeleteForMe>
        , pb::IBufferMessage
    {
      /// <summary>
      /// The only per-instance state besides the four lists; with only repeated fields there is no
      /// presence bitmask.
      /// </summary>
      private pb::UnknownFieldSet _unknownFields;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public static pb::MessageParser<DeleteForMe> Parser { get { return _parser; } }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public static pbr::MessageDescriptor Descriptor {
        // Positional lookup into the parent's nested types; it must track the descriptor order.
        get { return global::Belvevio.SyncMessage.Descriptor.NestedTypes[18]; }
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
      public DeleteForMe() {
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public DeleteForMe(DeleteForMe other) : this() {
        // Each list is cloned, so adding to or removing from the copy's lists does not change the
        // source's lists.
        messageDeletes_ = other.messageDeletes_.Clone();
        conversationDeletes_ = other.conversationDeletes_.Clone();
        localOnlyConversationDeletes_ = other.localOnlyConversationDeletes_.Clone();
        attachmentDeletes_ = other.attachmentDeletes_.Clone();
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public DeleteForMe Clone() {
        return new DeleteForMe(this);
      }

      /// <summary>Field number for the "messageDeletes" field.</summary>
      public const int MessageDeletesFieldNumber = 1;
      /// <summary>
      /// Field 1. The list is created once and is readonly, so callers fill it through the property
      /// and never replace it; an empty list means no entries.
      /// </summary>
      private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.MessageDeletes> messageDeletes_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.MessageDeletes>();
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.MessageDeletes> MessageDeletes {
        // Returns the live list and not a copy, so changes made through it change this message.
        get { return messageDeletes_; }
      }

      /// <summary>Field number for the "conversationDeletes" field.</summary>
      public const int ConversationDeletesFieldNumber = 2;
      /// <summary>
      /// Field 2, a list created at construction and filled in place.
      /// </summary>
      private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.ConversationDelete> conversationDeletes_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.ConversationDelete>();
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.ConversationDelete> ConversationDeletes {
        get { return conversationDeletes_; }
      }

      /// <summary>Field number for the "localOnlyConversationDeletes" field.</summary>
      public const int LocalOnlyConversationDeletesFieldNumber = 3;
      /// <summary>
      /// Field 3, kept apart from conversationDeletes_ in its own list of a different element type.
      /// </summary>
      private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.LocalOnlyConversationDelete> localOnlyConversationDeletes_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.LocalOnlyConversationDelete>();
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.LocalOnlyConversationDelete> LocalOnlyConversationDeletes {
        get { return localOnlyConversationDeletes_; }
      }

      /// <summary>Field number for the "attachmentDeletes" field.</summary>
      public const int AttachmentDeletesFieldNumber = 4;
      /// <summary>
      /// Field 4, a readonly list that callers change only through its members.
      /// </summary>
      private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.AttachmentDelete> attachmentDeletes_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.AttachmentDelete>();
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.DeleteForMe.Types.AttachmentDelete> AttachmentDeletes {
        get { return attachmentDeletes_; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      [global::System.Runtime.CompilerServices.CompilerGenerated]
      [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
      public override bool Equals(object other) {
        // A non-DeleteForMe argument becomes null through the as cast before the typed comparison.
        return Equals(other as DeleteForMe);
      }
    }

  }
  }
}
#endregion
