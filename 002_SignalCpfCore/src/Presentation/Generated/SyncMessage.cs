#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace Belvevio {

  #region Messages

  /// <summary>
  ///*
  /// Content to be synced between devices
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class SyncMessage : pb::IMessage<SyncMessage>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Holds fields read from the wire whose numbers this type does not define, so re-serializing
    /// keeps them. It stays null until such a field is met; the copy constructor clones it,
    /// serialization appends it after all known fields, and Equals and GetHashCode include it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "sent" field.</summary>
    public const int SentFieldNumber = 1;

    /// <summary>Field number for the "contacts" field.</summary>
    public const int ContactsFieldNumber = 2;

    /// <summary>Field number for the "request" field.</summary>
    public const int RequestFieldNumber = 4;

    /// <summary>Field number for the "read" field.</summary>
    public const int ReadFieldNumber = 5;

    /// <summary>Field number for the "blocked" field.</summary>
    public const int BlockedFieldNumber = 6;

    /// <summary>Field number for the "verified" field.</summary>
    public const int VerifiedFieldNumber = 7;

    /// <summary>Field number for the "configuration" field.</summary>
    public const int ConfigurationFieldNumber = 9;

    /// <summary>Field number for the "stickerPackOperation" field.</summary>
    public const int StickerPackOperationFieldNumber = 10;

    /// <summary>Field number for the "viewOnceOpen" field.</summary>
    public const int ViewOnceOpenFieldNumber = 11;

    /// <summary>Field number for the "fetchLatest" field.</summary>
    public const int FetchLatestFieldNumber = 12;

    /// <summary>Field number for the "keys" field.</summary>
    public const int KeysFieldNumber = 13;

    /// <summary>Field number for the "messageRequestResponse" field.</summary>
    public const int MessageRequestResponseFieldNumber = 14;

    /// <summary>Field number for the "outgoingPayment" field.</summary>
    public const int OutgoingPaymentFieldNumber = 15;

    /// <summary>Field number for the "viewed" field.</summary>
    public const int ViewedFieldNumber = 16;

    /// <summary>Field number for the "padding" field.</summary>
    public const int PaddingFieldNumber = 8;

    /// <summary>
    /// Readonly and created eagerly, so the Read property never returns null. Callers add to or
    /// clear this list in place rather than replacing it.
    /// </summary>
    private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Read> read_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Read>();
    /// <summary>
    /// Same ownership rule as read_: the list is never null and is only mutated in place, and its
    /// wire tag comes from _repeated_stickerPackOperation_codec when written.
    /// </summary>
    private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.StickerPackOperation> stickerPackOperation_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.StickerPackOperation>();
    /// <summary>
    /// Same ownership rule as read_, written through _repeated_viewed_codec between field 15 and
    /// field 18 so the output stays in field-number order.
    /// </summary>
    private readonly pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Viewed> viewed_ = new pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Viewed>();

    /// <summary>Field number for the "pniChangeNumber" field.</summary>
    public const int PniChangeNumberFieldNumber = 18;

    /// <summary>Field number for the "callEvent" field.</summary>
    public const int CallEventFieldNumber = 19;

    /// <summary>Field number for the "callLinkUpdate" field.</summary>
    public const int CallLinkUpdateFieldNumber = 20;

    /// <summary>Field number for the "callLogEvent" field.</summary>
    public const int CallLogEventFieldNumber = 21;

    /// <summary>Field number for the "deleteForMe" field.</summary>
    public const int DeleteForMeFieldNumber = 22;

    /// <summary>Field number for the "deviceNameChange" field.</summary>
    public const int DeviceNameChangeFieldNumber = 23;

    /// <summary>Field number for the "attachmentBackfillRequest" field.</summary>
    public const int AttachmentBackfillRequestFieldNumber = 24;

    /// <summary>Field number for the "attachmentBackfillResponse" field.</summary>
    public const int AttachmentBackfillResponseFieldNumber = 25;

    /// <summary>
    /// Null means "padding not set". HasPadding tests for that, and the Padding getter substitutes
    /// PaddingDefaultValue, so readers never see null.
    /// </summary>
    private pb::ByteString padding_;
    /// <summary>
    /// Backing slot shared by all nineteen one-of properties. It holds only the value of whichever
    /// member contentCase_ names, so assigning any member replaces the previous one.
    /// </summary>
    private object content_;
    /// <summary>
    /// Tag that says which member content_ currently holds. Each getter checks it before casting
    /// content_, so a mismatched read returns null instead of throwing an InvalidCastException.
    /// </summary>
    private ContentOneofCase contentCase_;

    /// <summary>
    /// Shared parser instance used to build SyncMessage objects from bytes or streams.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SyncMessage> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this message's descriptor at index 11 of the MessageTypes list on the
      // BelveVioReflection file descriptor; reflection and JSON formatting rely on it.
      get { return global::Belvevio.BelveVioReflection.Descriptor.MessageTypes[11]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // Explicit IMessage implementation that forwards to the static Descriptor, so code holding
      // only an IMessage reaches the same descriptor.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SyncMessage() {
      // OnConstruction is a partial method. If no other part of the class implements it, the
      // language removes this call.
      OnConstruction();
    }

    /// <summary>
    /// Hook for a companion partial file to initialise extra state. It runs from both constructors,
    /// because the copy constructor chains to this().
    /// </summary>
    partial void OnConstruction();

    /// <summary>
    /// Deep-copy constructor. It chains to this(), so the readonly lists are first created empty
    /// and then replaced by clones of the other message's lists.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SyncMessage(SyncMessage other) : this() {
      // Cloning the lists means the copy can be mutated without affecting the source, and the
      // source without affecting the copy.
      read_ = other.read_.Clone();
      stickerPackOperation_ = other.stickerPackOperation_.Clone();
      viewed_ = other.viewed_.Clone();
      // Assigned without cloning because ByteString is immutable; a null here keeps HasPadding
      // false on the copy as well.
      padding_ = other.padding_;
      // Only the active one-of member is cloned, and it is set through its property so
      // contentCase_ is set along with content_. When the case is None no branch runs and the copy
      // stays at None.
      switch (other.ContentCase) {
        case ContentOneofCase.Sent:
          Sent = other.Sent.Clone();
          break;
        case ContentOneofCase.Contacts:
          Contacts = other.Contacts.Clone();
          break;
        case ContentOneofCase.Request:
          Request = other.Request.Clone();
          break;
        case ContentOneofCase.Blocked:
          Blocked = other.Blocked.Clone();
          break;
        case ContentOneofCase.Verified:
          Verified = other.Verified.Clone();
          break;
        case ContentOneofCase.Configuration:
          Configuration = other.Configuration.Clone();
          break;
        case ContentOneofCase.ViewOnceOpen:
          ViewOnceOpen = other.ViewOnceOpen.Clone();
          break;
        case ContentOneofCase.FetchLatest:
          FetchLatest = other.FetchLatest.Clone();
          break;
        case ContentOneofCase.Keys:
          Keys = other.Keys.Clone();
          break;
        case ContentOneofCase.MessageRequestResponse:
          MessageRequestResponse = other.MessageRequestResponse.Clone();
          break;
        case ContentOneofCase.OutgoingPayment:
          OutgoingPayment = other.OutgoingPayment.Clone();
          break;
        case ContentOneofCase.PniChangeNumber:
          PniChangeNumber = other.PniChangeNumber.Clone();
          break;
        case ContentOneofCase.CallEvent:
          CallEvent = other.CallEvent.Clone();
          break;
        case ContentOneofCase.CallLinkUpdate:
          CallLinkUpdate = other.CallLinkUpdate.Clone();
          break;
        case ContentOneofCase.CallLogEvent:
          CallLogEvent = other.CallLogEvent.Clone();
          break;
        case ContentOneofCase.DeleteForMe:
          DeleteForMe = other.DeleteForMe.Clone();
          break;
        case ContentOneofCase.DeviceNameChange:
          DeviceNameChange = other.DeviceNameChange.Clone();
          break;
        case ContentOneofCase.AttachmentBackfillRequest:
          AttachmentBackfillRequest = other.AttachmentBackfillRequest.Clone();
          break;
        case ContentOneofCase.AttachmentBackfillResponse:
          AttachmentBackfillResponse = other.AttachmentBackfillResponse.Clone();
          break;
      }

      // Clone on the unknown-field set also handles a null source, so a message with no unknown
      // fields yields a copy that also has none.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SyncMessage Clone() {
      // Delegates to the copy constructor, so Clone and new SyncMessage(other) give the same deep
      // copy.
      return new SyncMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.Sent Sent {
      // The getter returns content_ only while the tag is Sent. For example, after Contacts has
      // been set, Sent reads as null even though content_ is non-null.
      get { return contentCase_ == ContentOneofCase.Sent ? (global::Belvevio.SyncMessage.Types.Sent) content_ : null; }
      set {
        // Stores the value whatever member was active before; this overwrite is how setting one
        // member clears the others.
        content_ = value;
        // Assigning null resets the tag to None, so `msg.Sent = null` clears the whole one-of, not
        // just Sent. Each one-of property below follows the same pattern with its own case value.
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Sent;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.Contacts Contacts {
      get { return contentCase_ == ContentOneofCase.Contacts ? (global::Belvevio.SyncMessage.Types.Contacts) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Contacts;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.Request Request {
      get { return contentCase_ == ContentOneofCase.Request ? (global::Belvevio.SyncMessage.Types.Request) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Request;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.Blocked Blocked {
      get { return contentCase_ == ContentOneofCase.Blocked ? (global::Belvevio.SyncMessage.Types.Blocked) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Blocked;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.Verified Verified {
      // Unlike the other members, this one uses the namespace-level Verified type rather than a
      // type nested under SyncMessage.Types; storage and tagging work the same way.
      get { return contentCase_ == ContentOneofCase.Verified ? (global::Belvevio.Verified) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Verified;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.Configuration Configuration {
      get { return contentCase_ == ContentOneofCase.Configuration ? (global::Belvevio.SyncMessage.Types.Configuration) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Configuration;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.ViewOnceOpen ViewOnceOpen {
      get { return contentCase_ == ContentOneofCase.ViewOnceOpen ? (global::Belvevio.SyncMessage.Types.ViewOnceOpen) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.ViewOnceOpen;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.FetchLatest FetchLatest {
      get { return contentCase_ == ContentOneofCase.FetchLatest ? (global::Belvevio.SyncMessage.Types.FetchLatest) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.FetchLatest;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.Keys Keys {
      get { return contentCase_ == ContentOneofCase.Keys ? (global::Belvevio.SyncMessage.Types.Keys) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Keys;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.MessageRequestResponse MessageRequestResponse {
      get { return contentCase_ == ContentOneofCase.MessageRequestResponse ? (global::Belvevio.SyncMessage.Types.MessageRequestResponse) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.MessageRequestResponse;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.OutgoingPayment OutgoingPayment {
      get { return contentCase_ == ContentOneofCase.OutgoingPayment ? (global::Belvevio.SyncMessage.Types.OutgoingPayment) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.OutgoingPayment;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.PniChangeNumber PniChangeNumber {
      get { return contentCase_ == ContentOneofCase.PniChangeNumber ? (global::Belvevio.SyncMessage.Types.PniChangeNumber) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.PniChangeNumber;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.CallEvent CallEvent {
      get { return contentCase_ == ContentOneofCase.CallEvent ? (global::Belvevio.SyncMessage.Types.CallEvent) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.CallEvent;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.CallLinkUpdate CallLinkUpdate {
      get { return contentCase_ == ContentOneofCase.CallLinkUpdate ? (global::Belvevio.SyncMessage.Types.CallLinkUpdate) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.CallLinkUpdate;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.CallLogEvent CallLogEvent {
      get { return contentCase_ == ContentOneofCase.CallLogEvent ? (global::Belvevio.SyncMessage.Types.CallLogEvent) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.CallLogEvent;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.DeleteForMe DeleteForMe {
      get { return contentCase_ == ContentOneofCase.DeleteForMe ? (global::Belvevio.SyncMessage.Types.DeleteForMe) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.DeleteForMe;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.DeviceNameChange DeviceNameChange {
      get { return contentCase_ == ContentOneofCase.DeviceNameChange ? (global::Belvevio.SyncMessage.Types.DeviceNameChange) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.DeviceNameChange;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.AttachmentBackfillRequest AttachmentBackfillRequest {
      get { return contentCase_ == ContentOneofCase.AttachmentBackfillRequest ? (global::Belvevio.SyncMessage.Types.AttachmentBackfillRequest) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.AttachmentBackfillRequest;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Belvevio.SyncMessage.Types.AttachmentBackfillResponse AttachmentBackfillResponse {
      get { return contentCase_ == ContentOneofCase.AttachmentBackfillResponse ? (global::Belvevio.SyncMessage.Types.AttachmentBackfillResponse) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.AttachmentBackfillResponse;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Read> Read {
      // Getter only: the list is the live backing collection, so additions through this property
      // are serialized directly.
      get { return read_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.StickerPackOperation> StickerPackOperation {
      get { return stickerPackOperation_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Belvevio.SyncMessage.Types.Viewed> Viewed {
      get { return viewed_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString Padding {
      // Falls back to PaddingDefaultValue when unset, so callers cannot tell "unset" from "set to
      // the default" without HasPadding.
      get { return padding_ ?? PaddingDefaultValue; }
      set {
        // A null value is rejected here with an ArgumentNullException; use ClearPadding to unset
        // the field instead.
        padding_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Gets whether the "padding" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasPadding {
      // Presence is tracked by the null state of padding_, which only the setter, the copy
      // constructor and ClearPadding change.
      get { return padding_ != null; }
    }

    /// <summary>Clears the value of the "padding" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPadding() {
      // Returns the field to "unset": HasPadding turns false, the getter yields the default value,
      // and serialization omits field 8.
      padding_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ContentOneofCase ContentCase {
      // Reports which one-of member is active. It is None both for a fresh message and after any
      // member was assigned null.
      get { return contentCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearContent() {
      // Clears both halves of the one-of pair, so no stale object stays referenced once the tag
      // reads None.
      contentCase_ = ContentOneofCase.None;
      content_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The `as` cast turns a non-SyncMessage argument into null, which the typed overload treats
      // as not equal.
      return Equals(other as SyncMessage);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SyncMessage other) {
      // A null argument is never equal, which also covers objects of other types passed through
      // the object overload.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Shortcut for the same instance, which skips the field-by-field comparison.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Each one-of accessor returns null unless its case is active, so comparing all nineteen
      // accessors checks both which member is set and its value; object.Equals treats two nulls as
      // equal.
      if (!object.Equals(Sent, other.Sent)) return false;
      if (!object.Equals(Contacts, other.Contacts)) return false;
      if (!object.Equals(Request, other.Request)) return false;
      if (!object.Equals(Blocked, other.Blocked)) return false;
      if (!object.Equals(Verified, other.Verified)) return false;
      if (!object.Equals(Configuration, other.Configuration)) return false;
      if (!object.Equals(ViewOnceOpen, other.ViewOnceOpen)) return false;
      if (!object.Equals(FetchLatest, other.FetchLatest)) return false;
      if (!object.Equals(Keys, other.Keys)) return false;
      if (!object.Equals(MessageRequestResponse, other.MessageRequestResponse)) return false;
      if (!object.Equals(OutgoingPayment, other.OutgoingPayment)) return false;
      if (!object.Equals(PniChangeNumber, other.PniChangeNumber)) return false;
      if (!object.Equals(CallEvent, other.CallEvent)) return false;
      if (!object.Equals(CallLinkUpdate, other.CallLinkUpdate)) return false;
      if (!object.Equals(CallLogEvent, other.CallLogEvent)) return false;
      if (!object.Equals(DeleteForMe, other.DeleteForMe)) return false;
      if (!object.Equals(DeviceNameChange, other.DeviceNameChange)) return false;
      if (!object.Equals(AttachmentBackfillRequest, other.AttachmentBackfillRequest)) return false;
      if (!object.Equals(AttachmentBackfillResponse, other.AttachmentBackfillResponse)) return false;
      // RepeatedField.Equals compares length and then elements in order, so the same entries in a
      // different order are not equal.
      if(!read_.Equals(other.read_)) return false;
      if(!stickerPackOperation_.Equals(other.stickerPackOperation_)) return false;
      if(!viewed_.Equals(other.viewed_)) return false;
      // Compared through the Padding getter, so an unset field is compared by PaddingDefaultValue;
      // ByteString equality compares byte contents.
      if (Padding != other.Padding) return false;
      // Also compares the case tags directly, after the values.
      if (ContentCase != other.ContentCase) return false;
      // The static object.Equals handles a null on either side, so two messages with no unknown
      // fields compare equal here.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Combines field hashes with XOR, starting from 1. Because XOR does not depend on order, the
      // sequence of the lines below does not affect the result.
      int hash = 1;
      // Each one-of line is guarded by the case check because every inactive accessor returns null
      // and calling GetHashCode on it would throw; at most one of these nineteen lines adds to the
      // hash.
      if (contentCase_ == ContentOneofCase.Sent) hash ^= Sent.GetHashCode();
      if (contentCase_ == ContentOneofCase.Contacts) hash ^= Contacts.GetHashCode();
      if (contentCase_ == ContentOneofCase.Request) hash ^= Request.GetHashCode();
      if (contentCase_ == ContentOneofCase.Blocked) hash ^= Blocked.GetHashCode();
      if (contentCase_ == ContentOneofCase.Verified) hash ^= Verified.GetHashCode();
      if (contentCase_ == ContentOneofCase.Configuration) hash ^= Configuration.GetHashCode();
      if (contentCase_ == ContentOneofCase.ViewOnceOpen) hash ^= ViewOnceOpen.GetHashCode();
      if (contentCase_ == ContentOneofCase.FetchLatest) hash ^= FetchLatest.GetHashCode();
      if (contentCase_ == ContentOneofCase.Keys) hash ^= Keys.GetHashCode();
      if (contentCase_ == ContentOneofCase.MessageRequestResponse) hash ^= MessageRequestResponse.GetHashCode();
      if (contentCase_ == ContentOneofCase.OutgoingPayment) hash ^= OutgoingPayment.GetHashCode();
      if (contentCase_ == ContentOneofCase.PniChangeNumber) hash ^= PniChangeNumber.GetHashCode();
      if (contentCase_ == ContentOneofCase.CallEvent) hash ^= CallEvent.GetHashCode();
      if (contentCase_ == ContentOneofCase.CallLinkUpdate) hash ^= CallLinkUpdate.GetHashCode();
      if (contentCase_ == ContentOneofCase.CallLogEvent) hash ^= CallLogEvent.GetHashCode();
      if (contentCase_ == ContentOneofCase.DeleteForMe) hash ^= DeleteForMe.GetHashCode();
      if (contentCase_ == ContentOneofCase.DeviceNameChange) hash ^= DeviceNameChange.GetHashCode();
      if (contentCase_ == ContentOneofCase.AttachmentBackfillRequest) hash ^= AttachmentBackfillRequest.GetHashCode();
      if (contentCase_ == ContentOneofCase.AttachmentBackfillResponse) hash ^= AttachmentBackfillResponse.GetHashCode();
      // The repeated lists are always hashed, even when empty, because they are never null.
      hash ^= read_.GetHashCode();
      hash ^= stickerPackOperation_.GetHashCode();
      hash ^= viewed_.GetHashCode();
      // Padding contributes only when it is explicitly set.
      if (HasPadding) hash ^= Padding.GetHashCode();
      // The case tag is mixed in as its integer value as well.
      hash ^= (int) contentCase_;
      // Guarded because _unknownFields is null when no unknown field was parsed.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the JSON diagnostic form, which the DebuggerDisplay attribute on the class also
      // shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo below through the IBufferMessage
      // interface, so all encoding logic lives there.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag byte is the field number shifted left three bits, ORed with wire type 2
      // (length-delimited). For example, Sent is field 1, so (1 << 3) | 2 = 10. Blocks come in
      // ascending field order, with the repeated lists and padding placed among them.
      if (contentCase_ == ContentOneofCase.Sent) {
        output.WriteRawTag(10);
        output.WriteMessage(Sent);
      }
      if (contentCase_ == ContentOneofCase.Contacts) {
        output.WriteRawTag(18);
        output.WriteMessage(Contacts);
      }
      if (contentCase_ == ContentOneofCase.Request) {
        output.WriteRawTag(34);
        output.WriteMessage(Request);
      }
      // Field 5. The codec writes the tag for each element, and an empty list writes nothing.
      read_.WriteTo(ref output, _repeated_read_codec);
      if (contentCase_ == ContentOneofCase.Blocked) {
        output.WriteRawTag(50);
        output.WriteMessage(Blocked);
      }
      if (contentCase_ == ContentOneofCase.Verified) {
        output.WriteRawTag(58);
        output.WriteMessage(Verified);
      }
      // Field 8 is written only when set: (8 << 3) | 2 = 66, followed by the length-prefixed
      // bytes.
      if (HasPadding) {
        output.WriteRawTag(66);
        output.WriteBytes(Padding);
      }
      if (contentCase_ == ContentOneofCase.Configuration) {
        output.WriteRawTag(74);
        output.WriteMessage(Configuration);
      }
      // Field 10, written between fields 9 and 11 to keep ascending order.
      stickerPackOperation_.WriteTo(ref output, _repeated_stickerPackOperation_codec);
      if (contentCase_ == ContentOneofCase.ViewOnceOpen) {
        output.WriteRawTag(90);
        output.WriteMessage(ViewOnceOpen);
      }
      if (contentCase_ == ContentOneofCase.FetchLatest) {
        output.WriteRawTag(98);
        output.WriteMessage(FetchLatest);
      }
      if (contentCase_ == ContentOneofCase.Keys) {
        output.WriteRawTag(106);
        output.WriteMessage(Keys);
      }
      if (contentCase_ == ContentOneofCase.MessageRequestResponse) {
        output.WriteRawTag(114);
        output.WriteMessage(MessageRequestResponse);
      }
      if (contentCase_ == ContentOneofCase.OutgoingPayment) {
        output.WriteRawTag(122);
        output.WriteMessage(OutgoingPayment);
      }
      // Field 16. It precedes field 18, the first field whose tag needs two varint bytes.
      viewed_.WriteTo(ref output, _repeated_viewed_codec);
      if (contentCase_ == ContentOneofCase.PniChangeNumber) {
        // Field 18 gives (18 << 3) | 2 = 146, which exceeds 127, so the tag takes two varint
        // bytes: 146 & 0x7F with the continuation bit is 146, and 146 >> 7 is 1. Fields 19 to 25
        // follow the same rule, for example 25 gives 202 and is written as 202, 1.
        output.WriteRawTag(146, 1);
        output.WriteMessage(PniChangeNumber);
      }
      if (contentCase_ == ContentOneofCase.CallEvent) {
        output.WriteRawTag(154, 1);
        output.WriteMessage(CallEvent);
      }
      if (contentCase_ == ContentOneofCase.CallLinkUpdate) {
        output.WriteRawTag(162, 1);
        output.WriteMessage(CallLinkUpdate);
      }
      if (contentCase_ == ContentOneofCase.CallLogEvent) {
        output.WriteRawTag(170, 1);
        output.WriteMessage(CallLogEvent);
      }
      if (contentCase_ == ContentOneofCase.DeleteForMe) {
        output.WriteRawTag(178, 1);
        output.WriteMessage(DeleteForMe);
      }
      if (contentCase_ == ContentOneofCase.DeviceNameChange) {
        output.WriteRawTag(186, 1);
        output.WriteMessage(DeviceNameChange);
      }
      if (contentCase_ == ContentOneofCase.AttachmentBackfillRequest) {
        output.WriteRawTag(194, 1);
        output.WriteMessage(AttachmentBackfillRequest);
      }
      if (contentCase_ == ContentOneofCase.AttachmentBackfillResponse) {
        output.WriteRawTag(202, 1);
        output.WriteMessage(AttachmentBackfillResponse);
      }
      // Unknown fields are written last, after all known fields, so a message parsed and
      // re-encoded keeps data this type cannot interpret.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

  }

  #endregion

}
#endregion Designer generated code
