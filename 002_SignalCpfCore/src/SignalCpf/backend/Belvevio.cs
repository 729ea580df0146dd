/*
 * Protocol Buffers message classes for a group change: the Actions message and the nested action
 * messages it carries, each able to parse itself, write itself back, report its size, clone, merge
 * and compare. Bytes arrive through MergeFrom(CodedInputStream), which passes through
 * ReadRawMessage to the explicit InternalMergeFrom; its switch maps each wire tag to a field and
 * stores unrecognised tags in _unknownFields so a later write keeps them. Writing runs the other
 * way, from WriteTo through WriteRawMessage to InternalWriteTo, and CalculateSize must count
 * exactly the bytes InternalWriteTo emits, skipping the same default values. Repeated fields are
 * filled through static FieldCodec instances whose tag numbers must equal the matching switch
 * cases, while singular message fields are created on first use and then merged into.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
namespace Belvevio {

  /// <summary>Holder for message Belvevio.GroupChange.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GroupChange : pb::IMessage<GroupChange>
      , pb::IBufferMessage
  {

    #region Nested types
    /// <summary>Container for nested types declared in the GroupChange message type.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static partial class Types {
      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed partial class Actions : pb::IMessage<Actions>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Reads Actions fields from the current buffer position until ReadTag returns 0 at the end
        /// of the message. Each case value is a full wire tag, the field number times 8 plus the
        /// wire type. For example, 10 is field 1 as length-delimited bytes and 16 is field 2 as a
        /// varint. A field sent with any other wire type therefore matches no case.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          while ((tag = input.ReadTag()) != 0) {
          // Wire type 4 marks the end of a group. Returning here hands control back to whoever
          // opened the group instead of treating the marker as data of this message.
          if ((tag & 7) == 4) {
            // Abort on any end group tag.
            return;
          }
          switch(tag) {
            default:
              // Any tag without a case goes into _unknownFields, which is created on first use.
              // This includes a known field number sent with an unexpected wire type, such as 18
              // for field 2. The raw field is kept and written back after the known fields.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            case 10: {
              // A bytes field is replaced on every occurrence, so if tag 10 appears twice, the
              // last value read wins.
              SourceUserId = input.ReadBytes();
              break;
            }
            case 16: {
              // Field 2 as a varint, read as an unsigned 32-bit value and stored through the
              // property setter.
              Version = input.ReadUInt32();
              break;
            }
            case 26: {
              // Tag 26 is field 3, length-delimited. Each occurrence appends one AddMemberAction
              // through the codec, so entries keep wire order and repeated tags accumulate instead
              // of replacing each other.
              addMembers_.AddEntriesFrom(ref input, _repeated_addMembers_codec);
              break;
            }
            case 34: {
              // Tag 34 is field 4. It follows the same append pattern, adding one
              // DeleteMemberAction per occurrence.
              deleteMembers_.AddEntriesFrom(ref input, _repeated_deleteMembers_codec);
              break;
            }
            case 42: {
              // Tags 42, 50, 58, 66 and 74 are fields 5 through 9. All of them are repeated
              // messages appended in arrival order, just like tag 26.
              modifyMemberRoles_.AddEntriesFrom(ref input, _repeated_modifyMemberRoles_codec);
              break;
            }
            case 50: {
              modifyMemberProfileKeys_.AddEntriesFrom(ref input, _repeated_modifyMemberProfileKeys_codec);
              break;
            }
            case 58: {
              addMembersPendingProfileKey_.AddEntriesFrom(ref input, _repeated_addMembersPendingProfileKey_codec);
              break;
            }
            case 66: {
              deleteMembersPendingProfileKey_.AddEntriesFrom(ref input, _repeated_deleteMembersPendingProfileKey_codec);
              break;
            }
            case 74: {
              promoteMembersPendingProfileKey_.AddEntriesFrom(ref input, _repeated_promoteMembersPendingProfileKey_codec);
              break;
            }
            case 82: {
              // For a singular message field, the instance is created only when absent, and
              // ReadMessage then merges into it. If tag 82 (field 10) appears twice, the second
              // payload's fields merge onto the first instead of replacing it.
              if (modifyTitle_ == null) {
                ModifyTitle = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyTitleAction();
              }
              input.ReadMessage(ModifyTitle);
              break;
            }
            case 90: {
              // Tag 90 is field 11, using the same create-if-null then merge pattern as tag 82.
              if (modifyAvatar_ == null) {
                ModifyAvatar = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyAvatarAction();
              }
              input.ReadMessage(ModifyAvatar);
              break;
            }
            case 98: {
              // Tag 98 is field 12. A second occurrence merges into the timer action already read.
              if (modifyDisappearingMessageTimer_ == null) {
                ModifyDisappearingMessageTimer = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyDisappearingMessageTimerAction();
              }
              input.ReadMessage(ModifyDisappearingMessageTimer);
              break;
            }
            case 106: {
              // Tags 106 and 114 are fields 13 and 14, each a singular message handled by lazy
              // creation and merge.
              if (modifyAttributesAccess_ == null) {
                ModifyAttributesAccess = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyAttributesAccessControlAction();
              }
              input.ReadMessage(ModifyAttributesAccess);
              break;
            }
            case 114: {
              if (modifyMemberAccess_ == null) {
                ModifyMemberAccess = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyMembersAccessControlAction();
              }
              input.ReadMessage(ModifyMemberAccess);
              break;
            }
            case 122: {
              // Tag 122 is field 15, the highest field number whose tag still fits in a single
              // byte. From tag 130 (field 16) onward, the tag takes two varint bytes on the wire.
              if (modifyAddFromInviteLinkAccess_ == null) {
                ModifyAddFromInviteLinkAccess = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyAddFromInviteLinkAccessControlAction();
              }
              input.ReadMessage(ModifyAddFromInviteLinkAccess);
              break;
            }
            case 130: {
              // Tag 130 is 16 * 8 + 2. ReadTag has already decoded both bytes, so the case
              // compares the full decoded value, and the matching codec was built with the same
              // 130.
              addMembersPendingAdminApproval_.AddEntriesFrom(ref input, _repeated_addMembersPendingAdminApproval_codec);
              break;
            }
            case 138: {
              // Tags 138 and 146 are fields 17 and 18, repeated messages appended per occurrence
              // like the others.
              deleteMembersPendingAdminApproval_.AddEntriesFrom(ref input, _repeated_deleteMembersPendingAdminApproval_codec);
              break;
            }
            case 146: {
              promoteMembersPendingAdminApproval_.AddEntriesFrom(ref input, _repeated_promoteMembersPendingAdminApproval_codec);
              break;
            }
            case 154: {
              // Tags 154, 162 and 170 are fields 19, 20 and 21, all singular messages created on
              // first sight and merged on later sightings.
              if (modifyInviteLinkPassword_ == null) {
                ModifyInviteLinkPassword = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyInviteLinkPasswordAction();
              }
              input.ReadMessage(ModifyInviteLinkPassword);
              break;
            }
            case 162: {
              if (modifyDescription_ == null) {
                ModifyDescription = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyDescriptionAction();
              }
              input.ReadMessage(ModifyDescription);
              break;
            }
            case 170: {
              if (modifyAnnouncementsOnly_ == null) {
                ModifyAnnouncementsOnly = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyAnnouncementsOnlyAction();
              }
              input.ReadMessage(ModifyAnnouncementsOnly);
              break;
            }
            case 178: {
              // Tags 178, 186 and 194 are fields 22, 23 and 24. Each appends one element through
              // its codec.
              addMembersBanned_.AddEntriesFrom(ref input, _repeated_addMembersBanned_codec);
              break;
            }
            case 186: {
              deleteMembersBanned_.AddEntriesFrom(ref input, _repeated_deleteMembersBanned_codec);
              break;
            }
            case 194: {
              promoteMembersPendingPniAciProfileKey_.AddEntriesFrom(ref input, _repeated_promoteMembersPendingPniAciProfileKey_codec);
              break;
            }
            case 202: {
              // Tag 202 is field 25, a bytes field. Like tag 10, a later occurrence replaces the
              // earlier value.
              GroupId = input.ReadBytes();
              break;
            }
            case 210: {
              // Tag 210 is 26 * 8 + 2. The position of its codec among the static fields does not
              // matter; only the tag passed to ForMessage has to equal this case.
              modifyMemberLabels_.AddEntriesFrom(ref input, _repeated_modifyMemberLabels_codec);
              break;
            }
            case 218: {
              // Tags 218 and 226 are fields 27 and 28, the last cases. They use the same lazy
              // create-and-merge as the other singular message fields.
              if (modifyMemberLabelAccess_ == null) {
                ModifyMemberLabelAccess = new global::Belvevio.GroupChange.Types.Actions.Types.ModifyMemberLabelAccessControlAction();
              }
              input.ReadMessage(ModifyMemberLabelAccess);
              break;
            }
            case 226: {
              if (terminateGroup_ == null) {
                TerminateGroup = new global::Belvevio.GroupChange.Types.Actions.Types.TerminateGroupAction();
              }
              input.ReadMessage(TerminateGroup);
              break;
            }
          }
          }
        }

        /// <summary>
        /// Shared static parser. Its factory gives every parse a fresh Actions, so separately
        /// parsed messages do not share field state.
        /// </summary>
        private static readonly pb::MessageParser<Actions> _parser = new pb::MessageParser<Actions>(() => new Actions());
        /// <summary>
        /// Each codec pairs a repeated field's wire tag with its element parser. AddEntriesFrom
        /// uses it to read one element per occurrence, and the tag must equal both the switch case
        /// and the field number, for example 26 = 3 * 8 + 2.
        /// </summary>
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.AddMemberAction> _repeated_addMembers_codec
            = pb::FieldCodec.ForMessage(26, global::Belvevio.GroupChange.Types.Actions.Types.AddMemberAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberAction> _repeated_deleteMembers_codec
            = pb::FieldCodec.ForMessage(34, global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.ModifyMemberRoleAction> _repeated_modifyMemberRoles_codec
            = pb::FieldCodec.ForMessage(42, global::Belvevio.GroupChange.Types.Actions.Types.ModifyMemberRoleAction.Parser);
        /// <summary>
        /// Tag 210 = 26 * 8 + 2, the same value the switch tests for this repeated field.
        /// </summary>
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.ModifyMemberLabelAction> _repeated_modifyMemberLabels_codec
            = pb::FieldCodec.ForMessage(210, global::Belvevio.GroupChange.Types.Actions.Types.ModifyMemberLabelAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.ModifyMemberProfileKeyAction> _repeated_modifyMemberProfileKeys_codec
            = pb::FieldCodec.ForMessage(50, global::Belvevio.GroupChange.Types.Actions.Types.ModifyMemberProfileKeyAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.AddMemberPendingProfileKeyAction> _repeated_addMembersPendingProfileKey_codec
            = pb::FieldCodec.ForMessage(58, global::Belvevio.GroupChange.Types.Actions.Types.AddMemberPendingProfileKeyAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberPendingProfileKeyAction> _repeated_deleteMembersPendingProfileKey_codec
            = pb::FieldCodec.ForMessage(66, global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberPendingProfileKeyAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.PromoteMemberPendingProfileKeyAction> _repeated_promoteMembersPendingProfileKey_codec
            = pb::FieldCodec.ForMessage(74, global::Belvevio.GroupChange.Types.Actions.Types.PromoteMemberPendingProfileKeyAction.Parser);
        /// <summary>
        /// Tag 130 = 16 * 8 + 2. Codecs for fields 16 and above carry tags that need two bytes when
        /// written.
        /// </summary>
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.AddMemberPendingAdminApprovalAction> _repeated_addMembersPendingAdminApproval_codec
            = pb::FieldCodec.ForMessage(130, global::Belvevio.GroupChange.Types.Actions.Types.AddMemberPendingAdminApprovalAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberPendingAdminApprovalAction> _repeated_deleteMembersPendingAdminApproval_codec
            = pb::FieldCodec.ForMessage(138, global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberPendingAdminApprovalAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.PromoteMemberPendingAdminApprovalAction> _repeated_promoteMembersPendingAdminApproval_codec
            = pb::FieldCodec.ForMessage(146, global::Belvevio.GroupChange.Types.Actions.Types.PromoteMemberPendingAdminApprovalAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.AddMemberBannedAction> _repeated_addMembersBanned_codec
            = pb::FieldCodec.ForMessage(178, global::Belvevio.GroupChange.Types.Actions.Types.AddMemberBannedAction.Parser);
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberBannedAction> _repeated_deleteMembersBanned_codec
            = pb::FieldCodec.ForMessage(186, global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberBannedAction.Parser);
        /// <summary>
        /// Tag 194 = 24 * 8 + 2, matching its case in InternalMergeFrom.
        /// </summary>
        private static readonly pb::FieldCodec<global::Belvevio.GroupChange.Types.Actions.Types.PromoteMemberPendingPniAciProfileKeyAction> _repeated_promoteMembersPendingPniAciProfileKey_codec
            = pb::FieldCodec.ForMessage(194, global::Belvevio.GroupChange.Types.Actions.Types.PromoteMemberPendingPniAciProfileKeyAction.Parser);

        #region Nested types
        /// <summary>Container for nested types declared in the Actions message type.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static partial class Types {
          [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
          public sealed partial class AddMemberAction : pb::IMessage<AddMemberAction>
              , pb::IBufferMessage
          {
            /// <summary>
            /// Static parser whose factory yields a new, empty AddMemberAction for every parse.
            /// </summary>
            private static readonly pb::MessageParser<AddMemberAction> _parser = new pb::MessageParser<AddMemberAction>(() => new AddMemberAction());
            /// <summary>
            /// Holds fields this class did not recognise while parsing. It stays null until the
            /// first such field and is carried through cloning, merging, equality and writing.
            /// </summary>
            private pb::UnknownFieldSet _unknownFields;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pb::MessageParser<AddMemberAction> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pbr::MessageDescriptor Descriptor {
              // Index 0 is this type's position among the nested types of the Actions descriptor.
              // DeleteMemberAction uses index 1, and these indexes must follow that descriptor's
              // order, or reflection would describe the wrong message.
              get { return global::Belvevio.GroupChange.Types.Actions.Descriptor.NestedTypes[0]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            pbr::MessageDescriptor pb::IMessage.Descriptor {
              // The interface member forwards to the static descriptor, so instance-based and
              // type-based reflection see the same metadata.
              get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public AddMemberAction() {
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public AddMemberAction(AddMemberAction other) : this() {
              // Deep copy: the nested member is cloned so edits to the copy do not reach the
              // source, and null stays null.
              added_ = other.added_ != null ? other.added_.Clone() : null;
              joinFromInviteLink_ = other.joinFromInviteLink_;
              // Unknown fields are cloned as well, so the copy writes back the same unrecognised
              // data as the original.
              _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public global::Belvevio.GroupChange.Types.Actions.Types.AddMemberAction Clone() {
              // Builds on the copy constructor, so it inherits that constructor's deep-copy
              // behaviour.
              return new global::Belvevio.GroupChange.Types.Actions.Types.AddMemberAction(this);
            }

            /// <summary>Field number for the "added" field.</summary>
            public const int AddedFieldNumber = 1;
            /// <summary>
            /// Null means field 1 is absent. Writing and size calculation skip it, and parsing or
            /// merging creates it on demand.
            /// </summary>
            private global::Belvevio.Member added_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public global::Belvevio.Member Added {
              get { return added_; }
              set {
                added_ = value;
              }
            }

            /// <summary>Field number for the "joinFromInviteLink" field.</summary>
            public const int JoinFromInviteLinkFieldNumber = 2;
            /// <summary>
            /// The default, false, is never written. An absent field and an explicit false
            /// therefore read back the same.
            /// </summary>
            private bool joinFromInviteLink_;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool JoinFromInviteLink {
              get { return joinFromInviteLink_; }
              set {
                joinFromInviteLink_ = value;
              }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override bool Equals(object other) {
              // The as cast turns anything that is not an AddMemberAction into null, which the
              // typed overload answers with false.
              return Equals(other as AddMemberAction);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool Equals(AddMemberAction other) {
              if (ReferenceEquals(other, null)) {
                return false;
              }
              if (ReferenceEquals(other, this)) {
                return true;
              }
              // object.Equals treats two null members as equal and compares non-null ones through
              // Member's own Equals.
              if (!object.Equals(Added, other.Added)) return false;
              if (JoinFromInviteLink != other.JoinFromInviteLink) return false;
              // Unknown fields count too, so two messages that differ only in unrecognised data
              // are not equal.
              return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override int GetHashCode() {
              // Starts at 1 and XORs in the hash of each field that is set. A null member or a
              // false flag contributes nothing, mirroring the fields that writing skips.
              int hash = 1;
              if (added_ != null) hash ^= Added.GetHashCode();
              if (JoinFromInviteLink != false) hash ^= JoinFromInviteLink.GetHashCode();
              if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
              }
              return hash;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override string ToString() {
              // JsonFormatter builds the diagnostic text, which the DebuggerDisplay attribute on
              // the class also shows.
              return pb::JsonFormatter.ToDiagnosticString(this);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void WriteTo(pb::CodedOutputStream output) {
              // Delegates to InternalWriteTo through the stream's buffered write path.
              output.WriteRawMessage(this);
            }
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
              if (added_ != null) {
                // Tag 10 is field 1, length-delimited. WriteMessage emits the member's length
                // prefix followed by its body.
                output.WriteRawTag(10);
                output.WriteMessage(Added);
              }
              if (JoinFromInviteLink != false) {
                // Tag 16 is field 2 as a varint. Only a true value gets here, and it is encoded as
                // one byte.
                output.WriteRawTag(16);
                output.WriteBool(JoinFromInviteLink);
              }
              if (_unknownFields != null) {
                // Unknown fields are written last, after the known ones. A parse-then-write round
                // trip keeps their bytes, though not necessarily their original position among the
                // known fields.
                _unknownFields.WriteTo(ref output);
              }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public int CalculateSize() {
              int size = 0;
              if (added_ != null) {
                // Adds one byte for tag 10 plus ComputeMessageSize, which counts the length prefix
                // and the body. A member whose body is 5 bytes adds 1 + 1 + 5 = 7.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Added);
              }
              if (JoinFromInviteLink != false) {
                // One byte for tag 16 and one byte for the encoded true.
                size += 1 + 1;
              }
              if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
              }
              // With both fields set and that 5-byte member, the total is 7 + 2 = 9, the same
              // number of bytes InternalWriteTo emits.
              return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void MergeFrom(AddMemberAction other) {
              // Merging from null does nothing and raises no error.
              if (other == null) {
                return;
              }
              if (other.added_ != null) {
                // The member is merged field by field into an existing or newly made instance
                // rather than replaced. This message therefore never holds the other message's
                // member object itself.
                if (added_ == null) {
                  Added = new global::Belvevio.Member();
                }
                Added.MergeFrom(other.Added);
              }
              // Only true is copied, so a merge can set the flag but never clear it.
              if (other.JoinFromInviteLink != false) {
                JoinFromInviteLink = other.JoinFromInviteLink;
              }
              // Unrecognised fields from both sides are combined, keeping this message's own and
              // adding the other's.
              _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void MergeFrom(pb::CodedInputStream input) {
              // ReadRawMessage reads the rest of the input as this message via InternalMergeFrom.
              // Fields already set are merged over, not cleared first.
              input.ReadRawMessage(this);
            }
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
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
                  // As in Actions, unmatched tags, including field 2 sent with a non-varint wire
                  // type, are kept raw instead of causing an error.
                  _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                  break;
                case 10: {
                  // Uses the same lazy create-and-merge as Actions, so two tag-10 entries combine
                  // into one member.
                  if (added_ == null) {
                    Added = new global::Belvevio.Member();
                  }
                  input.ReadMessage(Added);
                  break;
                }
                case 16: {
                  // A tag-16 varint is read as a bool, with any nonzero value becoming true. A
                  // later occurrence overwrites an earlier one.
                  JoinFromInviteLink = input.ReadBool();
                  break;
                }
              }
              }
            }
          }

          [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
          public sealed partial class DeleteMemberAction : pb::IMessage<DeleteMemberAction>
              , pb::IBufferMessage
          {
            /// <summary>
            /// Static parser whose factory yields a new DeleteMemberAction for every parse.
            /// </summary>
            private static readonly pb::MessageParser<DeleteMemberAction> _parser = new pb::MessageParser<DeleteMemberAction>(() => new DeleteMemberAction());
            /// <summary>
            /// Unrecognised fields kept for round-tripping, null until the first one is met.
            /// </summary>
            private pb::UnknownFieldSet _unknownFields;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pb::MessageParser<DeleteMemberAction> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pbr::MessageDescriptor Descriptor {
              // Index 1 follows AddMemberAction's index 0 in the Actions descriptor's nested type
              // order.
              get { return global::Belvevio.GroupChange.Types.Actions.Descriptor.NestedTypes[1]; }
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
            public DeleteMemberAction() {
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public DeleteMemberAction(DeleteMemberAction other) : this() {
              // ByteString is immutable, so sharing the source's instance still gives an
              // independent copy.
              deletedUserId_ = other.deletedUserId_;
              _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberAction Clone() {
              return new global::Belvevio.GroupChange.Types.Actions.Types.DeleteMemberAction(this);
            }

            /// <summary>Field number for the "deletedUserId" field.</summary>
            public const int DeletedUserIdFieldNumber = 1;
            /// <summary>
            /// Starts as ByteString.Empty rather than null. Empty means absent, and the Length
            /// checks in writing, sizing, hashing and merging rely on that.
            /// </summary>
            private pb::ByteString deletedUserId_ = pb::ByteString.Empty;
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public pb::ByteString DeletedUserId {
              get { return deletedUserId_; }
              set {
                // CheckNotNull rejects null with an ArgumentNullException, so the field is never
                // null and Length can be read without a guard.
                deletedUserId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
              }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override bool Equals(object other) {
              return Equals(other as DeleteMemberAction);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public bool Equals(DeleteMemberAction other) {
              if (ReferenceEquals(other, null)) {
                return false;
              }
              if (ReferenceEquals(other, this)) {
                return true;
              }
              // ByteString's inequality operator compares content, so distinct instances holding
              // the same bytes are equal.
              if (DeletedUserId != other.DeletedUserId) return false;
              return Equals(_unknownFields, other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public override int GetHashCode() {
              int hash = 1;
              // Empty bytes are skipped, the same rule writing uses, so an unset id adds nothing
              // to the hash.
              if (DeletedUserId.Length != 0) hash ^= DeletedUserId.GetHashCode();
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
              // An empty id counts as unset and is not written. A reader therefore cannot tell an
              // empty id from no id.
              if (DeletedUserId.Length != 0) {
                output.WriteRawTag(10);
                output.WriteBytes(DeletedUserId);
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
              if (DeletedUserId.Length != 0) {
                // Adds one byte for the tag plus ComputeBytesSize, which includes the length
                // prefix. A 16-byte id costs 1 + 1 + 16 = 18 bytes.
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(DeletedUserId);
              }
              if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
              }
              return size;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGenerated]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public void MergeFrom(DeleteMemberAction other) {
              if (other == null) {
                return;
              }
              // Empty bytes in the other message do not overwrite a set id. Non-empty bytes
              // replace this message's id outright.
              if (other.DeletedUserId.Length != 0) {
                DeletedUserId = other.DeletedUserId;
              }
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
                  // Field 1 as length-delimited bytes. If it repeats, only the last value read is
                  // kept.
                  DeletedUserId = input.ReadBytes();
                  break;
                }
              }
              }
            }
          }

          [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
          public sealed partial class ModifyMemberRoleAction : pb::IMessage<ModifyMemberRoleAction>
              , pb::IBufferMessage
          {
            /// <summary>
            /// Unrecognised fields for this action, kept the same way as in the other action
            /// messages.
            /// </summary>
            private pb::UnknownFieldSet _unknownFields;

            /// <summary>Field number for the "userId" field.</summary>
            public const int UserIdFieldNumber = 1;

            /// <summary>Field number for the "role" field.</summary>
            public const int RoleFieldNumber = 2;
            /// <summary>
            /// Backing storage for field 2, typed by Member's nested Role type. Field 1's number is
            /// declared just above.
            /// </summary>
            private global::Belvevio.Member.Types.Role role_;
          }

        }
        #endregion

      }
    }
    #endregion

  }

}
#endregion

#endregion Designer generated code
