using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Belvevio
{
    public sealed partial class SyncMessage
    {
        public static partial class Types
        {
            public sealed partial class OutgoingPayment
            {
                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                void IBufferMessage.InternalWriteTo(ref WriteContext output)
                {
                    if (HasRecipientServiceId)
                    {
                        output.WriteRawTag(10);
                        output.WriteString(RecipientServiceId);
                    }
                    if (HasNote)
                    {
                        output.WriteRawTag(18);
                        output.WriteString(Note);
                    }
                    if (attachmentIdentifierCase_ == AttachmentIdentifierOneofCase.MobileCoin)
                    {
                        output.WriteRawTag(26);
                        output.WriteMessage(MobileCoin);
                    }
                    if (_unknownFields != null)
                    {
                        _unknownFields.WriteTo(ref output);
                    }
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public int CalculateSize()
                {
                    int size = 0;
                    if (HasRecipientServiceId)
                    {
                        size += 1 + CodedOutputStream.ComputeStringSize(RecipientServiceId);
                    }
                    if (HasNote)
                    {
                        size += 1 + CodedOutputStream.ComputeStringSize(Note);
                    }
                    if (attachmentIdentifierCase_ == AttachmentIdentifierOneofCase.MobileCoin)
                    {
                        size += 1 + CodedOutputStream.ComputeMessageSize(MobileCoin);
                    }
                    if (_unknownFields != null)
                    {
                        size += _unknownFields.CalculateSize();
                    }
                    return size;
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public void MergeFrom(OutgoingPayment other)
                {
                    if (other == null)
                    {
                        return;
                    }
                    if (other.HasRecipientServiceId)
                    {
                        RecipientServiceId = other.RecipientServiceId;
                    }
                    if (other.HasNote)
                    {
                        Note = other.Note;
                    }
                    if (other.AttachmentIdentifierCase == AttachmentIdentifierOneofCase.MobileCoin)
                    {
                        if (MobileCoin == null)
                        {
                            MobileCoin = new Types.MobileCoin();
                        }
                        MobileCoin.MergeFrom(other.MobileCoin);
                    }
                    _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public void MergeFrom(CodedInputStream input)
                {
                    input.ReadRawMessage(this);
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                void IBufferMessage.InternalMergeFrom(ref ParseContext input)
                {
                    uint tag;
                    while ((tag = input.ReadTag()) != 0)
                    {
                        if ((tag & 7) == 4)
                        {
                            return;
                        }
                        switch (tag)
                        {
                            default:
                                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                                break;
                            case 10:
                                RecipientServiceId = input.ReadString();
                                break;
                            case 18:
                                Note = input.ReadString();
                                break;
                            case 26:
                                {
                                    Types.MobileCoin subBuilder = new Types.MobileCoin();
                                    if (attachmentIdentifierCase_ == AttachmentIdentifierOneofCase.MobileCoin)
                                    {
                                        subBuilder.MergeFrom(MobileCoin);
                                    }
                                    input.ReadMessage(subBuilder);
                                    MobileCoin = subBuilder;
                                    break;
                                }
                        }
                    }
                }

                private static readonly MessageParser<OutgoingPayment> _parser = new MessageParser<OutgoingPayment>(() => new OutgoingPayment());
                private static readonly string RecipientServiceIdDefaultValue = "";
                private static readonly string NoteDefaultValue = "";

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public static class Types
                {
                    [DebuggerDisplay("{ToString(),nq}")]
                    public sealed class MobileCoin : IMessage<MobileCoin>, IMessage, IEquatable<MobileCoin>, IDeepCloneable<MobileCoin>, IBufferMessage
                    {
                        private UnknownFieldSet _unknownFields;
                        private int _hasBits0;

                        public const int RecipientAddressFieldNumber = 1;
                        private ByteString recipientAddress_;
                        public const int AmountPicoMobFieldNumber = 2;
                        private ulong amountPicoMob_;
                        public const int FeePicoMobFieldNumber = 3;
                        private ulong feePicoMob_;
                        public const int ReceiptFieldNumber = 4;
                        private ByteString receipt_;
                        public const int LedgerBlockTimestampFieldNumber = 5;
                        private ulong ledgerBlockTimestamp_;
                        public const int LedgerBlockIndexFieldNumber = 6;
                        private ulong ledgerBlockIndex_;
                        public const int SpentKeyImagesFieldNumber = 7;
                        public const int OutputPublicKeysFieldNumber = 8;

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public static MessageParser<MobileCoin> Parser
                        {
                            get { return _parser; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public static MessageDescriptor Descriptor
                        {
                            get { return OutgoingPayment.Descriptor.NestedTypes[0]; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        MessageDescriptor IMessage.Descriptor
                        {
                            get { return Descriptor; }
                        }

                        private readonly RepeatedField<ByteString> spentKeyImages_ = new RepeatedField<ByteString>();
                        private readonly RepeatedField<ByteString> outputPublicKeys_ = new RepeatedField<ByteString>();

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public MobileCoin()
                        {
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public MobileCoin(MobileCoin other) : this()
                        {
                            _hasBits0 = other._hasBits0;
                            recipientAddress_ = other.recipientAddress_;
                            amountPicoMob_ = other.amountPicoMob_;
                            feePicoMob_ = other.feePicoMob_;
                            receipt_ = other.receipt_;
                            ledgerBlockTimestamp_ = other.ledgerBlockTimestamp_;
                            ledgerBlockIndex_ = other.ledgerBlockIndex_;
                            spentKeyImages_ = other.spentKeyImages_.Clone();
                            outputPublicKeys_ = other.outputPublicKeys_.Clone();
                            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public MobileCoin Clone()
                        {
                            return new MobileCoin(this);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public ByteString RecipientAddress
                        {
                            get { return recipientAddress_ ?? RecipientAddressDefaultValue; }
                            set { recipientAddress_ = ProtoPreconditions.CheckNotNull(value, "value"); }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public bool HasRecipientAddress
                        {
                            get { return recipientAddress_ != null; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void ClearRecipientAddress()
                        {
                            recipientAddress_ = null;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public ulong AmountPicoMob
                        {
                            get
                            {
                                if ((_hasBits0 & 1) != 0) { return amountPicoMob_; }
                                return AmountPicoMobDefaultValue;
                            }
                            set
                            {
                                _hasBits0 |= 1;
                                amountPicoMob_ = value;
                            }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public bool HasAmountPicoMob
                        {
                            get { return (_hasBits0 & 1) != 0; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void ClearAmountPicoMob()
                        {
                            _hasBits0 &= ~1;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public ulong FeePicoMob
                        {
                            get
                            {
                                if ((_hasBits0 & 2) != 0) { return feePicoMob_; }
                                return FeePicoMobDefaultValue;
                            }
                            set
                            {
                                _hasBits0 |= 2;
                                feePicoMob_ = value;
                            }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public bool HasFeePicoMob
                        {
                            get { return (_hasBits0 & 2) != 0; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void ClearFeePicoMob()
                        {
                            _hasBits0 &= ~2;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public ByteString Receipt
                        {
                            get { return receipt_ ?? ReceiptDefaultValue; }
                            set { receipt_ = ProtoPreconditions.CheckNotNull(value, "value"); }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public bool HasReceipt
                        {
                            get { return receipt_ != null; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void ClearReceipt()
                        {
                            receipt_ = null;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public ulong LedgerBlockTimestamp
                        {
                            get
                            {
                                if ((_hasBits0 & 4) != 0) { return ledgerBlockTimestamp_; }
                                return LedgerBlockTimestampDefaultValue;
                            }
                            set
                            {
                                _hasBits0 |= 4;
                                ledgerBlockTimestamp_ = value;
                            }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public bool HasLedgerBlockTimestamp
                        {
                            get { return (_hasBits0 & 4) != 0; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void ClearLedgerBlockTimestamp()
                        {
                            _hasBits0 &= ~4;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public ulong LedgerBlockIndex
                        {
                            get
                            {
                                if ((_hasBits0 & 8) != 0) { return ledgerBlockIndex_; }
                                return LedgerBlockIndexDefaultValue;
                            }
                            set
                            {
                                _hasBits0 |= 8;
                                ledgerBlockIndex_ = value;
                            }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public bool HasLedgerBlockIndex
                        {
                            get { return (_hasBits0 & 8) != 0; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void ClearLedgerBlockIndex()
                        {
                            _hasBits0 &= ~8;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public RepeatedField<ByteString> SpentKeyImages
                        {
                            get { return spentKeyImages_; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public RepeatedField<ByteString> OutputPublicKeys
                        {
                            get { return outputPublicKeys_; }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public override bool Equals(object other)
                        {
                            return Equals(other as MobileCoin);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public bool Equals(MobileCoin other)
                        {
                            if (ReferenceEquals(other, null)) { return false; }
                            if (ReferenceEquals(other, this)) { return true; }
                            if (RecipientAddress != other.RecipientAddress) { return false; }
                            if (AmountPicoMob != other.AmountPicoMob) { return false; }
                            if (FeePicoMob != other.FeePicoMob) { return false; }
                            if (Receipt != other.Receipt) { return false; }
                            if (LedgerBlockTimestamp != other.LedgerBlockTimestamp) { return false; }
                            if (LedgerBlockIndex != other.LedgerBlockIndex) { return false; }
                            if (!spentKeyImages_.Equals(other.spentKeyImages_)) { return false; }
                            if (!outputPublicKeys_.Equals(other.outputPublicKeys_)) { return false; }
                            return Equals(_unknownFields, other._unknownFields);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public override int GetHashCode()
                        {
                            int hash = 1;
                            if (HasRecipientAddress) { hash ^= RecipientAddress.GetHashCode(); }
                            if (HasAmountPicoMob) { hash ^= AmountPicoMob.GetHashCode(); }
                            if (HasFeePicoMob) { hash ^= FeePicoMob.GetHashCode(); }
                            if (HasReceipt) { hash ^= Receipt.GetHashCode(); }
                            if (HasLedgerBlockTimestamp) { hash ^= LedgerBlockTimestamp.GetHashCode(); }
                            if (HasLedgerBlockIndex) { hash ^= LedgerBlockIndex.GetHashCode(); }
                            hash ^= spentKeyImages_.GetHashCode();
                            hash ^= outputPublicKeys_.GetHashCode();
                            if (_unknownFields != null)
                            {
                                hash ^= _unknownFields.GetHashCode();
                            }
                            return hash;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public override string ToString()
                        {
                            return JsonFormatter.ToDiagnosticString(this);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void WriteTo(CodedOutputStream output)
                        {
                            output.WriteRawMessage(this);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        void IBufferMessage.InternalWriteTo(ref WriteContext output)
                        {
                            if (HasRecipientAddress)
                            {
                                output.WriteRawTag(10);
                                output.WriteBytes(RecipientAddress);
                            }
                            if (HasAmountPicoMob)
                            {
                                output.WriteRawTag(16);
                                output.WriteUInt64(AmountPicoMob);
                            }
                            if (HasFeePicoMob)
                            {
                                output.WriteRawTag(24);
                                output.WriteUInt64(FeePicoMob);
                            }
                            if (HasReceipt)
                            {
                                output.WriteRawTag(34);
                                output.WriteBytes(Receipt);
                            }
                            if (HasLedgerBlockTimestamp)
                            {
                                output.WriteRawTag(40);
                                output.WriteUInt64(LedgerBlockTimestamp);
                            }
                            if (HasLedgerBlockIndex)
                            {
                                output.WriteRawTag(48);
                                output.WriteUInt64(LedgerBlockIndex);
                            }
                            spentKeyImages_.WriteTo(ref output, _repeated_spentKeyImages_codec);
                            outputPublicKeys_.WriteTo(ref output, _repeated_outputPublicKeys_codec);
                            if (_unknownFields != null)
                            {
                                _unknownFields.WriteTo(ref output);
                            }
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public int CalculateSize()
                        {
                            int size = 0;
                            if (HasRecipientAddress)
                            {
                                size += 1 + CodedOutputStream.ComputeBytesSize(RecipientAddress);
                            }
                            if (HasAmountPicoMob)
                            {
                                size += 1 + CodedOutputStream.ComputeUInt64Size(AmountPicoMob);
                            }
                            if (HasFeePicoMob)
                            {
                                size += 1 + CodedOutputStream.ComputeUInt64Size(FeePicoMob);
                            }
                            if (HasReceipt)
                            {
                                size += 1 + CodedOutputStream.ComputeBytesSize(Receipt);
                            }
                            if (HasLedgerBlockTimestamp)
                            {
                                size += 1 + CodedOutputStream.ComputeUInt64Size(LedgerBlockTimestamp);
                            }
                            if (HasLedgerBlockIndex)
                            {
                                size += 1 + CodedOutputStream.ComputeUInt64Size(LedgerBlockIndex);
                            }
                            size += spentKeyImages_.CalculateSize(_repeated_spentKeyImages_codec);
                            size += outputPublicKeys_.CalculateSize(_repeated_outputPublicKeys_codec);
                            if (_unknownFields != null)
                            {
                                size += _unknownFields.CalculateSize();
                            }
                            return size;
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void MergeFrom(MobileCoin other)
                        {
                            if (other == null)
                            {
                                return;
                            }
                            if (other.HasRecipientAddress)
                            {
                                RecipientAddress = other.RecipientAddress;
                            }
                            if (other.HasAmountPicoMob)
                            {
                                AmountPicoMob = other.AmountPicoMob;
                            }
                            if (other.HasFeePicoMob)
                            {
                                FeePicoMob = other.FeePicoMob;
                            }
                            if (other.HasReceipt)
                            {
                                Receipt = other.Receipt;
                            }
                            if (other.HasLedgerBlockTimestamp)
                            {
                                LedgerBlockTimestamp = other.LedgerBlockTimestamp;
                            }
                            if (other.HasLedgerBlockIndex)
                            {
                                LedgerBlockIndex = other.LedgerBlockIndex;
                            }
                            spentKeyImages_.Add(other.spentKeyImages_);
                            outputPublicKeys_.Add(other.outputPublicKeys_);
                            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        public void MergeFrom(CodedInputStream input)
                        {
                            input.ReadRawMessage(this);
                        }

                        [DebuggerNonUserCode]
                        [GeneratedCode("protoc", null)]
                        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
                        {
                            uint tag;
                            while ((tag = input.ReadTag()) != 0)
                            {
                                if ((tag & 7) == 4)
                                {
                                    return;
                                }
                                switch (tag)
                                {
                                    default:
                                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                                        break;
                                    case 10:
                                        RecipientAddress = input.ReadBytes();
                                        break;
                                    case 16:
                                        AmountPicoMob = input.ReadUInt64();
                                        break;
                                    case 24:
                                        FeePicoMob = input.ReadUInt64();
                                        break;
                                    case 34:
                                        Receipt = input.ReadBytes();
                                        break;
                                    case 40:
                                        LedgerBlockTimestamp = input.ReadUInt64();
                                        break;
                                    case 48:
                                        LedgerBlockIndex = input.ReadUInt64();
                                        break;
                                    case 58:
                                        spentKeyImages_.AddEntriesFrom(ref input, _repeated_spentKeyImages_codec);
                                        break;
                                    case 66:
                                        outputPublicKeys_.AddEntriesFrom(ref input, _repeated_outputPublicKeys_codec);
                                        break;
                                }
                            }
                        }

                        private static readonly MessageParser<MobileCoin> _parser = new MessageParser<MobileCoin>(() => new MobileCoin());
                        private static readonly ByteString RecipientAddressDefaultValue = ByteString.Empty;
                        private static readonly ulong AmountPicoMobDefaultValue = 0UL;
                        private static readonly ulong FeePicoMobDefaultValue = 0UL;
                        private static readonly ByteString ReceiptDefaultValue = ByteString.Empty;
                        private static readonly ulong LedgerBlockTimestampDefaultValue = 0UL;
                        private static readonly ulong LedgerBlockIndexDefaultValue = 0UL;
                        private static readonly FieldCodec<ByteString> _repeated_spentKeyImages_codec = FieldCodec.ForBytes(58);
                        private static readonly FieldCodec<ByteString> _repeated_outputPublicKeys_codec = FieldCodec.ForBytes(66);
                    }
                }

                public enum AttachmentIdentifierOneofCase
                {
                    None = 0,
                    MobileCoin = 3,
                }
            }

            [DebuggerDisplay("{ToString(),nq}")]
            public sealed partial class PniChangeNumber : IMessage<PniChangeNumber>, IMessage, IEquatable<PniChangeNumber>, IDeepCloneable<PniChangeNumber>, IBufferMessage
            {
                private UnknownFieldSet _unknownFields;
                private int _hasBits0;

                public const int IdentityKeyPairFieldNumber = 1;
                private ByteString identityKeyPair_;
                public const int SignedPreKeyFieldNumber = 2;
                private ByteString signedPreKey_;
                public const int LastResortKyberPreKeyFieldNumber = 5;
                private ByteString lastResortKyberPreKey_;
                public const int RegistrationIdFieldNumber = 3;
                private uint registrationId_;
                public const int NewE164FieldNumber = 4;
                private string newE164_;

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public static MessageParser<PniChangeNumber> Parser
                {
                    get { return _parser; }
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public static MessageDescriptor Descriptor
                {
                    get { return SyncMessage.Descriptor.NestedTypes[MessageRequestResponseFieldNumber]; }
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                MessageDescriptor IMessage.Descriptor
                {
                    get { return Descriptor; }
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public PniChangeNumber()
                {
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public PniChangeNumber(PniChangeNumber other) : this()
                {
                    _hasBits0 = other._hasBits0;
                    identityKeyPair_ = other.identityKeyPair_;
                    signedPreKey_ = other.signedPreKey_;
                    lastResortKyberPreKey_ = other.lastResortKyberPreKey_;
                    registrationId_ = other.registrationId_;
                    newE164_ = other.newE164_;
                    _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public PniChangeNumber Clone()
                {
                    return new PniChangeNumber(this);
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public ByteString IdentityKeyPair
                {
                    get { return identityKeyPair_ ?? IdentityKeyPairDefaultValue; }
                    set { identityKeyPair_ = ProtoPreconditions.CheckNotNull(value, "value"); }
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public bool HasIdentityKeyPair
                {
                    get { return identityKeyPair_ != null; }
                }

                [DebuggerNonUserCode]
                [GeneratedCode("protoc", null)]
                public void ClearIdentityKeyPair()
                {
                    identityKeyPair_ = null;
                }
            }
        }
    }
}
