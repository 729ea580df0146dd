// StickersReflection：protoc 由 Proto/Stickers.proto 生成的描述符部分（消息类是 CPF/Stickers.cs 手写的那份，
// 所以 Stickers.proto 不进构建生成；改 Stickers.proto 时用 Grpc.Tools 带的 protoc 重新生成这一段）。
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Belvevio {

  /// <summary>Holder for reflection information generated from Stickers.proto</summary>
  public static partial class StickersReflection {

    #region Descriptor
    /// <summary>File descriptor for Stickers.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Set once by the static constructor, so the first read of the class builds the descriptor.
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static StickersReflection() {
      // Base64 form of the serialized descriptor for Stickers.proto, decoded once here.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg5TdGlja2Vycy5wcm90bxINc2lnbmFsc2VydmljZSK8AQoTU3RpY2tlclBh",
            "Y2tNYW5pZmVzdBINCgV0aXRsZRgBIAEoCRIOCgZhdXRob3IYAiABKAkSDQoF",
            "Y292ZXIYAyABKA0SPAoIc3RpY2tlcnMYBCADKAsyKi5zaWduYWxzZXJ2aWNl",
            "LlN0aWNrZXJQYWNrTWFuaWZlc3QuU3RpY2tlcho5CgdTdGlja2VyEgoKAmlk",
            "GAEgASgNEg0KBWVtb2ppGAIgASgJEhMKC2NvbnRlbnRUeXBlGAMgASgJQguq",
            "AghCZWx2ZXZpbw=="));
      // Links the descriptor to the CLR types: StickerPackManifest with Title, Author, Cover and
      // Stickers, and its nested Sticker with Id, Emoji and ContentType. These names and their
      // order must match the properties of the message classes. The empty array means the file
      // depends on no other descriptors.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Belvevio.StickerPackManifest), global::Belvevio.StickerPackManifest.Parser, new[]{ "Title", "Author", "Cover", "Stickers" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Belvevio.StickerPackManifest.Types.Sticker), global::Belvevio.StickerPackManifest.Types.Sticker.Parser, new[]{ "Id", "Emoji", "ContentType" }, null, null, null, null)})
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
