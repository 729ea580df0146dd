/*
 * Holds one envelope record as a protocol buffers message, with typed properties for seventeen
 * fields: a type, source and destination ids in string and binary forms, two timestamps, a content
 * payload and several flags. Presence is tracked in two ways. Enum, numeric and bool fields set
 * bits in _hasBits0, while string and byte fields count as present when their backing field is
 * non-null. Parsing goes from Parser through InternalMergeFrom, which reads tags and assigns
 * properties, and serialization goes from WriteTo through InternalWriteTo, which emits only
 * present fields; CalculateSize has to match that output byte for byte.
 */
using System;
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Belvevio {
    /// <summary>
    /// The debugger shows the JSON text from ToString, and the nq specifier drops the surrounding
    /// quotes.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class Envelope : pb::IMessage<Envelope>
        , pb::IBufferMessage {
        /// <summary>
        /// Holds fields whose tags InternalMergeFrom did not recognize, so they are written back
        /// out unchanged. It stays null until such a field is read or merged in, and every use
        /// checks for null first.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits for the value-typed fields: 1 Type, 2 ClientTimestamp, 4 SourceDeviceId, 8
        /// ServerTimestamp, 16 Ephemeral, 32 Urgent, 64 Story. Bits follow this order rather than
        /// field numbers, and bit 128 and above are unused.
        /// </summary>
        private int _hasBits0;

        /// <summary>Field number for the "type" field.</summary>
        public const int TypeFieldNumber = 1;
        /// <summary>
        /// Only meaningful while bit 1 of _hasBits0 is set; otherwise the Type getter ignores it
        /// and returns TypeDefaultValue.
        /// </summary>
        private global::Belvevio.Envelope.Types.Type type_;

        /// <summary>Field number for the "sourceServiceId" field.</summary>
        public const int SourceServiceIdFieldNumber = 11;
        /// <summary>
        /// Null means absent. The getter maps null to the empty default, so callers never see null.
        /// </summary>
        private string sourceServiceId_;

        /// <summary>Field number for the "sourceDeviceId" field.</summary>
        public const int SourceDeviceIdFieldNumber = 7;
        /// <summary>
        /// Read only while bit 4 is set, so a stale value left behind by ClearSourceDeviceId is
        /// never returned.
        /// </summary>
        private uint sourceDeviceId_;

        /// <summary>Field number for the "destinationServiceId" field.</summary>
        public const int DestinationServiceIdFieldNumber = 13;
        private string destinationServiceId_;

        /// <summary>Field number for the "clientTimestamp" field.</summary>
        public const int ClientTimestampFieldNumber = 5;
        /// <summary>
        /// Presence is tracked by bit 2, even though the field number is 5.
        /// </summary>
        private ulong clientTimestamp_;

        /// <summary>Field number for the "content" field.</summary>
        public const int ContentFieldNumber = 8;
        /// <summary>
        /// Null means absent. An empty ByteString that has been assigned counts as present and is
        /// still serialized as field 8 with a zero length.
        /// </summary>
        private pb::ByteString content_;

        /// <summary>Field number for the "serverGuid" field.</summary>
        public const int ServerGuidFieldNumber = 9;
        private string serverGuid_;

        /// <summary>Field number for the "serverTimestamp" field.</summary>
        public const int ServerTimestampFieldNumber = 10;
        /// <summary>
        /// Presence is tracked by bit 8.
        /// </summary>
        private ulong serverTimestamp_;

        /// <summary>Field number for the "ephemeral" field.</summary>
        public const int EphemeralFieldNumber = 12;
        /// <summary>
        /// Presence is tracked by bit 16, so an explicit false is told apart from an unset value.
        /// </summary>
        private bool ephemeral_;

        /// <summary>Field number for the "urgent" field.</summary>
        public const int UrgentFieldNumber = 14;
        /// <summary>
        /// Presence is tracked by bit 32. When the field is unset, the getter returns
        /// UrgentDefaultValue, which is true.
        /// </summary>
        private bool urgent_;

        /// <summary>Field number for the "updatedPni" field.</summary>
        public const int UpdatedPniFieldNumber = 15;
        private string updatedPni_;

        /// <summary>Field number for the "story" field.</summary>
        public const int StoryFieldNumber = 16;
        /// <summary>
        /// Presence is tracked by bit 64. Field 16 is the first field here whose tag needs two
        /// bytes on the wire.
        /// </summary>
        private bool story_;

        /// <summary>Field number for the "reportSpamToken" field.</summary>
        public const int ReportSpamTokenFieldNumber = 17;
        /// <summary>
        /// This and the four binary id fields below use field numbers 17 to 22, so each has a
        /// two-byte tag, which CalculateSize counts as 2.
        /// </summary>
        private pb::ByteString reportSpamToken_;

        /// <summary>Field number for the "sourceServiceIdBinary" field.</summary>
        public const int SourceServiceIdBinaryFieldNumber = 19;
        private pb::ByteString sourceServiceIdBinary_;

        /// <summary>Field number for the "destinationServiceIdBinary" field.</summary>
        public const int DestinationServiceIdBinaryFieldNumber = 20;
        private pb::ByteString destinationServiceIdBinary_;

        /// <summary>Field number for the "serverGuidBinary" field.</summary>
        public const int ServerGuidBinaryFieldNumber = 21;
        private pb::ByteString serverGuidBinary_;

        /// <summary>Field number for the "updatedPniBinary" field.</summary>
        public const int UpdatedPniBinaryFieldNumber = 22;
        private pb::ByteString updatedPniBinary_;

        /// <summary>
        /// Getters return these values when a field is absent, so reading an unset field never
        /// yields null and never throws.
        /// </summary>
        private static readonly global::Belvevio.Envelope.Types.Type TypeDefaultValue = global::Belvevio.Envelope.Types.Type.Unknown;
        private static readonly string SourceServiceIdDefaultValue = "";
        private static readonly uint SourceDeviceIdDefaultValue = 0;
        private static readonly string DestinationServiceIdDefaultValue = "";
        private static readonly ulong ClientTimestampDefaultValue = 0UL;
        private static readonly pb::ByteString ContentDefaultValue = pb::ByteString.Empty;
        private static readonly string ServerGuidDefaultValue = "";
        private static readonly ulong ServerTimestampDefaultValue = 0UL;
        private static readonly bool EphemeralDefaultValue = false;
        /// <summary>
        /// The only default here that is not zero or empty. An unset Urgent reads true, and
        /// ClearUrgent also returns it to true rather than false.
        /// </summary>
        private static readonly bool UrgentDefaultValue = true;
        private static readonly string UpdatedPniDefaultValue = "";
        private static readonly bool StoryDefaultValue = false;
        private static readonly pb::ByteString ReportSpamTokenDefaultValue = pb::ByteString.Empty;
        private static readonly pb::ByteString SourceServiceIdBinaryDefaultValue = pb::ByteString.Empty;
        private static readonly pb::ByteString DestinationServiceIdBinaryDefaultValue = pb::ByteString.Empty;
        private static readonly pb::ByteString ServerGuidBinaryDefaultValue = pb::ByteString.Empty;
        private static readonly pb::ByteString UpdatedPniBinaryDefaultValue = pb::ByteString.Empty;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<Envelope> Parser { get { return _parser; } }
        /// <summary>
        /// A single shared parser; its factory builds an empty Envelope that parsing then fills
        /// through MergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<Envelope> _parser = new pb::MessageParser<Envelope>(() => new Envelope());
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor { get { return global::Belvevio.BelveVioReflection.Descriptor.MessageTypes[0]; } }
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Envelope() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Envelope(Envelope other) : this() {
            _hasBits0 = other._hasBits0;
            type_ = other.type_;
            sourceServiceId_ = other.sourceServiceId_;
            sourceDeviceId_ = other.sourceDeviceId_;
            destinationServiceId_ = other.destinationServiceId_;
            clientTimestamp_ = other.clientTimestamp_;
            content_ = other.content_;
            serverGuid_ = other.serverGuid_;
            serverTimestamp_ = other.serverTimestamp_;
            ephemeral_ = other.ephemeral_;
            urgent_ = other.urgent_;
            updatedPni_ = other.updatedPni_;
            story_ = other.story_;
            reportSpamToken_ = other.reportSpamToken_;
            sourceServiceIdBinary_ = other.sourceServiceIdBinary_;
            destinationServiceIdBinary_ = other.destinationServiceIdBinary_;
            serverGuidBinary_ = other.serverGuidBinary_;
            updatedPniBinary_ = other.updatedPniBinary_;
            // Clones the unknown-field set so that later merges into the copy do not touch the
            // original's set.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Envelope Clone() {
            // A copy made through the copy constructor, so presence and unknown fields carry over.
            return new Envelope(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Belvevio.Envelope.Types.Type Type {
            // Returns type_ only when bit 1 is set. An unset field reads as Unknown (0), the same
            // as one explicitly set to Unknown, so HasType is the only way to tell them apart.
            get { if ((_hasBits0 & 1) != 0) { return type_; } else { return TypeDefaultValue; } }
            set {
                // Sets the bit even when the value equals the default, so assigning Unknown still
                // makes field 1 be written with value 0.
                _hasBits0 |= 1;
                type_ = value;
            }
        }
        /// <summary>Gets whether the "type" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasType {
            get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "type" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearType() {
            // Clears only the presence bit. type_ keeps its old value, but the getter hides it
            // from then on.
            _hasBits0 &= ~1;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string SourceServiceId {
            // Maps absence (null) to the empty string, so callers need HasSourceServiceId to tell
            // absent from empty.
            get { return sourceServiceId_ ?? SourceServiceIdDefaultValue; }
            set {
                // Null is rejected with ArgumentNullException; ClearSourceServiceId is the only
                // way to make the field absent again.
                sourceServiceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "sourceServiceId" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSourceServiceId {
            get { return sourceServiceId_ != null; }
        }
        /// <summary>Clears the value of the "sourceServiceId" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSourceServiceId() {
            sourceServiceId_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint SourceDeviceId {
            // Returns 0 when bit 4 is clear, which matches an explicit 0 through this getter.
            get { if ((_hasBits0 & 4) != 0) { return sourceDeviceId_; } else { return SourceDeviceIdDefaultValue; } }
            set {
                // The bit is set before the value is stored; either order gives the same result,
                // since nothing reads between the two steps.
                _hasBits0 |= 4;
                sourceDeviceId_ = value;
            }
        }
        /// <summary>Gets whether the "sourceDeviceId" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSourceDeviceId {
            get { return (_hasBits0 & 4) != 0; }
        }
        /// <summary>Clears the value of the "sourceDeviceId" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSourceDeviceId() {
            // Leaves sourceDeviceId_ as it is; the cleared bit alone makes the getter return the
            // default.
            _hasBits0 &= ~4;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DestinationServiceId {
            // Same null-for-absent scheme as SourceServiceId: an unset field reads as the empty
            // string.
            get { return destinationServiceId_ ?? DestinationServiceIdDefaultValue; }
            set {
                destinationServiceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "destinationServiceId" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasDestinationServiceId {
            get { return destinationServiceId_ != null; }
        }
        /// <summary>Clears the value of the "destinationServiceId" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearDestinationServiceId() {
            destinationServiceId_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong ClientTimestamp {
            // Uses bit 2, not a bit derived from field number 5. Any change to the bit layout must
            // keep this getter, the setter, HasClientTimestamp and ClearClientTimestamp in step.
            get { if ((_hasBits0 & 2) != 0) { return clientTimestamp_; } else { return ClientTimestampDefaultValue; } }
            set {
                _hasBits0 |= 2;
                clientTimestamp_ = value;
            }
        }
        /// <summary>Gets whether the "clientTimestamp" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasClientTimestamp {
            get { return (_hasBits0 & 2) != 0; }
        }
        /// <summary>Clears the value of the "clientTimestamp" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearClientTimestamp() {
            _hasBits0 &= ~2;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString Content {
            // Returns ByteString.Empty when absent, so callers can read Length without a null
            // check.
            get { return content_ ?? ContentDefaultValue; }
            set {
                // A null assignment throws; assigning ByteString.Empty instead keeps the field
                // present with no bytes.
                content_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "content" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasContent {
            get { return content_ != null; }
        }
        /// <summary>Clears the value of the "content" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearContent() {
            content_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ServerGuid {
            // An unset ServerGuid reads as the empty string; ServerGuidBinary is a separate field
            // with its own presence.
            get { return serverGuid_ ?? ServerGuidDefaultValue; }
            set {
                serverGuid_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "serverGuid" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasServerGuid {
            get { return serverGuid_ != null; }
        }
        /// <summary>Clears the value of the "serverGuid" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearServerGuid() {
            serverGuid_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong ServerTimestamp {
            // Uses bit 8. An unset value reads as 0UL.
            get { if ((_hasBits0 & 8) != 0) { return serverTimestamp_; } else { return ServerTimestampDefaultValue; } }
            set {
                _hasBits0 |= 8;
                serverTimestamp_ = value;
            }
        }
        /// <summary>Gets whether the "serverTimestamp" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasServerTimestamp {
            get { return (_hasBits0 & 8) != 0; }
        }
        /// <summary>Clears the value of the "serverTimestamp" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearServerTimestamp() {
            _hasBits0 &= ~8;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Ephemeral {
            // Uses bit 16, so HasEphemeral can tell an explicit false from an unset field,
            // although both read false.
            get { if ((_hasBits0 & 16) != 0) { return ephemeral_; } else { return EphemeralDefaultValue; } }
            set {
                _hasBits0 |= 16;
                ephemeral_ = value;
            }
        }
        /// <summary>Gets whether the "ephemeral" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasEphemeral {
            get { return (_hasBits0 & 16) != 0; }
        }
        /// <summary>Clears the value of the "ephemeral" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearEphemeral() {
            _hasBits0 &= ~16;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Urgent {
            // When bit 32 is clear this returns true. Code that tests Urgent without HasUrgent
            // treats an unset field as urgent.
            get { if ((_hasBits0 & 32) != 0) { return urgent_; } else { return UrgentDefaultValue; } }
            set {
                _hasBits0 |= 32;
                urgent_ = value;
            }
        }
        /// <summary>Gets whether the "urgent" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasUrgent {
            get { return (_hasBits0 & 32) != 0; }
        }
        /// <summary>Clears the value of the "urgent" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearUrgent() {
            // After clearing, the getter reports true again, and InternalWriteTo omits field 14,
            // so a reader with the same default also sees true.
            _hasBits0 &= ~32;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string UpdatedPni {
            // Same null-for-absent scheme as the other string fields.
            get { return updatedPni_ ?? UpdatedPniDefaultValue; }
            set {
                updatedPni_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "updatedPni" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasUpdatedPni {
            get { return updatedPni_ != null; }
        }
        /// <summary>Clears the value of the "updatedPni" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearUpdatedPni() {
            updatedPni_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Story {
            // Uses bit 64, the highest bit in use in _hasBits0.
            get { if ((_hasBits0 & 64) != 0) { return story_; } else { return StoryDefaultValue; } }
            set {
                _hasBits0 |= 64;
                story_ = value;
            }
        }
        /// <summary>Gets whether the "story" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasStory {
            get { return (_hasBits0 & 64) != 0; }
        }
        /// <summary>Clears the value of the "story" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearStory() {
            _hasBits0 &= ~64;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString ReportSpamToken {
            // ReportSpamToken, like the other byte fields, uses a null backing field to mean
            // absent and returns an empty ByteString when unset.
            get { return reportSpamToken_ ?? ReportSpamTokenDefaultValue; }
            set {
                reportSpamToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "reportSpamToken" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasReportSpamToken {
            get { return reportSpamToken_ != null; }
        }
        /// <summary>Clears the value of the "reportSpamToken" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearReportSpamToken() {
            reportSpamToken_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString SourceServiceIdBinary {
            get { return sourceServiceIdBinary_ ?? SourceServiceIdBinaryDefaultValue; }
            set {
                sourceServiceIdBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "sourceServiceIdBinary" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSourceServiceIdBinary {
            get { return sourceServiceIdBinary_ != null; }
        }
        /// <summary>Clears the value of the "sourceServiceIdBinary" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSourceServiceIdBinary() {
            sourceServiceIdBinary_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString DestinationServiceIdBinary {
            get { return destinationServiceIdBinary_ ?? DestinationServiceIdBinaryDefaultValue; }
            set {
                destinationServiceIdBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "destinationServiceIdBinary" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasDestinationServiceIdBinary {
            get { return destinationServiceIdBinary_ != null; }
        }
        /// <summary>Clears the value of the "destinationServiceIdBinary" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearDestinationServiceIdBinary() {
            destinationServiceIdBinary_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString ServerGuidBinary {
            get { return serverGuidBinary_ ?? ServerGuidBinaryDefaultValue; }
            set {
                serverGuidBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "serverGuidBinary" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasServerGuidBinary {
            get { return serverGuidBinary_ != null; }
        }
        /// <summary>Clears the value of the "serverGuidBinary" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearServerGuidBinary() {
            serverGuidBinary_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString UpdatedPniBinary {
            get { return updatedPniBinary_ ?? UpdatedPniBinaryDefaultValue; }
            set {
                updatedPniBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "updatedPniBinary" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasUpdatedPniBinary {
            get { return updatedPniBinary_ != null; }
        }
        /// <summary>Clears the value of the "updatedPniBinary" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearUpdatedPniBinary() {
            updatedPniBinary_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            // The as cast yields null for any other type, and Equals(Envelope) then returns false.
            return Equals(other as Envelope);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(Envelope other) {
            // A null argument never equals an instance.
            if (ReferenceEquals(other, null)) {
                return false;
            }
            // Shortcut for the same instance; it skips every field comparison.
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Each field is compared through its getter, so an absent field is compared using its
            // default value.
            if (Type != other.Type) return false;
            if (SourceServiceId != other.SourceServiceId) return false;
            if (SourceDeviceId != other.SourceDeviceId) return false;
            if (DestinationServiceId != other.DestinationServiceId) return false;
            if (ClientTimestamp != other.ClientTimestamp) return false;
            // ByteString equality compares the bytes, not the references.
            if (Content != other.Content) return false;
            if (ServerGuid != other.ServerGuid) return false;
            if (ServerTimestamp != other.ServerTimestamp) return false;
            if (Ephemeral != other.Ephemeral) return false;
            if (Urgent != other.Urgent) return false;
            if (UpdatedPni != other.UpdatedPni) return false;
            if (Story != other.Story) return false;
            if (ReportSpamToken != other.ReportSpamToken) return false;
            if (SourceServiceIdBinary != other.SourceServiceIdBinary) return false;
            if (DestinationServiceIdBinary != other.DestinationServiceIdBinary) return false;
            if (ServerGuidBinary != other.ServerGuidBinary) return false;
            if (UpdatedPniBinary != other.UpdatedPniBinary) return false;
            // Unknown fields count too. Static object.Equals treats two null sets as equal and a
            // null set and a non-null set as unequal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // The seed is 1, and the hash of each present field is XORed in. For example, with
            // only Ephemeral set to true, bool true hashes to 1, so the result is 1 ^ 1 = 0.
            int hash = 1;
            // Only fields whose Has check is true change the hash, so absent fields leave it
            // unchanged.
            if (HasType) hash ^= Type.GetHashCode();
            if (HasSourceServiceId) hash ^= SourceServiceId.GetHashCode();
            if (HasSourceDeviceId) hash ^= SourceDeviceId.GetHashCode();
            if (HasDestinationServiceId) hash ^= DestinationServiceId.GetHashCode();
            if (HasClientTimestamp) hash ^= ClientTimestamp.GetHashCode();
            if (HasContent) hash ^= Content.GetHashCode();
            if (HasServerGuid) hash ^= ServerGuid.GetHashCode();
            if (HasServerTimestamp) hash ^= ServerTimestamp.GetHashCode();
            if (HasEphemeral) hash ^= Ephemeral.GetHashCode();
            if (HasUrgent) hash ^= Urgent.GetHashCode();
            if (HasUpdatedPni) hash ^= UpdatedPni.GetHashCode();
            if (HasStory) hash ^= Story.GetHashCode();
            if (HasReportSpamToken) hash ^= ReportSpamToken.GetHashCode();
            if (HasSourceServiceIdBinary) hash ^= SourceServiceIdBinary.GetHashCode();
            if (HasDestinationServiceIdBinary) hash ^= DestinationServiceIdBinary.GetHashCode();
            if (HasServerGuidBinary) hash ^= ServerGuidBinary.GetHashCode();
            if (HasUpdatedPniBinary) hash ^= UpdatedPniBinary.GetHashCode();
            // Unknown fields change the hash only when the set exists.
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Produces the diagnostic JSON form of the message; the DebuggerDisplay attribute on
            // the class uses this text.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            // Hands off to the stream, which calls back into InternalWriteTo for the actual field
            // output.
            output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Fields are written in ascending field-number order (1, 5, 7, 8, ...), and each is
            // written only if present, so absent fields take no bytes.
            if (HasType) {
                // Tag 8 is field 1 shifted left by three with wire type 0 (varint), so 1 * 8 + 0 =
                // 8.
                output.WriteRawTag(8);
                output.WriteEnum((int) Type);
            }
            if (HasClientTimestamp) {
                output.WriteRawTag(40);
                output.WriteUInt64(ClientTimestamp);
            }
            if (HasSourceDeviceId) {
                output.WriteRawTag(56);
                output.WriteUInt32(SourceDeviceId);
            }
            if (HasContent) {
                // Tag 66 is field 8 with wire type 2 (length-delimited): 8 * 8 + 2 = 66.
                // WriteBytes then writes the length and the bytes.
                output.WriteRawTag(66);
                output.WriteBytes(Content);
            }
            if (HasServerGuid) {
                output.WriteRawTag(74);
                output.WriteString(ServerGuid);
            }
            if (HasServerTimestamp) {
                output.WriteRawTag(80);
                output.WriteUInt64(ServerTimestamp);
            }
            if (HasSourceServiceId) {
                output.WriteRawTag(90);
                output.WriteString(SourceServiceId);
            }
            if (HasEphemeral) {
                output.WriteRawTag(96);
                output.WriteBool(Ephemeral);
            }
            if (HasDestinationServiceId) {
                output.WriteRawTag(106);
                output.WriteString(DestinationServiceId);
            }
            if (HasUrgent) {
                // Tag 112 is field 14 with varint type 0. Urgent is written only when explicitly
                // set, even if its value equals the default true.
                output.WriteRawTag(112);
                output.WriteBool(Urgent);
            }
            if (HasUpdatedPni) {
                output.WriteRawTag(122);
                output.WriteString(UpdatedPni);
            }
            if (HasStory) {
                // Field 16 gives tag value 128, which takes two varint bytes: 128 with the
                // continuation bit, then 1.
                output.WriteRawTag(128, 1);
                output.WriteBool(Story);
            }
            if (HasReportSpamToken) {
                // Tag 138 is field 17 with type 2 (17 * 8 + 2 = 138), written as the varint bytes
                // 138 and 1.
                output.WriteRawTag(138, 1);
                output.WriteBytes(ReportSpamToken);
            }
            if (HasSourceServiceIdBinary) {
                output.WriteRawTag(154, 1);
                output.WriteBytes(SourceServiceIdBinary);
            }
            if (HasDestinationServiceIdBinary) {
                output.WriteRawTag(162, 1);
                output.WriteBytes(DestinationServiceIdBinary);
            }
            if (HasServerGuidBinary) {
                output.WriteRawTag(170, 1);
                output.WriteBytes(ServerGuidBinary);
            }
            if (HasUpdatedPniBinary) {
                // Field 22 with type 2 gives 178, written as the varint bytes 178 and 1.
                output.WriteRawTag(178, 1);
                output.WriteBytes(UpdatedPniBinary);
            }
            // Unknown fields come last, after all known fields, in the order they were collected.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Adds up the bytes InternalWriteTo will emit; the order of the terms differs from the
            // write order, but the total is the same.
            int size = 0;
            if (HasType) {
                // One tag byte plus the varint size of the enum. For example, Type = PrekeyMessage
                // (3) costs 1 + 1 = 2 bytes.
                size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Type);
            }
            if (HasSourceServiceId) {
                // ComputeStringSize includes the length prefix, so a 5-character ASCII id costs 1
                // tag byte + 1 length byte + 5 bytes = 7.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(SourceServiceId);
            }
            if (HasSourceDeviceId) {
                size += 1 + pb::CodedOutputStream.ComputeUInt32Size(SourceDeviceId);
            }
            if (HasDestinationServiceId) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(DestinationServiceId);
            }
            if (HasClientTimestamp) {
                size += 1 + pb::CodedOutputStream.ComputeUInt64Size(ClientTimestamp);
            }
            if (HasContent) {
                // A 10-byte Content costs 1 tag byte + 1 length byte + 10 bytes = 12.
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(Content);
            }
            if (HasServerGuid) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ServerGuid);
            }
            if (HasServerTimestamp) {
                size += 1 + pb::CodedOutputStream.ComputeUInt64Size(ServerTimestamp);
            }
            if (HasEphemeral) {
                // A bool always takes one tag byte and one value byte.
                size += 1 + 1;
            }
            if (HasUrgent) {
                size += 1 + 1;
            }
            if (HasUpdatedPni) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(UpdatedPni);
            }
            if (HasStory) {
                // Field 16 needs a two-byte tag, so Story costs 2 + 1 = 3 bytes.
                size += 2 + 1;
            }
            if (HasReportSpamToken) {
                // Fields 17 to 22 all have two-byte tags, hence the 2 in each of these terms.
                size += 2 + pb::CodedOutputStream.ComputeBytesSize(ReportSpamToken);
            }
            if (HasSourceServiceIdBinary) {
                size += 2 + pb::CodedOutputStream.ComputeBytesSize(SourceServiceIdBinary);
            }
            if (HasDestinationServiceIdBinary) {
                size += 2 + pb::CodedOutputStream.ComputeBytesSize(DestinationServiceIdBinary);
            }
            if (HasServerGuidBinary) {
                size += 2 + pb::CodedOutputStream.ComputeBytesSize(ServerGuidBinary);
            }
            if (HasUpdatedPniBinary) {
                size += 2 + pb::CodedOutputStream.ComputeBytesSize(UpdatedPniBinary);
            }
            if (_unknownFields != null) {
                // Unknown fields report their own encoded size, tags included.
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Envelope other) {
            // Merging from null does nothing and does not throw.
            if (other == null) {
                return;
            }
            // Only fields present in other overwrite this instance, and they do so through the
            // setters, so their presence bits are set here too. Fields absent in other keep their
            // current values.
            if (other.HasType) {
                Type = other.Type;
            }
            if (other.HasSourceServiceId) {
                // Present strings replace the current value outright; they are not concatenated.
                SourceServiceId = other.SourceServiceId;
            }
            if (other.HasSourceDeviceId) {
                SourceDeviceId = other.SourceDeviceId;
            }
            if (other.HasDestinationServiceId) {
                DestinationServiceId = other.DestinationServiceId;
            }
            if (other.HasClientTimestamp) {
                ClientTimestamp = other.ClientTimestamp;
            }
            if (other.HasContent) {
                // Present bytes replace the current value outright; they are not appended.
                Content = other.Content;
            }
            if (other.HasServerGuid) {
                ServerGuid = other.ServerGuid;
            }
            if (other.HasServerTimestamp) {
                ServerTimestamp = other.ServerTimestamp;
            }
            if (other.HasEphemeral) {
                Ephemeral = other.Ephemeral;
            }
            if (other.HasUrgent) {
                // Urgent is copied only when explicitly set in other, so merging an instance where
                // it is unset does not reset this one to true.
                Urgent = other.Urgent;
            }
            if (other.HasUpdatedPni) {
                UpdatedPni = other.UpdatedPni;
            }
            if (other.HasStory) {
                Story = other.Story;
            }
            if (other.HasReportSpamToken) {
                ReportSpamToken = other.ReportSpamToken;
            }
            if (other.HasSourceServiceIdBinary) {
                SourceServiceIdBinary = other.SourceServiceIdBinary;
            }
            if (other.HasDestinationServiceIdBinary) {
                DestinationServiceIdBinary = other.DestinationServiceIdBinary;
            }
            if (other.HasServerGuidBinary) {
                ServerGuidBinary = other.ServerGuidBinary;
            }
            if (other.HasUpdatedPniBinary) {
                UpdatedPniBinary = other.UpdatedPniBinary;
            }
            // Combines both unknown-field sets. The result can stay null when both inputs are
            // null.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Hands off to the stream, which calls back into InternalMergeFrom.
            input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop. Repeated tags are
            // read again, so the last value for a field wins.
            while ((tag = input.ReadTag()) != 0) {
                // Wire type 4 marks the end of a group. Returning here hands control back to
                // whatever started reading this message.
                if ((tag & 7) == 4) {
                  // Abort on any end group tag.
                  return;
                }
                switch(tag) {
                    default:
                        // Any tag not listed below, including a known field number with an
                        // unexpected wire type, is kept in _unknownFields rather than dropped.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8: {
                        // The raw number is cast straight to the enum, so a value not declared in
                        // Types.Type, such as 2, is still stored and marks the field present.
                        Type = (global::Belvevio.Envelope.Types.Type) input.ReadEnum();
                        break;
                    }
                    case 40: {
                        // Tag 40 is field 5 as a varint; assigning through the property sets bit
                        // 2.
                        ClientTimestamp = input.ReadUInt64();
                        break;
                    }
                    case 56: {
                        SourceDeviceId = input.ReadUInt32();
                        break;
                    }
                    case 66: {
                        // Tag 66 is field 8, length-delimited. Assigning through the property
                        // makes HasContent true, even when zero bytes are read.
                        Content = input.ReadBytes();
                        break;
                    }
                    case 74: {
                        ServerGuid = input.ReadString();
                        break;
                    }
                    case 80: {
                        ServerTimestamp = input.ReadUInt64();
                        break;
                    }
                    case 90: {
                        SourceServiceId = input.ReadString();
                        break;
                    }
                    case 96: {
                        Ephemeral = input.ReadBool();
                        break;
                    }
                    case 106: {
                        DestinationServiceId = input.ReadString();
                        break;
                    }
                    case 112: {
                        Urgent = input.ReadBool();
                        break;
                    }
                    case 122: {
                        UpdatedPni = input.ReadString();
                        break;
                    }
                    // ReadTag has already decoded the two-byte varint, so field 16 shows up here
                    // as the single value 128.
                    case 128: {
                        Story = input.ReadBool();
                        break;
                    }
                    case 138: {
                        // Tag 138 is field 17, length-delimited.
                        ReportSpamToken = input.ReadBytes();
                        break;
                    }
                    case 154: {
                        SourceServiceIdBinary = input.ReadBytes();
                        break;
                    }
                    case 162: {
                        DestinationServiceIdBinary = input.ReadBytes();
                        break;
                    }
                    case 170: {
                        ServerGuidBinary = input.ReadBytes();
                        break;
                    }
                    case 178: {
                        // Tag 178 is field 22, the highest field number this switch handles.
                        UpdatedPniBinary = input.ReadBytes();
                        break;
                    }
                }
            }
        }
    #region Nested types
    /// <summary>Container for nested types declared in the Envelope message type.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static class Types {
        /// <summary>
        /// Values are not contiguous: 2, 4 and 7 are not declared, yet the parser can still store
        /// them by cast.
        /// </summary>
        public enum Type {
            /// <summary>
            /// Zero is the value Type returns when the field is absent.
            /// </summary>
            [pbr::OriginalName("UNKNOWN")] Unknown = 0,
            /// <summary>
            /// The OriginalName attributes keep the upper-case names used in the message
            /// descriptor, which text and JSON formatting can use.
            /// </summary>
            [pbr::OriginalName("DOUBLE_RATCHET")] DoubleRatchet = 1,
            [pbr::OriginalName("PREKEY_MESSAGE")] PrekeyMessage = 3,
            [pbr::OriginalName("SERVER_DELIVERY_RECEIPT")] ServerDeliveryReceipt = 5,
            [pbr::OriginalName("UNIDENTIFIED_SENDER")] UnidentifiedSender = 6,
            [pbr::OriginalName("PLAINTEXT_CONTENT")] PlaintextContent = 8,
        }
    }
    #endregion
    }
}
