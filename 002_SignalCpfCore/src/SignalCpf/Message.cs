/*
 * Holds protobuf message classes for group change actions that add, delete or promote a member
 * whose profile key is pending. Each class keeps its fields in private backing members and writes
 * them in the protobuf wire format. WriteTo hands off through WriteRawMessage to InternalWriteTo,
 * and MergeFrom(CodedInputStream) hands off through ReadRawMessage to InternalMergeFrom.
 * CalculateSize must count exactly the bytes that InternalWriteTo emits, so a change to one must
 * be made in the other. Tags that a class does not recognise go into _unknownFields, which is
 * written back out and takes part in equality and hashing, so they survive a parse-and-write round
 * trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Belvevio {

	public sealed partial class GroupChange {
	  #region Nested types
	  /// <summary>Container for nested types declared in the GroupChange message type.</summary>
	  public static partial class Types {
	   public sealed partial class Actions {
	    #region Nested types
	    /// <summary>Container for nested types declared in the Actions message type.</summary>
	    public static partial class Types {
	      public sealed partial class AddMemberPendingProfileKeyAction : pb::IMessage<AddMemberPendingProfileKeyAction>
	          , pb::IMessage
	          , global::System.IEquatable<AddMemberPendingProfileKeyAction>
	          , pb::IDeepCloneable<AddMemberPendingProfileKeyAction>
	          , pb::IBufferMessage
	      {
	        /// <summary>
	        /// One shared parser per class; its factory lambda builds a fresh empty instance for
	        /// every parse, so parsed messages never share state through the parser.
	        /// </summary>
	        private static readonly pb::MessageParser<AddMemberPendingProfileKeyAction> _parser = new pb::MessageParser<AddMemberPendingProfileKeyAction>(() => new AddMemberPendingProfileKeyAction());

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public static pbr::MessageDescriptor Descriptor {
	          // Index 5 is this message's position among the nested types of Actions in the schema
	          // descriptor; reordering those nested types in the schema changes which descriptor
	          // this returns.
	          get { return global::Belvevio.GroupChange.Types.Actions.Descriptor.NestedTypes[5]; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        pbr::MessageDescriptor pb::IMessage.Descriptor {
	          get { return Descriptor; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public AddMemberPendingProfileKeyAction() {
	          // OnConstruction is a partial method hook; if no other part of the class implements
	          // it, C# drops the call entirely.
	          OnConstruction();
	        }

	        partial void OnConstruction();

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public AddMemberPendingProfileKeyAction(AddMemberPendingProfileKeyAction other) : this() {
	          // Added is deep-cloned so that changes to the copy's nested message cannot reach the
	          // original; a null Added stays null.
	          added_ = other.added_ != null ? other.added_.Clone() : null;
	          // UnknownFieldSet.Clone is given a possibly null set, so a message with no unknown
	          // fields yields a copy with none.
	          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public AddMemberPendingProfileKeyAction Clone() {
	          // Clone is the IDeepCloneable entry point and relies entirely on the copy
	          // constructor above.
	          return new AddMemberPendingProfileKeyAction(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public global::Belvevio.MemberPendingProfileKey Added {
	          // Null here means the field is absent; serialization, sizing and hashing all test
	          // added_ for null before touching it.
	          get { return added_; }
	          set {
	            // Unlike the bytes setters in the sibling classes, this setter runs no null check,
	            // so assigning null is the way to clear the field.
	            added_ = value;
	          }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override bool Equals(object other) {
	          // The as-cast turns any object of another type into null, which the typed overload
	          // then reports as unequal.
	          return Equals(other as AddMemberPendingProfileKeyAction);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public bool Equals(AddMemberPendingProfileKeyAction other) {
	          // A null argument is never equal, even though an empty message has all defaults.
	          if (ReferenceEquals(other, null)) {
	            return false;
	          }
	          // Reference equality is a shortcut; the field checks below would reach the same
	          // answer.
	          if (ReferenceEquals(other, this)) {
	            return true;
	          }
	          // object.Equals is null-safe: two absent Added values compare equal, and one absent
	          // value against a present one compares unequal.
	          if (!object.Equals(Added, other.Added)) return false;
	          // Unknown fields count too, so two messages that match on Added but carried
	          // different unrecognised tags are not equal.
	          return Equals(_unknownFields, other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override int GetHashCode() {
	          // The hash starts at 1 and XORs in each present part; an absent Added adds nothing,
	          // which keeps the hash consistent with Equals.
	          int hash = 1;
	          if (added_ != null) hash ^= Added.GetHashCode();
	          if (_unknownFields != null) {
	            hash ^= _unknownFields.GetHashCode();
	          }
	          return hash;
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override string ToString() {
	          // ToString yields the JSON diagnostic form rather than wire bytes, so use it for
	          // logs and not for persistence.
	          return pb::JsonFormatter.ToDiagnosticString(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void WriteTo(pb::CodedOutputStream output) {
	          // WriteRawMessage calls back into InternalWriteTo below via IBufferMessage; WriteTo
	          // does no encoding of its own.
	          output.WriteRawMessage(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
	          // Only a present Added is written; an absent one produces no bytes at all.
	          if (added_ != null) {
	            // Tag 10 is field number 1 shifted left three bits (8) OR wire type 2
	            // (length-delimited).
	            output.WriteRawTag(10);
	            // WriteMessage emits a varint length prefix followed by the nested message's own
	            // encoding.
	            output.WriteMessage(Added);
	          }
	          if (_unknownFields != null) {
	            // Unknown fields are appended after the known ones, so bytes that were not
	            // understood when parsed are still kept.
	            _unknownFields.WriteTo(ref output);
	          }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public int CalculateSize() {
	          int size = 0;
	          if (added_ != null) {
	            // One byte for tag 10 plus ComputeMessageSize, which covers the length prefix and
	            // the body; a 40-byte nested message costs 1 + 1 + 40 = 42 bytes.
	            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Added);
	          }
	          if (_unknownFields != null) {
	            size += _unknownFields.CalculateSize();
	          }
	          // An empty message with no unknown fields has size 0, matching InternalWriteTo
	          // writing nothing.
	          return size;
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void MergeFrom(AddMemberPendingProfileKeyAction other) {
	          // Merging from null is a no-op rather than an error.
	          if (other == null) {
	            return;
	          }
	          // Only a present Added in other is merged; an absent one leaves this message's Added
	          // unchanged.
	          if (other.added_ != null) {
	            // A missing nested message is created first so that other's fields merge into it
	            // instead of replacing an existing value wholesale.
	            if (added_ == null) {
	              Added = new global::Belvevio.MemberPendingProfileKey();
	            }
	            // This is a field-by-field protobuf merge of the nested message, not an
	            // assignment, so fields set only on this side survive.
	            Added.MergeFrom(other.Added);
	          }
	          // UnknownFieldSet.MergeFrom returns the combined set, which may be a new object, so
	          // the result must be stored back.
	          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void MergeFrom(pb::CodedInputStream input) {
	          // ReadRawMessage drives InternalMergeFrom below; since this is a merge, any existing
	          // field values are combined with the input rather than reset.
	          input.ReadRawMessage(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
	          uint tag;
	          // ReadTag returns 0 at the end of the input or of the current length-limited
	          // message, which ends the loop.
	          while ((tag = input.ReadTag()) != 0) {
	          // Wire type 4 (the low three bits) marks an end-group tag; returning here hands
	          // control back to the enclosing group parser.
	          if ((tag & 7) == 4) {
	            // Abort on any end group tag.
	            return;
	          }
	          switch(tag) {
	              default:
	                // Any unrecognised tag is read whole and kept in _unknownFields, which is
	                // created lazily on the first one.
	                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
	                break;
	              case 10: {
	                // The nested message is reused if already present, so repeated occurrences of
	                // field 1 in the input merge together, as protobuf requires for message
	                // fields.
	                if (added_ == null) {
	                  Added = new global::Belvevio.MemberPendingProfileKey();
	                }
	                // ReadMessage reads the length prefix and parses the nested message only
	                // within those bytes.
	                input.ReadMessage(Added);
	                break;
	              }
	            }
	          }
	        }
	      }

	      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
	      public sealed partial class DeleteMemberPendingProfileKeyAction : pb::IMessage<DeleteMemberPendingProfileKeyAction>
	          , pb::IMessage
	          , global::System.IEquatable<DeleteMemberPendingProfileKeyAction>
	          , pb::IDeepCloneable<DeleteMemberPendingProfileKeyAction>
	          , pb::IBufferMessage
	      {
	        /// <summary>
	        /// Parser used to build DeleteMemberPendingProfileKeyAction instances from encoded
	        /// bytes, each parse starting from a new empty message.
	        /// </summary>
	        private static readonly pb::MessageParser<DeleteMemberPendingProfileKeyAction> _parser = new pb::MessageParser<DeleteMemberPendingProfileKeyAction>(() => new DeleteMemberPendingProfileKeyAction());
	        /// <summary>
	        /// Stays null until an unrecognised tag is parsed or merged in; every use checks for
	        /// null first.
	        /// </summary>
	        private pb::UnknownFieldSet _unknownFields;

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public static pb::MessageParser<DeleteMemberPendingProfileKeyAction> Parser { get { return _parser; } }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public static pbr::MessageDescriptor Descriptor {
	          // Index 6 among the nested types of Actions; it must track the schema's declaration
	          // order.
	          get { return global::Belvevio.GroupChange.Types.Actions.Descriptor.NestedTypes[6]; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        pbr::MessageDescriptor pb::IMessage.Descriptor {
	          get { return Descriptor; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public DeleteMemberPendingProfileKeyAction() {
	          OnConstruction();
	        }

	        partial void OnConstruction();

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public DeleteMemberPendingProfileKeyAction(DeleteMemberPendingProfileKeyAction other) : this() {
	          // ByteString is immutable, so sharing the same instance between the copy and the
	          // original is enough for a deep clone.
	          deletedUserId_ = other.deletedUserId_;
	          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public DeleteMemberPendingProfileKeyAction Clone() {
	          return new DeleteMemberPendingProfileKeyAction(this);
	        }

	        /// <summary>Field number for the "deletedUserId" field.</summary>
	        public const int DeletedUserIdFieldNumber = 1;
	        /// <summary>
	        /// Starts as ByteString.Empty and the setter rejects null, so DeletedUserId is never
	        /// null and callers may read Length directly.
	        /// </summary>
	        private pb::ByteString deletedUserId_ = pb::ByteString.Empty;
	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public pb::ByteString DeletedUserId {
	          get { return deletedUserId_; }
	          set {
	            // CheckNotNull throws ArgumentNullException for null; to clear the field, assign
	            // ByteString.Empty.
	            deletedUserId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
	          }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override bool Equals(object other) {
	          return Equals(other as DeleteMemberPendingProfileKeyAction);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public bool Equals(DeleteMemberPendingProfileKeyAction other) {
	          if (ReferenceEquals(other, null)) {
	            return false;
	          }
	          if (ReferenceEquals(other, this)) {
	            return true;
	          }
	          // ByteString's != compares content, not references, so two separately parsed
	          // identical IDs are equal.
	          if (DeletedUserId != other.DeletedUserId) return false;
	          return Equals(_unknownFields, other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override int GetHashCode() {
	          int hash = 1;
	          // An empty ID adds nothing to the hash, matching the fact that empty is the default
	          // and is not distinguished from absent.
	          if (DeletedUserId.Length != 0) hash ^= DeletedUserId.GetHashCode();
	          if (_unknownFields != null) {
	            hash ^= _unknownFields.GetHashCode();
	          }
	          return hash;
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override string ToString() {
	          return pb::JsonFormatter.ToDiagnosticString(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void WriteTo(pb::CodedOutputStream output) {
	          output.WriteRawMessage(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
	          // Following proto3 rules, an empty value is not written, so after a round trip an
	          // empty ID and a never-set ID are indistinguishable.
	          if (DeletedUserId.Length != 0) {
	            // Tag 10 again means field 1 with wire type 2; for bytes fields WriteBytes
	            // supplies the length prefix.
	            output.WriteRawTag(10);
	            output.WriteBytes(DeletedUserId);
	          }
	          if (_unknownFields != null) {
	            _unknownFields.WriteTo(ref output);
	          }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public int CalculateSize() {
	          int size = 0;
	          if (DeletedUserId.Length != 0) {
	            // ComputeBytesSize counts the varint length plus the bytes; a 16-byte ID gives 1 +
	            // 1 + 16 = 18.
	            size += 1 + pb::CodedOutputStream.ComputeBytesSize(DeletedUserId);
	          }
	          if (_unknownFields != null) {
	            size += _unknownFields.CalculateSize();
	          }
	          return size;
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void MergeFrom(DeleteMemberPendingProfileKeyAction other) {
	          if (other == null) {
	            return;
	          }
	          // A non-empty ID in other overwrites this one; an empty ID in other cannot clear a
	          // value already set here.
	          if (other.DeletedUserId.Length != 0) {
	            DeletedUserId = other.DeletedUserId;
	          }
	          // Unknown fields from both sides are combined, not replaced.
	          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void MergeFrom(pb::CodedInputStream input) {
	          input.ReadRawMessage(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
	          uint tag;
	          while ((tag = input.ReadTag()) != 0) {
	          // An end-group tag stops parsing of this message at once and leaves any later bytes
	          // to the caller.
	          if ((tag & 7) == 4) {
	            // Abort on any end group tag.
	            return;
	          }
	          switch(tag) {
	              default:
	                // Tags other than 10, including field 1 sent with an unexpected wire type,
	                // fall here and are kept as unknown fields.
	                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
	                break;
	              case 10: {
	                // Each occurrence of field 1 replaces the previous value, so when the input
	                // repeats it the last one wins.
	                DeletedUserId = input.ReadBytes();
	                break;
	              }
	            }
	          }
	        }
	      }

	      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
	      public sealed partial class PromoteMemberPendingProfileKeyAction : pb::IMessage<PromoteMemberPendingProfileKeyAction>
	          , pb::IMessage
	          , global::System.IEquatable<PromoteMemberPendingProfileKeyAction>
	          , pb::IDeepCloneable<PromoteMemberPendingProfileKeyAction>
	          , pb::IBufferMessage
	      {
	        /// <summary>
	        /// Parser for PromoteMemberPendingProfileKeyAction; each parse starts from a fresh
	        /// instance.
	        /// </summary>
	        private static readonly pb::MessageParser<PromoteMemberPendingProfileKeyAction> _parser = new pb::MessageParser<PromoteMemberPendingProfileKeyAction>(() => new PromoteMemberPendingProfileKeyAction());
	        /// <summary>
	        /// Null until an unrecognised tag is encountered; checked before every use.
	        /// </summary>
	        private pb::UnknownFieldSet _unknownFields;

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public static pb::MessageParser<PromoteMemberPendingProfileKeyAction> Parser { get { return _parser; } }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public static pbr::MessageDescriptor Descriptor {
	          // Index 7 among the nested types of Actions.
	          get { return global::Belvevio.GroupChange.Types.Actions.Descriptor.NestedTypes[7]; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        pbr::MessageDescriptor pb::IMessage.Descriptor {
	          get { return Descriptor; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public PromoteMemberPendingProfileKeyAction() {
	          OnConstruction();
	        }

	        partial void OnConstruction();

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public PromoteMemberPendingProfileKeyAction(PromoteMemberPendingProfileKeyAction other) : this() {
	          // All three ByteString fields are immutable values, so copying the references
	          // produces an independent clone.
	          presentation_ = other.presentation_;
	          userId_ = other.userId_;
	          profileKey_ = other.profileKey_;
	          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public PromoteMemberPendingProfileKeyAction Clone() {
	          return new PromoteMemberPendingProfileKeyAction(this);
	        }

	        /// <summary>Field number for the "presentation" field.</summary>
	        public const int PresentationFieldNumber = 1;
	        /// <summary>
	        /// Every bytes field here defaults to ByteString.Empty and never becomes null, because
	        /// each setter rejects null.
	        /// </summary>
	        private pb::ByteString presentation_ = pb::ByteString.Empty;
	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public pb::ByteString Presentation {
	          get { return presentation_; }
	          set {
	            presentation_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
	          }
	        }

	        /// <summary>Field number for the "userId" field.</summary>
	        public const int UserIdFieldNumber = 2;
	        /// <summary>
	        /// Field 2; stored and compared as raw bytes with no format check in this class.
	        /// </summary>
	        private pb::ByteString userId_ = pb::ByteString.Empty;
	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public pb::ByteString UserId {
	          get { return userId_; }
	          set {
	            userId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
	          }
	        }

	        /// <summary>Field number for the "profileKey" field.</summary>
	        public const int ProfileKeyFieldNumber = 3;
	        /// <summary>
	        /// Field 3; like the other two, an empty value is treated as unset when writing,
	        /// hashing and merging.
	        /// </summary>
	        private pb::ByteString profileKey_ = pb::ByteString.Empty;
	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public pb::ByteString ProfileKey {
	          get { return profileKey_; }
	          set {
	            profileKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
	          }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override bool Equals(object other) {
	          return Equals(other as PromoteMemberPendingProfileKeyAction);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public bool Equals(PromoteMemberPendingProfileKeyAction other) {
	          if (ReferenceEquals(other, null)) {
	            return false;
	          }
	          if (ReferenceEquals(other, this)) {
	            return true;
	          }
	          // Fields are compared by content in field-number order, and the first mismatch
	          // returns false.
	          if (Presentation != other.Presentation) return false;
	          if (UserId != other.UserId) return false;
	          if (ProfileKey != other.ProfileKey) return false;
	          // After all three byte fields match, the result depends only on the unknown fields.
	          return Equals(_unknownFields, other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override int GetHashCode() {
	          int hash = 1;
	          // Each non-empty field XORs its content hash into the running value; two fields with
	          // identical content cancel out, which is allowed because hashes need not be unique.
	          if (Presentation.Length != 0) hash ^= Presentation.GetHashCode();
	          if (UserId.Length != 0) hash ^= UserId.GetHashCode();
	          if (ProfileKey.Length != 0) hash ^= ProfileKey.GetHashCode();
	          if (_unknownFields != null) {
	            hash ^= _unknownFields.GetHashCode();
	          }
	          return hash;
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public override string ToString() {
	          return pb::JsonFormatter.ToDiagnosticString(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void WriteTo(pb::CodedOutputStream output) {
	          output.WriteRawMessage(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
	          // Fields are written in ascending field-number order, and each empty field is
	          // skipped entirely.
	          if (Presentation.Length != 0) {
	            output.WriteRawTag(10);
	            output.WriteBytes(Presentation);
	          }
	          if (UserId.Length != 0) {
	            // Tag 18 is field 2 (2 << 3 = 16) OR wire type 2.
	            output.WriteRawTag(18);
	            output.WriteBytes(UserId);
	          }
	          if (ProfileKey.Length != 0) {
	            // Tag 26 is field 3 (3 << 3 = 24) OR wire type 2.
	            output.WriteRawTag(26);
	            output.WriteBytes(ProfileKey);
	          }
	          if (_unknownFields != null) {
	            _unknownFields.WriteTo(ref output);
	          }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public int CalculateSize() {
	          int size = 0;
	          // Each present field costs one tag byte plus its length prefix and contents; 32-byte
	          // presentation, 16-byte userId and 32-byte profileKey give 34 + 18 + 34 = 86 bytes.
	          if (Presentation.Length != 0) {
	            size += 1 + pb::CodedOutputStream.ComputeBytesSize(Presentation);
	          }
	          if (UserId.Length != 0) {
	            size += 1 + pb::CodedOutputStream.ComputeBytesSize(UserId);
	          }
	          if (ProfileKey.Length != 0) {
	            size += 1 + pb::CodedOutputStream.ComputeBytesSize(ProfileKey);
	          }
	          if (_unknownFields != null) {
	            size += _unknownFields.CalculateSize();
	          }
	          return size;
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void MergeFrom(PromoteMemberPendingProfileKeyAction other) {
	          // A null source is ignored.
	          if (other == null) {
	            return;
	          }
	          // Each field is copied only when non-empty in other, so a merge can set or replace
	          // values but never blank them.
	          if (other.Presentation.Length != 0) {
	            Presentation = other.Presentation;
	          }
	          if (other.UserId.Length != 0) {
	            UserId = other.UserId;
	          }
	          if (other.ProfileKey.Length != 0) {
	            ProfileKey = other.ProfileKey;
	          }
	          // Unknown fields are merged last and stored back because the helper may return a new
	          // set.
	          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public void MergeFrom(pb::CodedInputStream input) {
	          input.ReadRawMessage(this);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
	          uint tag;
	          // The loop runs until ReadTag reports end of input with 0.
	          while ((tag = input.ReadTag()) != 0) {
	          // Wire type 4 signals the end of an enclosing group, so parsing stops here without
	          // error.
	          if ((tag & 7) == 4) {
	            // Abort on any end group tag.
	            return;
	          }
	          switch(tag) {
	              default:
	                // Unrecognised tags, or known field numbers with a wire type other than 2, are
	                // kept in _unknownFields instead of being dropped.
	                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
	                break;
	              case 10: {
	                // Tag 10 reads field 1; a repeat of it in the input replaces the earlier
	                // value.
	                Presentation = input.ReadBytes();
	                break;
	              }
	              case 18: {
	                // Tag 18 reads field 2 with the same last-value-wins rule.
	                UserId = input.ReadBytes();
	                break;
	              }
	              case 26: {
	                // Tag 26 reads field 3 with the same last-value-wins rule.
	                ProfileKey = input.ReadBytes();
	                break;
	              }
	            }
	          }
	        }
	      }

	      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
	      public sealed partial class PromoteMemberPendingPniAciProfileKeyAction : pb::IMessage<PromoteMemberPendingPniAciProfileKeyAction>
	          , pb::IMessage
	          , global::System.IEquatable<PromoteMemberPendingPniAciProfileKeyAction>
	          , pb::IDeepCloneable<PromoteMemberPendingPniAciProfileKeyAction>
	          , pb::IBufferMessage
	      {
	        /// <summary>
	        /// Holds tags that this class does not recognise; null until one is seen.
	        /// </summary>
	        private pb::UnknownFieldSet _unknownFields;

	        /// <summary>
	        /// Static parser access for this message type, used to parse encoded bytes into a new
	        /// instance.
	        /// </summary>
	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public static pb::MessageParser<PromoteMemberPendingPniAciProfileKeyAction> Parser { get { return _parser; } }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public static pbr::MessageDescriptor Descriptor {
	          // Index 8 among the nested types of Actions, so this descriptor depends on the
	          // schema keeping that order.
	          get { return global::Belvevio.GroupChange.Types.Actions.Descriptor.NestedTypes[8]; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        pbr::MessageDescriptor pb::IMessage.Descriptor {
	          get { return Descriptor; }
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public PromoteMemberPendingPniAciProfileKeyAction() {
	          OnConstruction();
	        }

	        partial void OnConstruction();

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public PromoteMemberPendingPniAciProfileKeyAction(PromoteMemberPendingPniAciProfileKeyAction other) : this() {
	          // All four fields are immutable ByteStrings, so copying references gives an
	          // independent clone; only the unknown-field set needs its own Clone call.
	          presentation_ = other.presentation_;
	          userId_ = other.userId_;
	          pni_ = other.pni_;
	          profileKey_ = other.profileKey_;
	          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
	        }

	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public PromoteMemberPendingPniAciProfileKeyAction Clone() {
	          return new PromoteMemberPendingPniAciProfileKeyAction(this);
	        }

	        /// <summary>Field number for the "presentation" field.</summary>
	        public const int PresentationFieldNumber = 1;
	        /// <summary>
	        /// Field 1, defaulting to ByteString.Empty; the setter below keeps it non-null.
	        /// </summary>
	        private pb::ByteString presentation_ = pb::ByteString.Empty;
	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public pb::ByteString Presentation {
	          get { return presentation_; }
	          set {
	            presentation_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
	          }
	        }

	        /// <summary>Field number for the "userId" field.</summary>
	        public const int UserIdFieldNumber = 2;
	        /// <summary>
	        /// Field 2, defaulting to ByteString.Empty and guarded against null in the same way.
	        /// </summary>
	        private pb::ByteString userId_ = pb::ByteString.Empty;
	        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
	        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
	        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
	        public pb::ByteString UserId {
	          get { return userId_; }
	          set {
	            userId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
	          }
	        }

	        /// <summary>Field number for the "pni" field.</summary>
	        public const int PniFieldNumber = 3;
	        /// <summary>
	        /// Field 3 holds the pni bytes and, like the others, starts as ByteString.Empty rather
	        /// than null.
	        /// </summary>
	        private pb::ByteString pni_ = pb::ByteString.Empty;

	        /// <summary>Field number for the "profileKey" field.</summary>
	        public const int ProfileKeyFieldNumber = 4;
	        /// <summary>
	        /// Here profileKey is field 4, not field 3 as in PromoteMemberPendingProfileKeyAction,
	        /// so on the wire it would use tag 34 (4 &lt;&lt; 3 OR 2) rather than 26.
	        /// </summary>
	        private pb::ByteString profileKey_ = pb::ByteString.Empty;
	      }

	    }
	    #endregion
	   }

	  }
	  #endregion
	}

}

#endregion Designer generated code
