using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Belvevio;

public sealed partial class SyncMessage
{
    public static partial class Types
    {
        public sealed partial class DeleteForMe : IMessage<DeleteForMe>, IEquatable<DeleteForMe>, IDeepCloneable<DeleteForMe>, IBufferMessage
        {
            private static readonly MessageParser<DeleteForMe> _parser = new(() => new DeleteForMe());

            private static readonly FieldCodec<Types.MessageDeletes> _repeated_messageDeletes_codec =
                FieldCodec.ForMessage(10u, Types.MessageDeletes.Parser);

            private static readonly FieldCodec<Types.ConversationDelete> _repeated_conversationDeletes_codec =
                FieldCodec.ForMessage(18u, Types.ConversationDelete.Parser);

            private static readonly FieldCodec<Types.LocalOnlyConversationDelete> _repeated_localOnlyConversationDeletes_codec =
                FieldCodec.ForMessage(26u, Types.LocalOnlyConversationDelete.Parser);

            private static readonly FieldCodec<Types.AttachmentDelete> _repeated_attachmentDeletes_codec =
                FieldCodec.ForMessage(34u, Types.AttachmentDelete.Parser);

            public bool Equals(DeleteForMe? other)
            {
                if (other == null) return false;
                if (ReferenceEquals(other, this)) return true;
                if (!messageDeletes_.Equals(other.messageDeletes_)) return false;
                if (!conversationDeletes_.Equals(other.conversationDeletes_)) return false;
                if (!localOnlyConversationDeletes_.Equals(other.localOnlyConversationDeletes_)) return false;
                if (!attachmentDeletes_.Equals(other.attachmentDeletes_)) return false;
                return object.Equals(_unknownFields, other._unknownFields);
            }

            public override int GetHashCode()
            {
                var hash = 1;
                hash ^= messageDeletes_.GetHashCode();
                hash ^= conversationDeletes_.GetHashCode();
                hash ^= localOnlyConversationDeletes_.GetHashCode();
                hash ^= attachmentDeletes_.GetHashCode();
                if (_unknownFields != null)
                    hash ^= _unknownFields.GetHashCode();
                return hash;
            }

            public override string ToString()
            {
                return JsonFormatter.ToDiagnosticString(this);
            }

            public void WriteTo(CodedOutputStream output)
            {
                output.WriteRawMessage(this);
            }

            void IBufferMessage.InternalWriteTo(ref WriteContext output)
            {
                messageDeletes_.WriteTo(ref output, _repeated_messageDeletes_codec);
                conversationDeletes_.WriteTo(ref output, _repeated_conversationDeletes_codec);
                localOnlyConversationDeletes_.WriteTo(ref output, _repeated_localOnlyConversationDeletes_codec);
                attachmentDeletes_.WriteTo(ref output, _repeated_attachmentDeletes_codec);
                if (_unknownFields != null)
                    _unknownFields.WriteTo(ref output);
            }

            public int CalculateSize()
            {
                var size = 0;
                size += messageDeletes_.CalculateSize(_repeated_messageDeletes_codec);
                size += conversationDeletes_.CalculateSize(_repeated_conversationDeletes_codec);
                size += localOnlyConversationDeletes_.CalculateSize(_repeated_localOnlyConversationDeletes_codec);
                size += attachmentDeletes_.CalculateSize(_repeated_attachmentDeletes_codec);
                if (_unknownFields != null)
                    size += _unknownFields.CalculateSize();
                return size;
            }

            public void MergeFrom(DeleteForMe? other)
            {
                if (other == null) return;
                messageDeletes_.Add(other.messageDeletes_);
                conversationDeletes_.Add(other.conversationDeletes_);
                localOnlyConversationDeletes_.Add(other.localOnlyConversationDeletes_);
                attachmentDeletes_.Add(other.attachmentDeletes_);
                _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
            }

            public void MergeFrom(CodedInputStream input)
            {
                input.ReadRawMessage(this);
            }

            void IBufferMessage.InternalMergeFrom(ref ParseContext input)
            {
                uint tag;
                while ((tag = input.ReadTag()) != 0)
                {
                    if ((tag & 7) == 4) return;
                    switch (tag)
                    {
                        case 10:
                            messageDeletes_.AddEntriesFrom(ref input, _repeated_messageDeletes_codec);
                            break;
                        case 18:
                            conversationDeletes_.AddEntriesFrom(ref input, _repeated_conversationDeletes_codec);
                            break;
                        case 26:
                            localOnlyConversationDeletes_.AddEntriesFrom(ref input, _repeated_localOnlyConversationDeletes_codec);
                            break;
                        case 34:
                            attachmentDeletes_.AddEntriesFrom(ref input, _repeated_attachmentDeletes_codec);
                            break;
                        default:
                            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                            break;
                    }
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static partial class Types
            {
                [DebuggerDisplay("{ToString(),nq}")]
                public sealed class MessageDeletes : IMessage<MessageDeletes>, IEquatable<MessageDeletes>, IDeepCloneable<MessageDeletes>, IBufferMessage
                {
                    private static readonly MessageParser<MessageDeletes> _parser = new(() => new MessageDeletes());

                    private static readonly FieldCodec<AddressableMessage> _repeated_messages_codec =
                        FieldCodec.ForMessage(18u, AddressableMessage.Parser);

                    public const int ConversationFieldNumber = 1;

                    public const int MessagesFieldNumber = 2;

                    private UnknownFieldSet? _unknownFields;

                    private ConversationIdentifier? conversation_;

                    private readonly RepeatedField<AddressableMessage> messages_ = new();

                    public static MessageParser<MessageDeletes> Parser => _parser;

                    public static MessageDescriptor Descriptor => DeleteForMe.Descriptor.NestedTypes[0];

                    MessageDescriptor IMessage.Descriptor => Descriptor;

                    public MessageDeletes()
                    {
                    }

                    public MessageDeletes(MessageDeletes other) : this()
                    {
                        conversation_ = other.conversation_?.Clone();
                        messages_ = other.messages_.Clone();
                        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
                    }

                    public MessageDeletes Clone()
                    {
                        return new MessageDeletes(this);
                    }

                    public ConversationIdentifier? Conversation
                    {
                        get => conversation_;
                        set => conversation_ = value;
                    }

                    public RepeatedField<AddressableMessage> Messages => messages_;

                    public override bool Equals(object? other)
                    {
                        return Equals(other as MessageDeletes);
                    }

                    public bool Equals(MessageDeletes? other)
                    {
                        if (other == null) return false;
                        if (ReferenceEquals(other, this)) return true;
                        if (!object.Equals(Conversation, other.Conversation)) return false;
                        if (!messages_.Equals(other.messages_)) return false;
                        return object.Equals(_unknownFields, other._unknownFields);
                    }

                    public override int GetHashCode()
                    {
                        var hash = 1;
                        if (conversation_ != null)
                            hash ^= Conversation!.GetHashCode();
                        hash ^= messages_.GetHashCode();
                        if (_unknownFields != null)
                            hash ^= _unknownFields.GetHashCode();
                        return hash;
                    }

                    public override string ToString()
                    {
                        return JsonFormatter.ToDiagnosticString(this);
                    }

                    public void WriteTo(CodedOutputStream output)
                    {
                        output.WriteRawMessage(this);
                    }

                    void IBufferMessage.InternalWriteTo(ref WriteContext output)
                    {
                        if (conversation_ != null)
                        {
                            output.WriteRawTag(10);
                            output.WriteMessage(Conversation);
                        }

                        messages_.WriteTo(ref output, _repeated_messages_codec);
                        if (_unknownFields != null)
                            _unknownFields.WriteTo(ref output);
                    }

                    public int CalculateSize()
                    {
                        var size = 0;
                        if (conversation_ != null)
                            size += 1 + CodedOutputStream.ComputeMessageSize(Conversation);
                        size += messages_.CalculateSize(_repeated_messages_codec);
                        if (_unknownFields != null)
                            size += _unknownFields.CalculateSize();
                        return size;
                    }

                    public void MergeFrom(MessageDeletes? other)
                    {
                        if (other == null) return;
                        if (other.conversation_ != null)
                        {
                            if (conversation_ == null)
                                Conversation = new ConversationIdentifier();
                            Conversation!.MergeFrom(other.Conversation);
                        }

                        messages_.Add(other.messages_);
                        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                    }

                    public void MergeFrom(CodedInputStream input)
                    {
                        input.ReadRawMessage(this);
                    }

                    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
                    {
                        uint tag;
                        while ((tag = input.ReadTag()) != 0)
                        {
                            if ((tag & 7) == 4) return;
                            switch (tag)
                            {
                                case 10:
                                    if (conversation_ == null)
                                        Conversation = new ConversationIdentifier();
                                    input.ReadMessage(Conversation);
                                    break;
                                case 18:
                                    messages_.AddEntriesFrom(ref input, _repeated_messages_codec);
                                    break;
                                default:
                                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                                    break;
                            }
                        }
                    }
                }

                [DebuggerDisplay("{ToString(),nq}")]
                public sealed partial class AttachmentDelete : IMessage<AttachmentDelete>, IEquatable<AttachmentDelete>, IDeepCloneable<AttachmentDelete>, IBufferMessage
                {
                    public const int ConversationFieldNumber = 1;

                    public const int TargetMessageFieldNumber = 2;

                    public const int ClientUuidFieldNumber = 3;

                    public const int FallbackDigestFieldNumber = 4;

                    public const int FallbackPlaintextHashFieldNumber = 5;

                    private UnknownFieldSet? _unknownFields;

                    private ConversationIdentifier? conversation_;

                    private AddressableMessage? targetMessage_;

                    private ByteString? clientUuid_;

                    private ByteString? fallbackDigest_;

                    private ByteString? fallbackPlaintextHash_;

                    public static MessageParser<AttachmentDelete> Parser => _parser;

                    public static MessageDescriptor Descriptor => DeleteForMe.Descriptor.NestedTypes[1];

                    MessageDescriptor IMessage.Descriptor => Descriptor;

                    public AttachmentDelete()
                    {
                    }

                    public AttachmentDelete(AttachmentDelete other) : this()
                    {
                        conversation_ = other.conversation_?.Clone();
                        targetMessage_ = other.targetMessage_?.Clone();
                        clientUuid_ = other.clientUuid_;
                        fallbackDigest_ = other.fallbackDigest_;
                        fallbackPlaintextHash_ = other.fallbackPlaintextHash_;
                        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
                    }

                    public AttachmentDelete Clone()
                    {
                        return new AttachmentDelete(this);
                    }

                    public ConversationIdentifier? Conversation
                    {
                        get => conversation_;
                        set => conversation_ = value;
                    }

                    public AddressableMessage? TargetMessage
                    {
                        get => targetMessage_;
                        set => targetMessage_ = value;
                    }

                    public ByteString ClientUuid
                    {
                        get => clientUuid_ ?? ClientUuidDefaultValue;
                        set => clientUuid_ = ProtoPreconditions.CheckNotNull(value, "value");
                    }

                    public bool HasClientUuid => clientUuid_ != null;

                    public void ClearClientUuid()
                    {
                        clientUuid_ = null;
                    }

                    public ByteString FallbackDigest
                    {
                        get => fallbackDigest_ ?? FallbackDigestDefaultValue;
                        set => fallbackDigest_ = ProtoPreconditions.CheckNotNull(value, "value");
                    }

                    public bool HasFallbackDigest => fallbackDigest_ != null;

                    public void ClearFallbackDigest()
                    {
                        fallbackDigest_ = null;
                    }

                    public ByteString FallbackPlaintextHash
                    {
                        get => fallbackPlaintextHash_ ?? FallbackPlaintextHashDefaultValue;
                        set => fallbackPlaintextHash_ = ProtoPreconditions.CheckNotNull(value, "value");
                    }

                    public bool HasFallbackPlaintextHash => fallbackPlaintextHash_ != null;

                    public void ClearFallbackPlaintextHash()
                    {
                        fallbackPlaintextHash_ = null;
                    }

                    public override bool Equals(object? other)
                    {
                        return Equals(other as AttachmentDelete);
                    }

                    public bool Equals(AttachmentDelete? other)
                    {
                        if (other == null) return false;
                        if (ReferenceEquals(other, this)) return true;
                        if (!object.Equals(Conversation, other.Conversation)) return false;
                        if (!object.Equals(TargetMessage, other.TargetMessage)) return false;
                        if (ClientUuid != other.ClientUuid) return false;
                        if (FallbackDigest != other.FallbackDigest) return false;
                        if (FallbackPlaintextHash != other.FallbackPlaintextHash) return false;
                        return object.Equals(_unknownFields, other._unknownFields);
                    }

                    public override int GetHashCode()
                    {
                        var hash = 1;
                        if (conversation_ != null)
                            hash ^= Conversation!.GetHashCode();
                        if (targetMessage_ != null)
                            hash ^= TargetMessage!.GetHashCode();
                        if (HasClientUuid)
                            hash ^= ClientUuid.GetHashCode();
                        if (HasFallbackDigest)
                            hash ^= FallbackDigest.GetHashCode();
                        if (HasFallbackPlaintextHash)
                            hash ^= FallbackPlaintextHash.GetHashCode();
                        if (_unknownFields != null)
                            hash ^= _unknownFields.GetHashCode();
                        return hash;
                    }

                    public override string ToString()
                    {
                        return JsonFormatter.ToDiagnosticString(this);
                    }

                    public void WriteTo(CodedOutputStream output)
                    {
                        output.WriteRawMessage(this);
                    }

                    void IBufferMessage.InternalWriteTo(ref WriteContext output)
                    {
                        if (conversation_ != null)
                        {
                            output.WriteRawTag(10);
                            output.WriteMessage(Conversation);
                        }

                        if (targetMessage_ != null)
                        {
                            output.WriteRawTag(18);
                            output.WriteMessage(TargetMessage);
                        }

                        if (HasClientUuid)
                        {
                            output.WriteRawTag(26);
                            output.WriteBytes(ClientUuid);
                        }

                        if (HasFallbackDigest)
                        {
                            output.WriteRawTag(34);
                            output.WriteBytes(FallbackDigest);
                        }

                        if (HasFallbackPlaintextHash)
                        {
                            output.WriteRawTag(42);
                            output.WriteBytes(FallbackPlaintextHash);
                        }

                        if (_unknownFields != null)
                            _unknownFields.WriteTo(ref output);
                    }

                    public int CalculateSize()
                    {
                        var size = 0;
                        if (conversation_ != null)
                            size += 1 + CodedOutputStream.ComputeMessageSize(Conversation);
                        if (targetMessage_ != null)
                            size += 1 + CodedOutputStream.ComputeMessageSize(TargetMessage);
                        if (HasClientUuid)
                            size += 1 + CodedOutputStream.ComputeBytesSize(ClientUuid);
                        if (HasFallbackDigest)
                            size += 1 + CodedOutputStream.ComputeBytesSize(FallbackDigest);
                        if (HasFallbackPlaintextHash)
                            size += 1 + CodedOutputStream.ComputeBytesSize(FallbackPlaintextHash);
                        if (_unknownFields != null)
                            size += _unknownFields.CalculateSize();
                        return size;
                    }

                    public void MergeFrom(AttachmentDelete? other)
                    {
                        if (other == null) return;
                        if (other.conversation_ != null)
                        {
                            if (conversation_ == null)
                                Conversation = new ConversationIdentifier();
                            Conversation!.MergeFrom(other.Conversation);
                        }

                        if (other.targetMessage_ != null)
                        {
                            if (targetMessage_ == null)
                                TargetMessage = new AddressableMessage();
                            TargetMessage!.MergeFrom(other.TargetMessage);
                        }

                        if (other.HasClientUuid)
                            ClientUuid = other.ClientUuid;
                        if (other.HasFallbackDigest)
                            FallbackDigest = other.FallbackDigest;
                        if (other.HasFallbackPlaintextHash)
                            FallbackPlaintextHash = other.FallbackPlaintextHash;
                        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                    }

                    public void MergeFrom(CodedInputStream input)
                    {
                        input.ReadRawMessage(this);
                    }
                }
            }
        }
    }
}
