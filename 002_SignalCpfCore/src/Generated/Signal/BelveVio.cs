/*
 * Encodes, decodes, sizes and merges a Protocol Buffers message. Its payload is one alternative
 * sub-message chosen from many, plus three repeated lists, a padding byte field and any
 * unrecognized fields; the nested Sent message is defined alongside it. Parsing enters through
 * MergeFrom(CodedInputStream), which hands the stream to InternalMergeFrom, and that loop
 * dispatches on each wire tag: it builds or merges the chosen alternative, appends list entries
 * and keeps unrecognized tags. CalculateSize and MergeFrom(SyncMessage) walk the same fields,
 * keyed on contentCase_ to find the active alternative. Sent records presence of its value-typed
 * fields as bits in _hasBits0, and presence of its strings and sub-messages as non-null
 * references.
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
  public sealed partial class SyncMessage : pb::IMessage<SyncMessage>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory yields a blank SyncMessage, so every parse starts from default
    /// field values.
    /// </summary>
    private static readonly pb::MessageParser<SyncMessage> _parser = new pb::MessageParser<SyncMessage>(() => new SyncMessage());

    /// <summary>
    /// Tag 42 is field 5 with wire type 2 (5 &lt;&lt; 3 | 2), so each Read entry is written and
    /// read as its own length-delimited record under that tag.
    /// </summary>
    private static readonly pb::FieldCodec<global::Belvevio.SyncMessage.Types.Read> _repeated_read_codec
        = pb::FieldCodec.ForMessage(42, global::Belvevio.SyncMessage.Types.Read.Parser);

    /// <summary>
    /// Tag 82 = 10 &lt;&lt; 3 | 2: field 10, length-delimited, with one tag in front of every
    /// sticker pack entry.
    /// </summary>
    private static readonly pb::FieldCodec<global::Belvevio.SyncMessage.Types.StickerPackOperation> _repeated_stickerPackOperation_codec
        = pb::FieldCodec.ForMessage(82, global::Belvevio.SyncMessage.Types.StickerPackOperation.Parser);

    /// <summary>
    /// Tag 130 = 16 &lt;&lt; 3 | 2; because the value exceeds 127 its varint needs two bytes, so
    /// every Viewed entry costs two tag bytes instead of one.
    /// </summary>
    private static readonly pb::FieldCodec<global::Belvevio.SyncMessage.Types.Viewed> _repeated_viewed_codec
        = pb::FieldCodec.ForMessage(130, global::Belvevio.SyncMessage.Types.Viewed.Parser);

    /// <summary>
    /// The shared empty ByteString is immutable, so one instance can serve as the padding default
    /// for every message.
    /// </summary>
    private static readonly pb::ByteString PaddingDefaultValue = pb::ByteString.Empty;

    /// <summary>
    /// Computes the encoded byte length of this message. The ifs test distinct enum values, so at
    /// most one alternative contributes; the three lists, padding if present and unknown fields are
    /// then added. For example, a Sent whose body is 20 bytes adds 1 + (1 + 20) = 22, because
    /// ComputeMessageSize counts a one-byte length prefix for bodies under 128 bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (contentCase_ == ContentOneofCase.Sent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Sent);
      }
      if (contentCase_ == ContentOneofCase.Contacts) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Contacts);
      }
      if (contentCase_ == ContentOneofCase.Request) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Request);
      }
      if (contentCase_ == ContentOneofCase.Blocked) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Blocked);
      }
      if (contentCase_ == ContentOneofCase.Verified) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Verified);
      }
      if (contentCase_ == ContentOneofCase.Configuration) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Configuration);
      }
      if (contentCase_ == ContentOneofCase.ViewOnceOpen) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ViewOnceOpen);
      }
      if (contentCase_ == ContentOneofCase.FetchLatest) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(FetchLatest);
      }
      if (contentCase_ == ContentOneofCase.Keys) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Keys);
      }
      if (contentCase_ == ContentOneofCase.MessageRequestResponse) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(MessageRequestResponse);
      }
      if (contentCase_ == ContentOneofCase.OutgoingPayment) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OutgoingPayment);
      }
      if (contentCase_ == ContentOneofCase.PniChangeNumber) {
        // Field numbers from 16 up need a two-byte tag varint. PniChangeNumber is field 18 with
        // tag 146, so it adds 2 rather than 1; the same holds for every alternative below.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(PniChangeNumber);
      }
      if (contentCase_ == ContentOneofCase.CallEvent) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CallEvent);
      }
      if (contentCase_ == ContentOneofCase.CallLinkUpdate) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CallLinkUpdate);
      }
      if (contentCase_ == ContentOneofCase.CallLogEvent) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CallLogEvent);
      }
      if (contentCase_ == ContentOneofCase.DeleteForMe) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(DeleteForMe);
      }
      if (contentCase_ == ContentOneofCase.DeviceNameChange) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(DeviceNameChange);
      }
      if (contentCase_ == ContentOneofCase.AttachmentBackfillRequest) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AttachmentBackfillRequest);
      }
      if (contentCase_ == ContentOneofCase.AttachmentBackfillResponse) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AttachmentBackfillResponse);
      }
      // Per element, RepeatedField sizing adds the codec's tag bytes plus a length prefix and the
      // body, so an empty list contributes 0 and each Viewed entry carries two tag bytes.
      size += read_.CalculateSize(_repeated_read_codec);
      size += stickerPackOperation_.CalculateSize(_repeated_stickerPackOperation_codec);
      size += viewed_.CalculateSize(_repeated_viewed_codec);
      // Padding is field 8 (tag 66), hence one tag byte; ComputeBytesSize then adds the length
      // prefix and the content length.
      if (HasPadding) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(Padding);
      }
      // _unknownFields stays null until an unrecognized tag is read or merged in, so null simply
      // means there is nothing extra to count.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merges another instance into this one. List fields are appended, padding is overwritten only
    /// when the source has it, and the source's active alternative is merged into a same-typed
    /// instance here. A null argument is a no-op.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SyncMessage other) {
      if (other == null) {
        return;
      }
      // Entries are appended after the existing ones without deduplication, so merging the same
      // source twice doubles each list.
      read_.Add(other.read_);
      stickerPackOperation_.Add(other.stickerPackOperation_);
      viewed_.Add(other.viewed_);
      // HasPadding gates the copy, so a source without padding never erases padding already set
      // here.
      if (other.HasPadding) {
        Padding = other.Padding;
      }
      // Only the source's active alternative is examined; if its case matches none of the labels
      // below, this message's own alternative is left untouched.
      switch (other.ContentCase) {
        case ContentOneofCase.Sent:
          // A fresh instance is created when the property reads null, giving the following
          // MergeFrom a target to merge into; the same step repeats for every case.
          if (Sent == null) {
            Sent = new global::Belvevio.SyncMessage.Types.Sent();
          }
          Sent.MergeFrom(other.Sent);
          break;
        case ContentOneofCase.Contacts:
          if (Contacts == null) {
            Contacts = new global::Belvevio.SyncMessage.Types.Contacts();
          }
          Contacts.MergeFrom(other.Contacts);
          break;
        case ContentOneofCase.Request:
          if (Request == null) {
            Request = new global::Belvevio.SyncMessage.Types.Request();
          }
          Request.MergeFrom(other.Request);
          break;
        case ContentOneofCase.Blocked:
          if (Blocked == null) {
            Blocked = new global::Belvevio.SyncMessage.Types.Blocked();
          }
          Blocked.MergeFrom(other.Blocked);
          break;
        case ContentOneofCase.Verified:
          if (Verified == null) {
            // Unlike the other alternatives, this one uses the top-level Verified type rather than
            // a type nested under SyncMessage.
            Verified = new global::Belvevio.Verified();
          }
          Verified.MergeFrom(other.Verified);
          break;
        case ContentOneofCase.Configuration:
          if (Configuration == null) {
            Configuration = new global::Belvevio.SyncMessage.Types.Configuration();
          }
          Configuration.MergeFrom(other.Configuration);
          break;
        case ContentOneofCase.ViewOnceOpen:
          if (ViewOnceOpen == null) {
            ViewOnceOpen = new global::Belvevio.SyncMessage.Types.ViewOnceOpen();
          }
          ViewOnceOpen.MergeFrom(other.ViewOnceOpen);
          break;
        case ContentOneofCase.FetchLatest:
          if (FetchLatest == null) {
            FetchLatest = new global::Belvevio.SyncMessage.Types.FetchLatest();
          }
          FetchLatest.MergeFrom(other.FetchLatest);
          break;
        case ContentOneofCase.Keys:
          if (Keys == null) {
            Keys = new global::Belvevio.SyncMessage.Types.Keys();
          }
          Keys.MergeFrom(other.Keys);
          break;
        case ContentOneofCase.MessageRequestResponse:
          if (MessageRequestResponse == null) {
            MessageRequestResponse = new global::Belvevio.SyncMessage.Types.MessageRequestResponse();
          }
          MessageRequestResponse.MergeFrom(other.MessageRequestResponse);
          break;
        case ContentOneofCase.OutgoingPayment:
          if (OutgoingPayment == null) {
            OutgoingPayment = new global::Belvevio.SyncMessage.Types.OutgoingPayment();
          }
          OutgoingPayment.MergeFrom(other.OutgoingPayment);
          break;
        case ContentOneofCase.PniChangeNumber:
          if (PniChangeNumber == null) {
            PniChangeNumber = new global::Belvevio.SyncMessage.Types.PniChangeNumber();
          }
          PniChangeNumber.MergeFrom(other.PniChangeNumber);
          break;
        case ContentOneofCase.CallEvent:
          if (CallEvent == null) {
            CallEvent = new global::Belvevio.SyncMessage.Types.CallEvent();
          }
          CallEvent.MergeFrom(other.CallEvent);
          break;
        case ContentOneofCase.CallLinkUpdate:
          if (CallLinkUpdate == null) {
            CallLinkUpdate = new global::Belvevio.SyncMessage.Types.CallLinkUpdate();
          }
          CallLinkUpdate.MergeFrom(other.CallLinkUpdate);
          break;
        case ContentOneofCase.CallLogEvent:
          if (CallLogEvent == null) {
            CallLogEvent = new global::Belvevio.SyncMessage.Types.CallLogEvent();
          }
          CallLogEvent.MergeFrom(other.CallLogEvent);
          break;
        case ContentOneofCase.DeleteForMe:
          if (DeleteForMe == null) {
            DeleteForMe = new global::Belvevio.SyncMessage.Types.DeleteForMe();
          }
          DeleteForMe.MergeFrom(other.DeleteForMe);
          break;
        case ContentOneofCase.DeviceNameChange:
          if (DeviceNameChange == null) {
            DeviceNameChange = new global::Belvevio.SyncMessage.Types.DeviceNameChange();
          }
          DeviceNameChange.MergeFrom(other.DeviceNameChange);
          break;
        case ContentOneofCase.AttachmentBackfillRequest:
          if (AttachmentBackfillRequest == null) {
            AttachmentBackfillRequest = new global::Belvevio.SyncMessage.Types.AttachmentBackfillRequest();
          }
          AttachmentBackfillRequest.MergeFrom(other.AttachmentBackfillRequest);
          break;
        case ContentOneofCase.AttachmentBackfillResponse:
          if (AttachmentBackfillResponse == null) {
            AttachmentBackfillResponse = new global::Belvevio.SyncMessage.Types.AttachmentBackfillResponse();
          }
          AttachmentBackfillResponse.MergeFrom(other.AttachmentBackfillResponse);
          break;
      }

      // UnknownFieldSet.MergeFrom returns the combined set instead of mutating in place, so its
      // result must be assigned back.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Parses wire bytes into this instance, merging with whatever is already set; ReadRawMessage
    /// forwards to the InternalMergeFrom implementation below.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Core parse loop: reads tags until ReadTag returns 0 and dispatches each one. ReadTag returns
    /// 0 at the end of the input or at the end of the current length-limited sub-message. Known
    /// tags fill fields; any other tag falls to default, including a known field number sent with
    /// an unexpected wire type, such as tag 8 (field 1 as a varint).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    #pragma warning disable CS0162
      uint tag;
      // Wire type 4 marks an end-group tag; returning here stops reading this message at that
      // point.
      while ((tag = input.ReadTag()) != 0)
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      } else {
      switch(tag) {
          default:
            // Unrecognized fields are preserved rather than dropped, so CalculateSize and
            // MergeFrom(SyncMessage) carry them along.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Tag 10 is field 1, length-delimited. When Sent is already the active alternative, its
          // contents are copied into the builder first, so the stream's bytes merge on top and a
          // field repeated on the wire merges rather than replaces. When another alternative was
          // active, the builder starts empty.
          case 10: {
            global::Belvevio.SyncMessage.Types.Sent subBuilder = new global::Belvevio.SyncMessage.Types.Sent();
            if (contentCase_ == ContentOneofCase.Sent) {
              subBuilder.MergeFrom(Sent);
            }
            // ReadMessage reads the length prefix and parses exactly that many bytes into the
            // builder.
            input.ReadMessage(subBuilder);
            // The builder is assigned only after ReadMessage returns, so an exception thrown while
            // parsing leaves the previous value in place.
            Sent = subBuilder;
            break;
          }
          // Tag 18 = 2 << 3 | 2 for Contacts; it uses the same merge-if-active pattern as Sent, as
          // do the remaining alternatives.
          case 18: {
            global::Belvevio.SyncMessage.Types.Contacts subBuilder = new global::Belvevio.SyncMessage.Types.Contacts();
            if (contentCase_ == ContentOneofCase.Contacts) {
              subBuilder.MergeFrom(Contacts);
            }
            input.ReadMessage(subBuilder);
            Contacts = subBuilder;
            break;
          }
          case 34: {
            global::Belvevio.SyncMessage.Types.Request subBuilder = new global::Belvevio.SyncMessage.Types.Request();
            if (contentCase_ == ContentOneofCase.Request) {
              subBuilder.MergeFrom(Request);
            }
            input.ReadMessage(subBuilder);
            Request = subBuilder;
            break;
          }
          // Each occurrence of tag 42 carries one Read entry, which AddEntriesFrom parses and
          // appends, so entries accumulate in wire order.
          case 42: {
            read_.AddEntriesFrom(ref input, _repeated_read_codec);
            break;
          }
          case 50: {
            global::Belvevio.SyncMessage.Types.Blocked subBuilder = new global::Belvevio.SyncMessage.Types.Blocked();
            if (contentCase_ == ContentOneofCase.Blocked) {
              subBuilder.MergeFrom(Blocked);
            }
            input.ReadMessage(subBuilder);
            Blocked = subBuilder;
            break;
          }
          case 58: {
            global::Belvevio.Verified subBuilder = new global::Belvevio.Verified();
            if (contentCase_ == ContentOneofCase.Verified) {
              subBuilder.MergeFrom(Verified);
            }
            input.ReadMessage(subBuilder);
            Verified = subBuilder;
            break;
          }
          case 66: {
            // Each occurrence overwrites the last, so the final padding on the wire wins.
            Padding = input.ReadBytes();
            break;
          }
          case 74: {
            global::Belvevio.SyncMessage.Types.Configuration subBuilder = new global::Belvevio.SyncMessage.Types.Configuration();
            if (contentCase_ == ContentOneofCase.Configuration) {
              subBuilder.MergeFrom(Configuration);
            }
            input.ReadMessage(subBuilder);
            Configuration = subBuilder;
            break;
          }
          case 82: {
            stickerPackOperation_.AddEntriesFrom(ref input, _repeated_stickerPackOperation_codec);
            break;
          }
          case 90: {
            global::Belvevio.SyncMessage.Types.ViewOnceOpen subBuilder = new global::Belvevio.SyncMessage.Types.ViewOnceOpen();
            if (contentCase_ == ContentOneofCase.ViewOnceOpen) {
              subBuilder.MergeFrom(ViewOnceOpen);
            }
            input.ReadMessage(subBuilder);
            ViewOnceOpen = subBuilder;
            break;
          }
          case 98: {
            global::Belvevio.SyncMessage.Types.FetchLatest subBuilder = new global::Belvevio.SyncMessage.Types.FetchLatest();
            if (contentCase_ == ContentOneofCase.FetchLatest) {
              subBuilder.MergeFrom(FetchLatest);
            }
            input.ReadMessage(subBuilder);
            FetchLatest = subBuilder;
            break;
          }
          case 106: {
            global::Belvevio.SyncMessage.Types.Keys subBuilder = new global::Belvevio.SyncMessage.Types.Keys();
            if (contentCase_ == ContentOneofCase.Keys) {
              subBuilder.MergeFrom(Keys);
            }
            input.ReadMessage(subBuilder);
            Keys = subBuilder;
            break;
          }
          case 114: {
            global::Belvevio.SyncMessage.Types.MessageRequestResponse subBuilder = new global::Belvevio.SyncMessage.Types.MessageRequestResponse();
            if (contentCase_ == ContentOneofCase.MessageRequestResponse) {
              subBuilder.MergeFrom(MessageRequestResponse);
            }
            input.ReadMessage(subBuilder);
            MessageRequestResponse = subBuilder;
            break;
          }
          case 122: {
            global::Belvevio.SyncMessage.Types.OutgoingPayment subBuilder = new global::Belvevio.SyncMessage.Types.OutgoingPayment();
            if (contentCase_ == ContentOneofCase.OutgoingPayment) {
              subBuilder.MergeFrom(OutgoingPayment);
            }
            input.ReadMessage(subBuilder);
            OutgoingPayment = subBuilder;
            break;
          }
          // Field 16 arrives as a two-byte tag varint, but ReadTag returns the decoded number, so
          // the case label is simply 130.
          case 130: {
            viewed_.AddEntriesFrom(ref input, _repeated_viewed_codec);
            break;
          }
          // Tag 146 = 18 << 3 | 2. No case exists for field 17 (tag 138), so such a field lands in
          // default and is kept as unknown.
          case 146: {
            global::Belvevio.SyncMessage.Types.PniChangeNumber subBuilder = new global::Belvevio.SyncMessage.Types.PniChangeNumber();
            if (contentCase_ == ContentOneofCase.PniChangeNumber) {
              subBuilder.MergeFrom(PniChangeNumber);
            }
            input.ReadMessage(subBuilder);
            PniChangeNumber = subBuilder;
            break;
          }
          case 154: {
            global::Belvevio.SyncMessage.Types.CallEvent subBuilder = new global::Belvevio.SyncMessage.Types.CallEvent();
            if (contentCase_ == ContentOneofCase.CallEvent) {
              subBuilder.MergeFrom(CallEvent);
            }
            input.ReadMessage(subBuilder);
            CallEvent = subBuilder;
            break;
          }
          case 162: {
            global::Belvevio.SyncMessage.Types.CallLinkUpdate subBuilder = new global::Belvevio.SyncMessage.Types.CallLinkUpdate();
            if (contentCase_ == ContentOneofCase.CallLinkUpdate) {
              subBuilder.MergeFrom(CallLinkUpdate);
            }
            input.ReadMessage(subBuilder);
            CallLinkUpdate = subBuilder;
            break;
          }
          case 170: {
            global::Belvevio.SyncMessage.Types.CallLogEvent subBuilder = new global::Belvevio.SyncMessage.Types.CallLogEvent();
            if (contentCase_ == ContentOneofCase.CallLogEvent) {
              subBuilder.MergeFrom(CallLogEvent);
            }
            input.ReadMessage(subBuilder);
            CallLogEvent = subBuilder;
            break;
          }
          case 178: {
            global::Belvevio.SyncMessage.Types.DeleteForMe subBuilder = new global::Belvevio.SyncMessage.Types.DeleteForMe();
            if (contentCase_ == ContentOneofCase.DeleteForMe) {
              subBuilder.MergeFrom(DeleteForMe);
            }
            input.ReadMessage(subBuilder);
            DeleteForMe = subBuilder;
            break;
          }
          case 186: {
            global::Belvevio.SyncMessage.Types.DeviceNameChange subBuilder = new global::Belvevio.SyncMessage.Types.DeviceNameChange();
            if (contentCase_ == ContentOneofCase.DeviceNameChange) {
              subBuilder.MergeFrom(DeviceNameChange);
            }
            input.ReadMessage(subBuilder);
            DeviceNameChange = subBuilder;
            break;
          }
          case 194: {
            global::Belvevio.SyncMessage.Types.AttachmentBackfillRequest subBuilder = new global::Belvevio.SyncMessage.Types.AttachmentBackfillRequest();
            if (contentCase_ == ContentOneofCase.AttachmentBackfillRequest) {
              subBuilder.MergeFrom(AttachmentBackfillRequest);
            }
            input.ReadMessage(subBuilder);
            AttachmentBackfillRequest = subBuilder;
            break;
          }
          // Tag 202 = 25 << 3 | 2 is the highest field number this loop recognizes; anything above
          // it is kept as unknown.
          case 202: {
            global::Belvevio.SyncMessage.Types.AttachmentBackfillResponse subBuilder = new global::Belvevio.SyncMessage.Types.AttachmentBackfillResponse();
            if (contentCase_ == ContentOneofCase.AttachmentBackfillResponse) {
              subBuilder.MergeFrom(AttachmentBackfillResponse);
            }
            input.ReadMessage(subBuilder);
            AttachmentBackfillResponse = subBuilder;
            break;
          }
        }
      }
      #pragma warning restore CS0162
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static partial class Types {
      [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
      public sealed partial class Sent : pb::IMessage<Sent>
          , pb::IBufferMessage
      {
        /// <summary>
        /// Unrecognized fields kept for Sent; the copy constructor clones this set so that copies
        /// never share it.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits for Sent's value-typed fields: 1 = timestamp, 2 =
        /// expirationStartTimestamp, 4 = isRecipientUpdate. A cleared bit makes the getter return
        /// the default even when the backing field still holds an older value.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<Sent> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
          // Sent is looked up as nested type 0 of the SyncMessage descriptor, so this index must
          // stay in step with the schema's nesting order.
          get { return global::Belvevio.SyncMessage.Descriptor.NestedTypes[0]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        /// <summary>
        /// Readonly, yet reassigned in the copy constructor, which C# permits only inside
        /// constructors; everywhere else the list is mutated in place.
        /// </summary>
        private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Sent.Types.UnidentifiedDeliveryStatus> unidentifiedStatus_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Sent.Types.UnidentifiedDeliveryStatus>();

        private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Sent.Types.StoryMessageRecipient> storyMessageRecipients_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Sent.Types.StoryMessageRecipient>();

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Sent() {
        }

        /// <summary>
        /// Deep copy. Presence bits, strings and the ByteString are copied by reference, since
        /// those types are immutable. Sub-messages, lists and unknown fields are cloned, so edits
        /// to the copy never reach the source.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Sent(global::Belvevio.SyncMessage.Types.Sent other) : this() {
          _hasBits0 = other._hasBits0;
          destinationE164_ = other.destinationE164_;
          destinationServiceId_ = other.destinationServiceId_;
          timestamp_ = other.timestamp_;
          // A null sub-message stays null instead of becoming an empty instance, which preserves
          // its unset state.
          message_ = other.message_ != null ? other.message_.Clone() : null;
          expirationStartTimestamp_ = other.expirationStartTimestamp_;
          unidentifiedStatus_ = other.unidentifiedStatus_.Clone();
          isRecipientUpdate_ = other.isRecipientUpdate_;
          storyMessage_ = other.storyMessage_ != null ? other.storyMessage_.Clone() : null;
          storyMessageRecipients_ = other.storyMessageRecipients_.Clone();
          editMessage_ = other.editMessage_ != null ? other.editMessage_.Clone() : null;
          destinationServiceIdBinary_ = other.destinationServiceIdBinary_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        /// <summary>
        /// Delegates to the copy constructor and therefore returns the same deep copy.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Belvevio.SyncMessage.Types.Sent Clone() {
          return new global::Belvevio.SyncMessage.Types.Sent(this);
        }

        /// <summary>Field number for the "destinationE164" field.</summary>
        public const int DestinationE164FieldNumber = 1;
        /// <summary>
        /// Presence for this string is its nullness rather than a bit, and the getter substitutes
        /// DestinationE164DefaultValue while it is null.
        /// </summary>
        private string destinationE164_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DestinationE164 {
          get { return destinationE164_ ?? DestinationE164DefaultValue; }
          set {
            // CheckNotNull throws ArgumentNullException for null, so unsetting the field has to go
            // through ClearDestinationE164.
            destinationE164_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "destinationE164" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasDestinationE164 {
          get { return destinationE164_ != null; }
        }
        /// <summary>Clears the value of the "destinationE164" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearDestinationE164() {
          destinationE164_ = null;
        }

        /// <summary>Field number for the "destinationServiceId" field.</summary>
        public const int DestinationServiceIdFieldNumber = 7;
        /// <summary>
        /// Declared beside destinationE164 but numbered 7, so its length-delimited tag is 58 (7
        /// &lt;&lt; 3 | 2).
        /// </summary>
        private string destinationServiceId_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DestinationServiceId {
          get { return destinationServiceId_ ?? DestinationServiceIdDefaultValue; }
          set {
            destinationServiceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "destinationServiceId" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasDestinationServiceId {
          get { return destinationServiceId_ != null; }
        }
        /// <summary>Clears the value of the "destinationServiceId" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearDestinationServiceId() {
          destinationServiceId_ = null;
        }

        /// <summary>Field number for the "timestamp" field.</summary>
        public const int TimestampFieldNumber = 2;
        private ulong timestamp_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong Timestamp {
          // For example, after ClearTimestamp, timestamp_ may still hold 1234, but bit 1 is off,
          // so this returns TimestampDefaultValue.
          get { if ((_hasBits0 & 1) != 0) { return timestamp_; } else { return TimestampDefaultValue; } }
          set {
            // Setting any value, zero included, marks the field present, so HasTimestamp reports
            // true even for 0.
            _hasBits0 |= 1;
            timestamp_ = value;
          }
        }
        /// <summary>Gets whether the "timestamp" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasTimestamp {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "timestamp" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTimestamp() {
          // Only the bit is cleared; the stale number stays in timestamp_ but is never returned.
          _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "message" field.</summary>
        public const int MessageFieldNumber = 3;
        /// <summary>
        /// No presence bit here: a non-null reference means set, and the setter accepts null to
        /// unset it.
        /// </summary>
        private global::Belvevio.DataMessage message_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Belvevio.DataMessage Message {
          get { return message_; }
          set {
            message_ = value;
          }
        }

        /// <summary>Field number for the "expirationStartTimestamp" field.</summary>
        public const int ExpirationStartTimestampFieldNumber = 4;
        private ulong expirationStartTimestamp_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong ExpirationStartTimestamp {
          // Uses bit 2, independent of the timestamp bit, so each field can be set or cleared on
          // its own.
          get { if ((_hasBits0 & 2) != 0) { return expirationStartTimestamp_; } else { return ExpirationStartTimestampDefaultValue; } }
          set {
            _hasBits0 |= 2;
            expirationStartTimestamp_ = value;
          }
        }
        /// <summary>Gets whether the "expirationStartTimestamp" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasExpirationStartTimestamp {
          get { return (_hasBits0 & 2) != 0; }
        }
        /// <summary>Clears the value of the "expirationStartTimestamp" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearExpirationStartTimestamp() {
          _hasBits0 &= ~2;
        }

        /// <summary>Field number for the "unidentifiedStatus" field.</summary>
        public const int UnidentifiedStatusFieldNumber = 5;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Sent.Types.UnidentifiedDeliveryStatus> UnidentifiedStatus {
          // Get-only; callers add or remove entries on the returned list, which is this instance's
          // own field.
          get { return unidentifiedStatus_; }
        }

        /// <summary>Field number for the "isRecipientUpdate" field.</summary>
        public const int IsRecipientUpdateFieldNumber = 6;
        private bool isRecipientUpdate_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool IsRecipientUpdate {
          // Bit 4 lets HasIsRecipientUpdate tell an explicit false apart from an unset field,
          // which this getter alone cannot do.
          get { if ((_hasBits0 & 4) != 0) { return isRecipientUpdate_; } else { return IsRecipientUpdateDefaultValue; } }
          set {
            _hasBits0 |= 4;
            isRecipientUpdate_ = value;
          }
        }
        /// <summary>Gets whether the "isRecipientUpdate" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasIsRecipientUpdate {
          get { return (_hasBits0 & 4) != 0; }
        }
        /// <summary>Clears the value of the "isRecipientUpdate" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearIsRecipientUpdate() {
          _hasBits0 &= ~4;
        }

        /// <summary>Field number for the "storyMessage" field.</summary>
        public const int StoryMessageFieldNumber = 8;
        /// <summary>
        /// As with message_, presence is a non-null reference, and the copy constructor clones this
        /// value deeply.
        /// </summary>
        private global::Belvevio.StoryMessage storyMessage_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Belvevio.StoryMessage StoryMessage {
          get { return storyMessage_; }
          set {
            storyMessage_ = value;
          }
        }

        /// <summary>Field number for the "storyMessageRecipients" field.</summary>
        public const int StoryMessageRecipientsFieldNumber = 9;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Sent.Types.StoryMessageRecipient> StoryMessageRecipients {
          get { return storyMessageRecipients_; }
        }

        /// <summary>Field number for the "editMessage" field.</summary>
        public const int EditMessageFieldNumber = 10;
        /// <summary>
        /// Follows the same null-means-unset rule as the other sub-message fields and is likewise
        /// cloned on copy.
        /// </summary>
        private global::Belvevio.EditMessage editMessage_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Belvevio.EditMessage EditMessage {
          get { return editMessage_; }
          set {
            editMessage_ = value;
          }
        }

        /// <summary>Field number for the "destinationServiceIdBinary" field.</summary>
        public const int DestinationServiceIdBinaryFieldNumber = 12;
        /// <summary>
        /// Binary form of the destination service id; because ByteString is immutable, the copy
        /// constructor shares this reference.
        /// </summary>
        private pb::ByteString destinationServiceIdBinary_;
      }
    }
  }

  #endregion

}

#endregion Designer generated code
