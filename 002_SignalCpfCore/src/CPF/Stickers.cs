using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Belvevio;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class StickerPackManifest : IMessage<StickerPackManifest>, IBufferMessage
{
    private static readonly MessageParser<StickerPackManifest> _parser =
        new MessageParser<StickerPackManifest>(() => new StickerPackManifest());

    private UnknownFieldSet _unknownFields;
    private int _hasBits0;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<StickerPackManifest> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => StickersReflection.Descriptor.MessageTypes[0];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public StickerPackManifest()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public StickerPackManifest(StickerPackManifest other) : this()
    {
        _hasBits0 = other._hasBits0;
        title_ = other.title_;
        author_ = other.author_;
        cover_ = other.cover_;
        stickers_ = other.stickers_.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public StickerPackManifest Clone() => new StickerPackManifest(this);

    public const int TitleFieldNumber = 1;
    private static readonly string TitleDefaultValue = "";
    private string title_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Title
    {
        get => title_ ?? TitleDefaultValue;
        set => title_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasTitle => title_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearTitle()
    {
        title_ = null;
    }

    public const int AuthorFieldNumber = 2;
    private static readonly string AuthorDefaultValue = "";
    private string author_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Author
    {
        get => author_ ?? AuthorDefaultValue;
        set => author_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasAuthor => author_ != null;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearAuthor()
    {
        author_ = null;
    }

    public const int CoverFieldNumber = 3;
    private static readonly uint CoverDefaultValue = 0;
    private uint cover_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint Cover
    {
        get => (_hasBits0 & 1) != 0 ? cover_ : CoverDefaultValue;
        set
        {
            _hasBits0 |= 1;
            cover_ = value;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasCover => (_hasBits0 & 1) != 0;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearCover()
    {
        _hasBits0 &= ~1;
    }

    public const int StickersFieldNumber = 4;
    private static readonly FieldCodec<Types.Sticker> _repeated_stickers_codec =
        FieldCodec.ForMessage(34, Types.Sticker.Parser);
    private readonly RepeatedField<Types.Sticker> stickers_ = new RepeatedField<Types.Sticker>();

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public RepeatedField<Types.Sticker> Stickers => stickers_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as StickerPackManifest);

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(StickerPackManifest other)
    {
        if (ReferenceEquals(other, null)) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Title != other.Title) return false;
        if (Author != other.Author) return false;
        if (Cover != other.Cover) return false;
        if (!stickers_.Equals(other.stickers_)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (HasTitle) hash ^= Title.GetHashCode();
        if (HasAuthor) hash ^= Author.GetHashCode();
        if (HasCover) hash ^= Cover.GetHashCode();
        hash ^= stickers_.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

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
        if (HasTitle)
        {
            output.WriteRawTag(10);
            output.WriteString(Title);
        }
        if (HasAuthor)
        {
            output.WriteRawTag(18);
            output.WriteString(Author);
        }
        if (HasCover)
        {
            output.WriteRawTag(24);
            output.WriteUInt32(Cover);
        }
        stickers_.WriteTo(ref output, _repeated_stickers_codec);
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
        if (HasTitle) size += 1 + CodedOutputStream.ComputeStringSize(Title);
        if (HasAuthor) size += 1 + CodedOutputStream.ComputeStringSize(Author);
        if (HasCover) size += 1 + CodedOutputStream.ComputeUInt32Size(Cover);
        size += stickers_.CalculateSize(_repeated_stickers_codec);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(StickerPackManifest other)
    {
        if (other == null) return;
        if (other.HasTitle) Title = other.Title;
        if (other.HasAuthor) Author = other.Author;
        if (other.HasCover) Cover = other.Cover;
        stickers_.Add(other.stickers_);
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
                    Title = input.ReadString();
                    break;
                case 18:
                    Author = input.ReadString();
                    break;
                case 24:
                    Cover = input.ReadUInt32();
                    break;
                case 34:
                    stickers_.AddEntriesFrom(ref input, _repeated_stickers_codec);
                    break;
            }
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static class Types
    {
        [DebuggerDisplay("{ToString(),nq}")]
        public sealed class Sticker : IMessage<Sticker>, IBufferMessage
        {
            private static readonly MessageParser<Sticker> _parser =
                new MessageParser<Sticker>(() => new Sticker());

            private UnknownFieldSet _unknownFields;
            private int _hasBits0;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageParser<Sticker> Parser => _parser;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public static MessageDescriptor Descriptor => StickerPackManifest.Descriptor.NestedTypes[0];

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            MessageDescriptor IMessage.Descriptor => Descriptor;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public Sticker()
            {
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public Sticker(Sticker other) : this()
            {
                _hasBits0 = other._hasBits0;
                id_ = other.id_;
                emoji_ = other.emoji_;
                contentType_ = other.contentType_;
                _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public Sticker Clone() => new Sticker(this);

            public const int IdFieldNumber = 1;
            private static readonly uint IdDefaultValue = 0;
            private uint id_;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public uint Id
            {
                get => (_hasBits0 & 1) != 0 ? id_ : IdDefaultValue;
                set
                {
                    _hasBits0 |= 1;
                    id_ = value;
                }
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasId => (_hasBits0 & 1) != 0;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearId()
            {
                _hasBits0 &= ~1;
            }

            public const int EmojiFieldNumber = 2;
            private static readonly string EmojiDefaultValue = "";
            private string emoji_;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public string Emoji
            {
                get => emoji_ ?? EmojiDefaultValue;
                set => emoji_ = ProtoPreconditions.CheckNotNull(value, "value");
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasEmoji => emoji_ != null;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearEmoji()
            {
                emoji_ = null;
            }

            public const int ContentTypeFieldNumber = 3;
            private static readonly string ContentTypeDefaultValue = "";
            private string contentType_;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public string ContentType
            {
                get => contentType_ ?? ContentTypeDefaultValue;
                set => contentType_ = ProtoPreconditions.CheckNotNull(value, "value");
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool HasContentType => contentType_ != null;

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void ClearContentType()
            {
                contentType_ = null;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override bool Equals(object other) => Equals(other as Sticker);

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public bool Equals(Sticker other)
            {
                if (ReferenceEquals(other, null)) return false;
                if (ReferenceEquals(other, this)) return true;
                if (Id != other.Id) return false;
                if (Emoji != other.Emoji) return false;
                if (ContentType != other.ContentType) return false;
                return Equals(_unknownFields, other._unknownFields);
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override int GetHashCode()
            {
                int hash = 1;
                if (HasId) hash ^= Id.GetHashCode();
                if (HasEmoji) hash ^= Emoji.GetHashCode();
                if (HasContentType) hash ^= ContentType.GetHashCode();
                if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
                return hash;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public override string ToString() => JsonFormatter.ToDiagnosticString(this);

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
                if (HasId)
                {
                    output.WriteRawTag(8);
                    output.WriteUInt32(Id);
                }
                if (HasEmoji)
                {
                    output.WriteRawTag(18);
                    output.WriteString(Emoji);
                }
                if (HasContentType)
                {
                    output.WriteRawTag(26);
                    output.WriteString(ContentType);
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
                if (HasId) size += 1 + CodedOutputStream.ComputeUInt32Size(Id);
                if (HasEmoji) size += 1 + CodedOutputStream.ComputeStringSize(Emoji);
                if (HasContentType) size += 1 + CodedOutputStream.ComputeStringSize(ContentType);
                if (_unknownFields != null) size += _unknownFields.CalculateSize();
                return size;
            }

            [DebuggerNonUserCode]
            [GeneratedCode("protoc", null)]
            public void MergeFrom(Sticker other)
            {
                if (other == null) return;
                if (other.HasId) Id = other.Id;
                if (other.HasEmoji) Emoji = other.Emoji;
                if (other.HasContentType) ContentType = other.ContentType;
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
                        case 8:
                            Id = input.ReadUInt32();
                            break;
                        case 18:
                            Emoji = input.ReadString();
                            break;
                        case 26:
                            ContentType = input.ReadString();
                            break;
                    }
                }
            }
        }
    }
}
