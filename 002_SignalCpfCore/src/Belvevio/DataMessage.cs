/*
 * Reads, merges and sizes DataMessage and its nested Payment and Amount types in the Protocol
 * Buffers wire format. Parsing enters through MergeFrom(CodedInputStream), which passes control to
 * InternalMergeFrom. That loop reads one tag at a time, stores known fields in backing fields and
 * keeps every other tag in _unknownFields. MergeFrom(DataMessage) folds another instance in:
 * present scalars overwrite, repeated lists append, and sub-messages merge recursively.
 * CalculateSize reports the encoded length from the same backing fields. Payment and Amount store
 * their oneof as an object plus a case enum, and every accessor updates the two together.
 */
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
    /// <summary>
    /// Shared parser whose factory makes an empty DataMessage for each parse, so parsing always
    /// fills a fresh instance and never touches an existing one.
    /// </summary>
    private static readonly pb::MessageParser<DataMessage> _parser = new pb::MessageParser<DataMessage>(() => new DataMessage());
    private static readonly string BodyDefaultValue = "";
    /// <summary>
    /// Codec for the repeated attachments. 18 is the full wire tag: field 2 shifted left three
    /// bits, ORed with wire type 2 (length-delimited), so (2 &lt;&lt; 3) | 2 = 18. It must stay
    /// equal to case 18 in InternalMergeFrom.
    /// </summary>
    private static readonly pb::FieldCodec<global::Belvevio.AttachmentPointer> _repeated_attachments_codec
        = pb::FieldCodec.ForMessage(18, global::Belvevio.AttachmentPointer.Parser);

    private static readonly uint FlagsDefaultValue = 0;

    private static readonly uint ExpireTimerDefaultValue = 0;

    private static readonly uint ExpireTimerVersionDefaultValue = 0;

    private static readonly pb::ByteString ProfileKeyDefaultValue = pb::ByteString.Empty;

    private static readonly ulong TimestampDefaultValue = 0UL;

    /// <summary>
    /// Contact entries use tag 74 = (9 &lt;&lt; 3) | 2, the same value InternalMergeFrom dispatches
    /// on.
    /// </summary>
    private static readonly pb::FieldCodec<global::Belvevio.DataMessage.Types.Contact> _repeated_contact_codec
        = pb::FieldCodec.ForMessage(74, global::Belvevio.DataMessage.Types.Contact.Parser);
    /// <summary>
    /// Preview entries use tag 82 = (10 &lt;&lt; 3) | 2.
    /// </summary>
    private static readonly pb::FieldCodec<global::Belvevio.Preview> _repeated_preview_codec
        = pb::FieldCodec.ForMessage(82, global::Belvevio.Preview.Parser);
    private static readonly uint RequiredProtocolVersionDefaultValue = 0;

    private static readonly bool IsViewOnceDefaultValue = false;

    /// <summary>
    /// Body ranges use tag 146 = (18 &lt;&lt; 3) | 2. Because the field number is above 15, this
    /// tag takes two varint bytes on the wire.
    /// </summary>
    private static readonly pb::FieldCodec<global::Belvevio.BodyRange> _repeated_bodyRanges_codec
        = pb::FieldCodec.ForMessage(146, global::Belvevio.BodyRange.Parser);

    /// <summary>
    /// Adds up the encoded bytes of every present field: its tag bytes plus its value, and
    /// ComputeMessageSize also counts the length prefix of a sub-message. Field numbers 1 to 15
    /// give one-byte tags and 16 and above give two-byte tags, which is why the added constant
    /// becomes 2 from Reaction onward.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // A scalar counts only when its Has property reports it present; an absent field adds
      // nothing.
      if (HasBody) {
        // For example, a Body of "hi" adds 1 tag byte + 1 length byte + 2 UTF-8 bytes = 4.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Body);
      }
      // A repeated field sizes itself through its codec, which adds one tag per element, so an
      // empty list adds 0.
      size += attachments_.CalculateSize(_repeated_attachments_codec);
      if (groupV2_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GroupV2);
      }
      if (HasFlags) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Flags);
      }
      if (HasExpireTimer) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ExpireTimer);
      }
      if (HasExpireTimerVersion) {
        // ExpireTimerVersion is field 23, so its tag (184) needs two bytes, even though it sits
        // among the one-byte-tag fields in this method.
        size += 2 + pb::CodedOutputStream.ComputeUInt32Size(ExpireTimerVersion);
      }
      if (HasProfileKey) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(ProfileKey);
      }
      if (HasTimestamp) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Timestamp);
      }
      if (quote_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Quote);
      }
      size += contact_.CalculateSize(_repeated_contact_codec);
      size += preview_.CalculateSize(_repeated_preview_codec);
      if (sticker_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Sticker);
      }
      if (HasRequiredProtocolVersion) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(RequiredProtocolVersion);
      }
      if (HasIsViewOnce) {
        // One tag byte (112) plus one byte for the bool varint, so a present IsViewOnce always
        // adds exactly 2.
        size += 1 + 1;
      }
      if (reaction_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Reaction);
      }
      if (delete_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Delete);
      }
      size += bodyRanges_.CalculateSize(_repeated_bodyRanges_codec);
      if (groupCallUpdate_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GroupCallUpdate);
      }
      if (payment_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Payment);
      }
      if (storyContext_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(StoryContext);
      }
      if (giftBadge_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GiftBadge);
      }
      if (pollCreate_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(PollCreate);
      }
      if (pollTerminate_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(PollTerminate);
      }
      if (pollVote_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(PollVote);
      }
      if (pinMessage_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(PinMessage);
      }
      if (unpinMessage_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(UnpinMessage);
      }
      if (adminDelete_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AdminDelete);
      }
      // Unknown fields kept from parsing are counted here, so the size matches output that
      // re-emits them.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Folds other into this message. Present scalars overwrite, repeated lists are appended rather
    /// than replaced, and a sub-message is merged field by field into this side's instance, which
    /// is created empty only when this side has none. A null other changes nothing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DataMessage other) {
      if (other == null) {
        return;
      }
      if (other.HasBody) {
        Body = other.Body;
      }
      // Appending means that merging a message with 2 attachments into one that already has 3
      // leaves 5.
      attachments_.Add(other.attachments_);
      if (other.groupV2_ != null) {
        // An empty instance is created first, so the merge writes into this message's own object
        // instead of assigning other's object.
        if (groupV2_ == null) {
          GroupV2 = new global::Belvevio.GroupContextV2();
        }
        GroupV2.MergeFrom(other.GroupV2);
      }
      if (other.HasFlags) {
        Flags = other.Flags;
      }
      if (other.HasExpireTimer) {
        ExpireTimer = other.ExpireTimer;
      }
      if (other.HasExpireTimerVersion) {
        ExpireTimerVersion = other.ExpireTimerVersion;
      }
      if (other.HasProfileKey) {
        ProfileKey = other.ProfileKey;
      }
      if (other.HasTimestamp) {
        Timestamp = other.Timestamp;
      }
      if (other.quote_ != null) {
        if (quote_ == null) {
          Quote = new global::Belvevio.DataMessage.Types.Quote();
        }
        Quote.MergeFrom(other.Quote);
      }
      contact_.Add(other.contact_);
      preview_.Add(other.preview_);
      if (other.sticker_ != null) {
        if (sticker_ == null) {
          Sticker = new global::Belvevio.DataMessage.Types.Sticker();
        }
        Sticker.MergeFrom(other.Sticker);
      }
      if (other.HasRequiredProtocolVersion) {
        RequiredProtocolVersion = other.RequiredProtocolVersion;
      }
      if (other.HasIsViewOnce) {
        IsViewOnce = other.IsViewOnce;
      }
      if (other.reaction_ != null) {
        if (reaction_ == null) {
          Reaction = new global::Belvevio.DataMessage.Types.Reaction();
        }
        Reaction.MergeFrom(other.Reaction);
      }
      if (other.delete_ != null) {
        if (delete_ == null) {
          Delete = new global::Belvevio.DataMessage.Types.Delete();
        }
        Delete.MergeFrom(other.Delete);
      }
      bodyRanges_.Add(other.bodyRanges_);
      if (other.groupCallUpdate_ != null) {
        if (groupCallUpdate_ == null) {
          GroupCallUpdate = new global::Belvevio.DataMessage.Types.GroupCallUpdate();
        }
        GroupCallUpdate.MergeFrom(other.GroupCallUpdate);
      }
      if (other.payment_ != null) {
        if (payment_ == null) {
          Payment = new global::Belvevio.DataMessage.Types.Payment();
        }
        Payment.MergeFrom(other.Payment);
      }
      if (other.storyContext_ != null) {
        if (storyContext_ == null) {
          StoryContext = new global::Belvevio.DataMessage.Types.StoryContext();
        }
        StoryContext.MergeFrom(other.StoryContext);
      }
      if (other.giftBadge_ != null) {
        if (giftBadge_ == null) {
          GiftBadge = new global::Belvevio.DataMessage.Types.GiftBadge();
        }
        GiftBadge.MergeFrom(other.GiftBadge);
      }
      if (other.pollCreate_ != null) {
        if (pollCreate_ == null) {
          PollCreate = new global::Belvevio.DataMessage.Types.PollCreate();
        }
        PollCreate.MergeFrom(other.PollCreate);
      }
      if (other.pollTerminate_ != null) {
        if (pollTerminate_ == null) {
          PollTerminate = new global::Belvevio.DataMessage.Types.PollTerminate();
        }
        PollTerminate.MergeFrom(other.PollTerminate);
      }
      if (other.pollVote_ != null) {
        if (pollVote_ == null) {
          PollVote = new global::Belvevio.DataMessage.Types.PollVote();
        }
        PollVote.MergeFrom(other.PollVote);
      }
      if (other.pinMessage_ != null) {
        if (pinMessage_ == null) {
          PinMessage = new global::Belvevio.DataMessage.Types.PinMessage();
        }
        PinMessage.MergeFrom(other.PinMessage);
      }
      if (other.unpinMessage_ != null) {
        if (unpinMessage_ == null) {
          UnpinMessage = new global::Belvevio.DataMessage.Types.UnpinMessage();
        }
        UnpinMessage.MergeFrom(other.UnpinMessage);
      }
      if (other.adminDelete_ != null) {
        if (adminDelete_ == null) {
          AdminDelete = new global::Belvevio.DataMessage.Types.AdminDelete();
        }
        AdminDelete.MergeFrom(other.AdminDelete);
      }
      // Unknown fields from both sides are combined, and the result is stored back into
      // _unknownFields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// ReadRawMessage passes control to InternalMergeFrom. Reading into a message that already
    /// holds data therefore merges the new data into it rather than clearing it first.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until ReadTag returns 0 at the end of input and switches on the whole tag, field
    /// number and wire type together. A known field number with an unexpected wire type goes to the
    /// default branch. For example, tag 42 is field 5 encoded as length-delimited, so it is kept as
    /// an unknown field and is not read as ExpireTimer.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag hold the wire type, and 4 means end-group. For example, tag 12
      // (field 1) gives 12 & 7 = 4.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }

        switch(tag) {
          default:
            // Any tag not listed below, such as 104 for field 13, is kept in _unknownFields. It is
            // then counted by CalculateSize and survives being written out again.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Scalars keep the last occurrence: if tag 10 appears twice, the second string
            // replaces the first.
            Body = input.ReadString();
            break;
          }
          case 18: {
            // Each occurrence of tag 18 appends, so attachments spread across the stream add up in
            // the order they were read.
            attachments_.AddEntriesFrom(ref input, _repeated_attachments_codec);
            break;
          }
          case 32: {
            Flags = input.ReadUInt32();
            break;
          }
          case 40: {
            ExpireTimer = input.ReadUInt32();
            break;
          }
          case 50: {
            ProfileKey = input.ReadBytes();
            break;
          }
          case 56: {
            Timestamp = input.ReadUInt64();
            break;
          }
          case 66: {
            // A sub-message that already exists is reused, so a second occurrence of tag 66 merges
            // into the current Quote instead of replacing it. Every singular sub-message case
            // below follows the same rule.
            if (quote_ == null) {
              Quote = new global::Belvevio.DataMessage.Types.Quote();
            }
            input.ReadMessage(Quote);
            break;
          }
          case 74: {
            contact_.AddEntriesFrom(ref input, _repeated_contact_codec);
            break;
          }
          case 82: {
            preview_.AddEntriesFrom(ref input, _repeated_preview_codec);
            break;
          }
          case 90: {
            if (sticker_ == null) {
              Sticker = new global::Belvevio.DataMessage.Types.Sticker();
            }
            input.ReadMessage(Sticker);
            break;
          }
          case 96: {
            RequiredProtocolVersion = input.ReadUInt32();
            break;
          }
          case 112: {
            IsViewOnce = input.ReadBool();
            break;
          }
          // GroupV2 is field 15, the last field number with a one-byte tag (122). From Reaction
          // (tag 130) on, tags take two bytes.
          case 122: {
            if (groupV2_ == null) {
              GroupV2 = new global::Belvevio.GroupContextV2();
            }
            input.ReadMessage(GroupV2);
            break;
          }
          case 130: {
            if (reaction_ == null) {
              Reaction = new global::Belvevio.DataMessage.Types.Reaction();
            }
            input.ReadMessage(Reaction);
            break;
          }
          case 138: {
            if (delete_ == null) {
              Delete = new global::Belvevio.DataMessage.Types.Delete();
            }
            input.ReadMessage(Delete);
            break;
          }
          case 146: {
            bodyRanges_.AddEntriesFrom(ref input, _repeated_bodyRanges_codec);
            break;
          }
          case 154: {
            if (groupCallUpdate_ == null) {
              GroupCallUpdate = new global::Belvevio.DataMessage.Types.GroupCallUpdate();
            }
            input.ReadMessage(GroupCallUpdate);
            break;
          }
          case 162: {
            if (payment_ == null) {
              Payment = new global::Belvevio.DataMessage.Types.Payment();
            }
            input.ReadMessage(Payment);
            break;
          }
          case 170: {
            if (storyContext_ == null) {
              StoryContext = new global::Belvevio.DataMessage.Types.StoryContext();
            }
            input.ReadMessage(StoryContext);
            break;
          }
          case 178: {
            if (giftBadge_ == null) {
              GiftBadge = new global::Belvevio.DataMessage.Types.GiftBadge();
            }
            input.ReadMessage(GiftBadge);
            break;
          }
          case 184: {
            // ExpireTimerVersion arrives as tag 184 = (23 << 3) | 0, a varint. It is placed here
            // in tag order, away from ExpireTimer.
            ExpireTimerVersion = input.ReadUInt32();
            break;
          }
          case 194: {
            if (pollCreate_ == null) {
              PollCreate = new global::Belvevio.DataMessage.Types.PollCreate();
            }
            input.ReadMessage(PollCreate);
            break;
          }
          case 202: {
            if (pollTerminate_ == null) {
              PollTerminate = new global::Belvevio.DataMessage.Types.PollTerminate();
            }
            input.ReadMessage(PollTerminate);
            break;
          }
          case 210: {
            if (pollVote_ == null) {
              PollVote = new global::Belvevio.DataMessage.Types.PollVote();
            }
            input.ReadMessage(PollVote);
            break;
          }
          case 218: {
            if (pinMessage_ == null) {
              PinMessage = new global::Belvevio.DataMessage.Types.PinMessage();
            }
            input.ReadMessage(PinMessage);
            break;
          }
          case 226: {
            if (unpinMessage_ == null) {
              UnpinMessage = new global::Belvevio.DataMessage.Types.UnpinMessage();
            }
            input.ReadMessage(UnpinMessage);
            break;
          }
          case 234: {
            if (adminDelete_ == null) {
              AdminDelete = new global::Belvevio.DataMessage.Types.AdminDelete();
            }
            input.ReadMessage(AdminDelete);
            break;
          }
        }
      }
    }

    #region Nested types
    /// <summary>Container for nested types declared in the DataMessage message type.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static partial class Types {
      [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
      public sealed partial class Payment : pb::IMessage<Payment>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Parser for Payment; each parse starts from an empty instance with no oneof member set.
        /// </summary>
        private static readonly pb::MessageParser<Payment> _parser = new pb::MessageParser<Payment>(() => new Payment());
        #region Nested types
        /// <summary>Container for nested types declared in the Payment message type.</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static partial class Types {
          [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
          public sealed partial class Amount : pb::IMessage<Amount>
              , pb::IBufferMessage
          {
            /// <summary>
            /// Amount holds a oneof with a single member. amount_ stores the active value as an
            /// object and amountCase_ records which member it is, so the getter casts only when the
            /// case matches.
            /// </summary>
            public const int MobileCoinFieldNumber = 1;
            private object amount_;
            private AmountOneofCase amountCase_;
            private pb::UnknownFieldSet _unknownFields;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pb::MessageParser<Amount> Parser { get { return _parser; } }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public static pbr::MessageDescriptor Descriptor {
              // Index 0 must match Amount's position among Payment's nested types in the
              // descriptor.
              get { return global::Belvevio.DataMessage.Types.Payment.Descriptor.NestedTypes[0]; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            pbr::MessageDescriptor pb::IMessage.Descriptor {
              get { return Descriptor; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Types.MobileCoin MobileCoin {
              // Returns null whenever the case is not MobileCoin, so null means the member is not
              // set.
              get { return amountCase_ == AmountOneofCase.MobileCoin ? (Types.MobileCoin) amount_ : null; }
              set {
                amount_ = value;
                // Assigning null clears the oneof to None instead of storing a null member.
                amountCase_ = value == null ? AmountOneofCase.None : AmountOneofCase.MobileCoin;
              }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public AmountOneofCase AmountCase {
              get { return amountCase_; }
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Amount() {
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Amount(Amount other) : this() {
              // Only the active member is copied, so a source whose case is None gives an empty
              // copy. MobileCoin is cloned, so the two Amounts do not share one instance.
              switch (other.AmountCase) {
                case AmountOneofCase.MobileCoin:
                  MobileCoin = other.MobileCoin.Clone();
                  break;
              }

              // Unknown fields are cloned too, so the copy keeps every field read from the wire.
              _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            public Amount Clone() {
              // Goes through the copy constructor, so it copies the oneof one case at a time as
              // that constructor does.
              return new Amount(this);
            }
          }

        }
        #endregion

        /// <summary>
        /// Field numbers of the item oneof: Notification is field 1 (tag 10) and Activation is
        /// field 2 (tag 18).
        /// </summary>
        public const int NotificationFieldNumber = 1;
        public const int ActivationFieldNumber = 2;
        /// <summary>
        /// item_ holds whichever member is active and itemCase_ records which one. Every setter and
        /// ClearItem change both together, and the getters depend on the two matching.
        /// </summary>
        private object item_;
        private ItemOneofCase itemCase_;
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<Payment> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Payment is at index 0 among DataMessage's nested types in the descriptor.
          get { return global::Belvevio.DataMessage.Descriptor.NestedTypes[0]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Types.Notification Notification {
          // Returns null unless Notification is the active member.
          get { return itemCase_ == ItemOneofCase.Notification ? (Types.Notification) item_ : null; }
          set {
            item_ = value;
            // Setting a member replaces whichever member was active. Assigning null to
            // Notification clears the oneof even when Activation was the active member.
            itemCase_ = value == null ? ItemOneofCase.None : ItemOneofCase.Notification;
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Types.Activation Activation {
          // Same rule as Notification: it returns null unless Activation is active, and assigning
          // null clears whichever member was set.
          get { return itemCase_ == ItemOneofCase.Activation ? (Types.Activation) item_ : null; }
          set {
            item_ = value;
            itemCase_ = value == null ? ItemOneofCase.None : ItemOneofCase.Activation;
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ItemOneofCase ItemCase {
          get { return itemCase_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearItem() {
          // Resets both the case and the stored object, so the old member is no longer referenced.
          itemCase_ = ItemOneofCase.None;
          item_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Payment() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Payment(Payment other) : this() {
          // Only the active member is cloned; with ItemCase None the copy has no item.
          switch (other.ItemCase) {
            case ItemOneofCase.Notification:
              Notification = other.Notification.Clone();
              break;
            case ItemOneofCase.Activation:
              Activation = other.Activation.Clone();
              break;
          }

          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Payment Clone() {
          return new Payment(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
          // The as cast turns null and any non-Payment object into null, which the typed Equals
          // treats as unequal.
          return Equals(other as Payment);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(Payment other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Inactive members read as null on both sides, so these two checks compare only the
          // active member's contents; the case and the unknown fields are compared next.
          if (!object.Equals(Notification, other.Notification)) return false;
          if (!object.Equals(Activation, other.Activation)) return false;
          if (ItemCase != other.ItemCase) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
          // Starts at 1 and XORs in the active member's hash, the case value and the unknown
          // fields. These are the same parts Equals compares, so two equal messages get the same
          // hash.
          int hash = 1;
          if (itemCase_ == ItemOneofCase.Notification) hash ^= Notification.GetHashCode();
          if (itemCase_ == ItemOneofCase.Activation) hash ^= Activation.GetHashCode();
          hash ^= (int) itemCase_;
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
          // Renders the message through JsonFormatter's diagnostic output; this is the text the
          // DebuggerDisplay attribute shows.
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          // WriteRawMessage passes control to InternalWriteTo below.
          output.WriteRawMessage(this);
        }
        /// <summary>
        /// Writes at most one member, tagged 10 or 18 and followed by its length-prefixed body,
        /// then re-emits the unknown fields. The number of bytes written must equal CalculateSize.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (itemCase_ == ItemOneofCase.Notification) {
            output.WriteRawTag(10);
            output.WriteMessage(Notification);
          }
          if (itemCase_ == ItemOneofCase.Activation) {
            output.WriteRawTag(18);
            output.WriteMessage(Activation);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        /// <summary>
        /// Follows InternalWriteTo byte for byte: one tag byte plus the member's length-prefixed
        /// size. For example, a member whose own size is 5 adds 1 + 1 + 5 = 7.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (itemCase_ == ItemOneofCase.Notification) {
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Notification);
          }
          if (itemCase_ == ItemOneofCase.Activation) {
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Activation);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Payment other) {
          // A null other is ignored.
          if (other == null) {
            return;
          }
          // Merges only other's active member. If the case is the same, other's member merges into
          // the existing one. If the case differs, the getter returns null, a fresh member is
          // created, and setting it drops this side's previous member.
          switch (other.ItemCase) {
            case ItemOneofCase.Notification:
              if (Notification == null) {
                Notification = new global::Belvevio.DataMessage.Types.Payment.Types.Notification();
              }
              Notification.MergeFrom(other.Notification);
              break;
            case ItemOneofCase.Activation:
              if (Activation == null) {
                Activation = new global::Belvevio.DataMessage.Types.Payment.Types.Activation();
              }
              Activation.MergeFrom(other.Activation);
              break;
          }

          // Unknown fields from both sides are combined and stored back.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          // Same entry point as DataMessage: ReadRawMessage passes control to InternalMergeFrom.
          input.ReadRawMessage(this);
        }

        /// <summary>
        /// Reads tags until the end of input, as DataMessage does, but builds each oneof member in
        /// a separate subBuilder and then assigns it.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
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
                // If Notification is already active, its contents are merged into the builder
                // first, so repeated occurrences of tag 10 accumulate. If Activation was active,
                // it is dropped when the builder is assigned.
                global::Belvevio.DataMessage.Types.Payment.Types.Notification subBuilder = new global::Belvevio.DataMessage.Types.Payment.Types.Notification();
                if (itemCase_ == ItemOneofCase.Notification) {
                  subBuilder.MergeFrom(Notification);
                }
                input.ReadMessage(subBuilder);
                Notification = subBuilder;
                break;
              }
              case 18: {
                // Same as tag 10, for Activation: an existing Activation is merged first, and a
                // Notification that was active is dropped on assignment.
                global::Belvevio.DataMessage.Types.Payment.Types.Activation subBuilder = new global::Belvevio.DataMessage.Types.Payment.Types.Activation();
                if (itemCase_ == ItemOneofCase.Activation) {
                  subBuilder.MergeFrom(Activation);
                }
                input.ReadMessage(subBuilder);
                Activation = subBuilder;
                break;
              }
            }
          }
        }
      }

    }
    #endregion
  }

  #endregion
}

#endregion Designer generated code
