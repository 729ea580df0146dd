/*
 * 这是 libsignal 原生库 signal_ffi 的替身（stand-in），不是 libsignal。
 * 真正的 signal_ffi 在这里拿不到；本文件按 002 里 [DllImport("signal_ffi")] 的调用方写成，
 * 只导出有功能用到的入口。没有零知识证明：zkgroup、备份认证、通话链接认证、PIN、安全码与
 * 群发送背书都换成在系统 libcrypto 上的确定性带密钥变换（HMAC-SHA256/512、HKDF-SHA256、
 * AES-256-GCM/CTR、X25519）。结果都由输入算出；一个调用产出的东西，对应的调用接受或拒绝。
 *
 * 约定（服务器替身照此签发与核对）：
 *   kdf(ikm, label, n)      = HKDF-SHA256(salt "signal_ffi stand-in", ikm, info label) 的前 n 字节
 *   K_srv                   = HMAC-SHA256("signal_ffi stand-in server", 服务器公开参数的字节)
 *   整数一律大端；第一个字节是格式版本 0。
 *   群：secret(289) = 0|mk32|gid32|blobKey32|uidEnc32|uidMac32|pkEnc32|pkMac32|pub64，
 *       public(97) = 0|gid32|pub64；gid = kdf(mk,"GroupIdentifier",32)，其余键 kdf(mk,标签)。
 *       blob = 0|nonce12|AES-GCM(blobKey, 明文|零×pad|pad(u32))|tag16
 *       UuidCiphertext(65) = 0|sid17⊕CTR(uidEnc, iv=t[0..16])|t47，t = HMAC-SHA512(uidMac, sid17)
 *       ProfileKeyCiphertext(65) = 0|pk32⊕CTR(pkEnc, iv=t[0..16])|t32，t = HMAC-SHA256(pkMac, uid17|pk32)
 *   群认证：回应(75) = 0|aci17|pni17|time8|HMAC(K_srv,"AuthCredential"|aci|pni|time)；凭证 = 回应；
 *       presentation = 0|aci17|pni17|time8|mac32|aciCt65|pniCt65|HMAC(K_srv,"AuthPresentation"|mac|aciCt|pniCt|public97)
 *   ProfileKey：version = hex(HMAC(pk,"ProfileKeyVersion"|uid17))，accessKey = HMAC(pk,"AccessKey")[0..16]，
 *       commitment(97) = 0|HMAC-SHA512(pk,"ProfileKeyCommitment"|uid17)|HMAC(pk,"ProfileKeyCommitment2"|uid17)
 *   ProfileKey 凭证：request(329) = 0|uid17|commitment97|kdf(r,"req",214)；context(473) = 0|uid17|pk32|request|kdf(r,"ctx",94)
 *       回应(497) = 0|uid17|commitment97|exp8|mac32|kdf(mac,"resp",342)，mac = HMAC(K_srv,"ExpiringProfileKeyCredential"|uid|commitment|exp)
 *       凭证(153) = 0|uid17|pk32|exp8|mac32|kdf(mac,"cred",63)
 *       presentation = 0|uidCt65|pkCt65|exp8|mac32|uid17|commitment97|HMAC(K_srv,"ProfileKeyPresentation"|mac|uidCt|pkCt|public97)
 *   群发送背书：回应 = 0|exp8|n(u32)|n×HMAC(K_srv,"GroupSendEndorsement"|exp|成员 UuidCiphertext)；
 *       成员背书 = HMAC(K_srv,"GroupSendMember"|exp|sid17)，合并 = 按位异或；token = HMAC(背书,"GroupSendToken")；
 *       full token = 0|token32|exp8
 *   备份：backupKey = kdf(aep,"BackupKey",32)，backupId = kdf(backupKey,"BackupId"|aci17,16)；
 *       request = 0|HMAC(backupId,"BackupAuthRequest")；回应(74) = 0|request32|time8|level1|HMAC(K_srv,"BackupAuthCredential"|request|time|level)
 *       凭证(58) = 0|backupId16|time8|level1|mac32 = presentation（服务器由 backupId 重算 request 再核 mac）
 *   通话链接：secret(81) = 0|rootKey16|enc32|mac32，public(33) = 0|HMAC(mac,"CallLinkPublicParams")
 *       认证回应/凭证(58) = 0|uid17|time8|HMAC(K_srv,"CallLinkAuthCredential"|uid|time)；
 *       presentation = 0|uid17|time8|mac32|HMAC(K_srv,"CallLinkAuthPresentation"|mac|public33)
 *       建链 request = 0|roomId32；回应/凭证(90) = 0|roomId32|uid17|time8|HMAC(K_srv,"CreateCallLinkCredential"|roomId|uid|time)
 *       presentation = 凭证|HMAC(K_srv,"CreateCallLinkPresentation"|mac|public33)
 *   公钥 = 0x05|X25519 公钥；签名(64) = HMAC-SHA512(公钥33, "signal_ffi stand-in signature"|消息)
 *
 * 会话（002 的 ManagedSignalProtocol 在托管代码里做同样的构造，两边互通）：X25519 + HKDF + AES-256-CTR + HMAC-SHA256，
 * 没有双棘轮；状态经调用方的存储回调（SignalFfi*Store）读写。DH(a,B) = X25519(a 的私钥, B 去掉 0x05)；无 id 记 0xFFFFFFFF。
 *   记录：PreKey(70) = 0|id|pub33|priv32；SignedPreKey / KyberPreKey(142) = 0|id|time8|pub33|priv32|签名64（Kyber 以 X25519 代替）
 *       Session(152) = 0|对方注册号|对方身份33|baseKey33|待确认1|preId|spkId|kyberId|发送链32|接收链32|发送计数
 *   建会话（发起方 A 拿 B 的预密钥包，临时密钥 E）：secret = DH(IKa,SPKb)|DH(E,IKb)|DH(E,SPKb)[|DH(E,OPKb)][|DH(E,KYBb)]，
 *       链 = kdf(secret, "Session"|E公钥33, 64)：前 32 字节 A→B，后 32 字节 B→A；应答方用各自私钥算出同样的 DH。
 *       A 的会话“待确认”，直到收到 B 的消息；其间发的都是 PreKey 消息。
 *   Whisper(类型 2) = 0|counter|AES-CTR(aes, iv, 明文)|HMAC(mac, 发方身份33|收方身份33|前面各字节)，aes|mac|iv = kdf(链, "MessageKeys"|counter, 80)
 *   PreKey(类型 3) = 0|A 的注册号|preId|spkId|kyberId|E公钥33|A身份33|Whisper
 *   发送者证书 = 0|expires u64(毫秒)|device u32|身份33|nameLen u16|name(UTF-8 service id)|signer33|签名64（signer 对前面各字节的替身签名）；
 *       核验 = 签名对得上且未过期，且密封消息里发送方证明持有证书上的身份私钥
 *   密封发送者 = 0|eph33|AES-CTR(aes, iv, 内层)|HMAC(mac, 前面各字节)，aes|mac|iv = kdf(DH(eph,收方身份), "SealedSender"|eph33|收方身份33, 80)
 *       内层 = certLen u32|证书|类型1(2/3/7)|groupIdLen u16|groupId|msgLen u32|消息|HMAC(kdf(DH(发方身份,收方身份), "SealedSenderStatic"|eph33, 32), 内层前面各字节)
 *   发送者密钥：记录(74) = 0|chainId|iteration|chainKey32|signingKey33；分发消息(90) = 0|distId16|chainId|iteration|chainKey32|signingKey33
 *       消息(类型 7) = 0|distId16|chainId|iteration|AES-CTR(aes, iv, 明文)|签名64（signingKey），aes|iv = kdf(chainKey, "SenderKeyMessage"|iteration, 48)
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/kdf.h>
#include <openssl/sha.h>
#include <openssl/crypto.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { const uint8_t *base; size_t length; } Borrowed;
typedef struct { uint8_t *base; size_t length; } Owned;
typedef struct { Owned bytes; Owned lengths; } BytestringArray;
typedef struct { const Borrowed *base; size_t length; } SliceOfBuffers;

/* ---- 错误 ---------------------------------------------------------------- */

typedef struct { uint32_t type; char *message; } SignalFfiError;

enum { ERR_INVALID_ARGUMENT = 1, ERR_INVALID_KEY = 2, ERR_VERIFICATION_FAILED = 3, ERR_EXPIRED = 4, ERR_INTERNAL = 5 };

static SignalFfiError *fail(uint32_t type, const char *message)
{
    SignalFfiError *e = calloc(1, sizeof *e);
    e->type = type;
    e->message = strdup(message);
    return e;
}

EXPORT SignalFfiError *signal_error_get_message(const SignalFfiError *err, char **out)
{
    *out = err ? strdup(err->message) : NULL;
    return NULL;
}

EXPORT uint32_t signal_error_get_type(const SignalFfiError *err) { return err ? err->type : 0; }

EXPORT void signal_error_free(SignalFfiError *err)
{
    if (!err) return;
    free(err->message);
    free(err);
}

EXPORT void signal_free_string(char *s) { free(s); }

EXPORT void signal_free_buffer(uint8_t *base, size_t length) { (void)length; free(base); }

EXPORT void signal_free_bytestring_array(BytestringArray array)
{
    free(array.bytes.base);
    free(array.lengths.base);
}

/* ---- 密码学原语 ------------------------------------------------------------ */

static void hmac256(const uint8_t *key, size_t keylen, const uint8_t *data, size_t len, uint8_t out[32])
{
    unsigned int n = 32;
    HMAC(EVP_sha256(), key, (int)keylen, data, len, out, &n);
}

static void hmac512(const uint8_t *key, size_t keylen, const uint8_t *data, size_t len, uint8_t out[64])
{
    unsigned int n = 64;
    HMAC(EVP_sha512(), key, (int)keylen, data, len, out, &n);
}

/* 标签与若干段数据拼接后做 HMAC：parts 以 NULL 结束，成对给出 (指针, 长度)。 */
typedef struct { const void *p; size_t n; } Part;

static size_t join(uint8_t **out, const char *label, const Part *parts, size_t count)
{
    size_t total = strlen(label);
    for (size_t i = 0; i < count; i++) total += parts[i].n;
    uint8_t *buf = malloc(total ? total : 1), *w = buf;
    memcpy(w, label, strlen(label)); w += strlen(label);
    for (size_t i = 0; i < count; i++) { memcpy(w, parts[i].p, parts[i].n); w += parts[i].n; }
    *out = buf;
    return total;
}

static void mac(const uint8_t *key, size_t keylen, const char *label, const Part *parts, size_t count, uint8_t out[32])
{
    uint8_t *buf; size_t n = join(&buf, label, parts, count);
    hmac256(key, keylen, buf, n, out);
    free(buf);
}

static int kdf(const uint8_t *ikm, size_t ikmlen, const char *label, const uint8_t *extra, size_t extralen, uint8_t *out, size_t outlen)
{
    Part part = { extra, extralen };
    uint8_t *info; size_t infolen = join(&info, label, &part, extra ? 1 : 0);
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_id(EVP_PKEY_HKDF, NULL);
    int ok = ctx && EVP_PKEY_derive_init(ctx) > 0
        && EVP_PKEY_CTX_set_hkdf_md(ctx, EVP_sha256()) > 0
        && EVP_PKEY_CTX_set1_hkdf_salt(ctx, (const unsigned char *)"signal_ffi stand-in", 19) > 0
        && EVP_PKEY_CTX_set1_hkdf_key(ctx, ikm, (int)ikmlen) > 0
        && EVP_PKEY_CTX_add1_hkdf_info(ctx, info, (int)infolen) > 0
        && EVP_PKEY_derive(ctx, out, &outlen) > 0;
    EVP_PKEY_CTX_free(ctx);
    free(info);
    return ok;
}

static void aes_ctr(const uint8_t key[32], const uint8_t iv[16], const uint8_t *in, size_t len, uint8_t *out)
{
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int n = 0;
    EVP_EncryptInit_ex(c, EVP_aes_256_ctr(), NULL, key, iv);
    EVP_EncryptUpdate(c, out, &n, in, (int)len);
    EVP_CIPHER_CTX_free(c);
}

static void server_key(const uint8_t *params, size_t len, uint8_t out[32])
{
    hmac256((const uint8_t *)"signal_ffi stand-in server", 26, params, len, out);
}

static int equal(const uint8_t *a, const uint8_t *b, size_t n) { return CRYPTO_memcmp(a, b, n) == 0; }

static Owned owned_copy(const uint8_t *data, size_t len)
{
    Owned o = { malloc(len ? len : 1), len };
    if (len) memcpy(o.base, data, len);
    return o;
}

static void put_u64(uint8_t *p, uint64_t v) { for (int i = 7; i >= 0; i--) { p[i] = (uint8_t)v; v >>= 8; } }
static uint64_t get_u64(const uint8_t *p) { uint64_t v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | p[i]; return v; }
static void put_u32(uint8_t *p, uint32_t v) { for (int i = 3; i >= 0; i--) { p[i] = (uint8_t)v; v >>= 8; } }
static uint32_t get_u32(const uint8_t *p) { return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | p[3]; }

/* ---- 句柄 ------------------------------------------------------------------ */

enum { MAGIC_PUBLIC = 0x50554231, MAGIC_PRIVATE = 0x50525631, MAGIC_FINGERPRINT = 0x46505231, MAGIC_SERVER = 0x53525631,
       MAGIC_PIN = 0x50494e31, MAGIC_BACKUP = 0x42414b31 };

typedef struct { uint32_t magic; size_t len; uint8_t data[]; } Handle;

static Handle *handle_new(uint32_t magic, const uint8_t *data, size_t len)
{
    Handle *h = malloc(sizeof *h + len);
    h->magic = magic; h->len = len;
    memcpy(h->data, data, len);
    return h;
}

static const Handle *handle_get(const void *p, uint32_t magic)
{
    const Handle *h = p;
    return h && h->magic == magic ? h : NULL;
}

static SignalFfiError *handle_destroy(void *p)
{
    Handle *h = p;
    if (h) { OPENSSL_cleanse(h->data, h->len); h->magic = 0; free(h); }
    return NULL;
}

/* ---- 公私钥 ---------------------------------------------------------------- */

EXPORT SignalFfiError *signal_publickey_deserialize(Handle **out, Borrowed data)
{
    if (data.length != 33 || data.base[0] != 0x05) return fail(ERR_INVALID_KEY, "bad public key: expected 33 bytes with type 0x05");
    *out = handle_new(MAGIC_PUBLIC, data.base, 33);
    return NULL;
}

EXPORT SignalFfiError *signal_publickey_serialize(Owned *out, const Handle *key)
{
    if (!handle_get(key, MAGIC_PUBLIC)) return fail(ERR_INVALID_ARGUMENT, "not a public key");
    *out = owned_copy(key->data, key->len);
    return NULL;
}

EXPORT SignalFfiError *signal_publickey_destroy(Handle *key) { return handle_destroy(key); }

EXPORT SignalFfiError *signal_privatekey_destroy(Handle *key) { return handle_destroy(key); }

static int x25519_public(const uint8_t priv[32], uint8_t out[33])
{
    EVP_PKEY *k = EVP_PKEY_new_raw_private_key(EVP_PKEY_X25519, NULL, priv, 32);
    size_t n = 32;
    int ok = k && EVP_PKEY_get_raw_public_key(k, out + 1, &n) > 0;
    EVP_PKEY_free(k);
    out[0] = 0x05;
    return ok;
}

EXPORT SignalFfiError *signal_privatekey_get_public_key(Handle **out, const Handle *key)
{
    uint8_t pub[33];
    if (!handle_get(key, MAGIC_PRIVATE)) return fail(ERR_INVALID_ARGUMENT, "not a private key");
    if (!x25519_public(key->data, pub)) return fail(ERR_INTERNAL, "X25519 failed");
    *out = handle_new(MAGIC_PUBLIC, pub, 33);
    return NULL;
}

EXPORT SignalFfiError *signal_privatekey_sign(Owned *out, const Handle *key, Borrowed message)
{
    uint8_t pub[33], sig[64], *buf;
    if (!handle_get(key, MAGIC_PRIVATE)) return fail(ERR_INVALID_ARGUMENT, "not a private key");
    if (!x25519_public(key->data, pub)) return fail(ERR_INTERNAL, "X25519 failed");
    Part part = { message.base, message.length };
    size_t n = join(&buf, "signal_ffi stand-in signature", &part, 1);
    hmac512(pub, 33, buf, n, sig);
    free(buf);
    *out = owned_copy(sig, 64);
    return NULL;
}

/* ---- 安全码 ---------------------------------------------------------------- */

/* 每方 30 位：SHA-512(版本|公钥|标识) 后再迭代 SHA-512(上次|公钥)，取 6 组 5 字节各模 100000。 */
static void fingerprint_half(uint32_t iterations, uint32_t version, const uint8_t *key, const uint8_t *id, size_t idlen, char out[31])
{
    uint8_t hash[64], buf[64 + 33], v[2] = { (uint8_t)(version >> 8), (uint8_t)version };
    SHA512_CTX c;
    SHA512_Init(&c); SHA512_Update(&c, v, 2); SHA512_Update(&c, key, 33); SHA512_Update(&c, id, idlen); SHA512_Final(hash, &c);
    for (uint32_t i = 1; i < iterations; i++) {
        memcpy(buf, hash, 64); memcpy(buf + 64, key, 33);
        SHA512(buf, sizeof buf, hash);
    }
    for (int i = 0; i < 6; i++) {
        uint64_t chunk = 0;
        for (int j = 0; j < 5; j++) chunk = (chunk << 8) | hash[i * 5 + j];
        snprintf(out + i * 5, 6, "%05u", (unsigned)(chunk % 100000));
    }
}

EXPORT SignalFfiError *signal_fingerprint_new(Handle **out, uint32_t iterations, uint32_t version,
    Borrowed localId, const Handle *localKey, Borrowed remoteId, const Handle *remoteKey)
{
    char local[31], remote[31];
    uint8_t data[1 + 60 + 66];
    if (!handle_get(localKey, MAGIC_PUBLIC) || !handle_get(remoteKey, MAGIC_PUBLIC)) return fail(ERR_INVALID_ARGUMENT, "not a public key");
    if (iterations == 0 || !localId.length || !remoteId.length) return fail(ERR_INVALID_ARGUMENT, "bad fingerprint input");
    fingerprint_half(iterations, version, localKey->data, localId.base, localId.length, local);
    fingerprint_half(iterations, version, remoteKey->data, remoteId.base, remoteId.length, remote);
    /* 两方各自算出同一串：小的一半在前；扫码编码仍按本方在前 */
    int localFirst = strcmp(local, remote) <= 0;
    data[0] = (uint8_t)version;
    memcpy(data + 1, localFirst ? local : remote, 30);
    memcpy(data + 31, localFirst ? remote : local, 30);
    memcpy(data + 61, localKey->data, 33);
    memcpy(data + 94, remoteKey->data, 33);
    *out = handle_new(MAGIC_FINGERPRINT, data, sizeof data);
    return NULL;
}

EXPORT SignalFfiError *signal_fingerprint_display_string(char **out, const Handle *fp)
{
    if (!handle_get(fp, MAGIC_FINGERPRINT)) return fail(ERR_INVALID_ARGUMENT, "not a fingerprint");
    *out = strndup((const char *)fp->data + 1, 60);
    return NULL;
}

EXPORT SignalFfiError *signal_fingerprint_scannable_encoding(Owned *out, const Handle *fp)
{
    if (!handle_get(fp, MAGIC_FINGERPRINT)) return fail(ERR_INVALID_ARGUMENT, "not a fingerprint");
    uint8_t enc[1 + 66];
    enc[0] = fp->data[0];
    memcpy(enc + 1, fp->data + 61, 66);
    *out = owned_copy(enc, sizeof enc);
    return NULL;
}

EXPORT SignalFfiError *signal_fingerprint_destroy(Handle *fp) { return handle_destroy(fp); }

/* ---- ProfileKey ---------------------------------------------------------- */

static void profile_commitment(const uint8_t pk[32], const uint8_t uid[17], uint8_t out[97])
{
    uint8_t buf[20 + 17];
    memcpy(buf, "ProfileKeyCommitment", 20); memcpy(buf + 20, uid, 17);
    out[0] = 0;
    hmac512(pk, 32, buf, sizeof buf, out + 1);
    Part part = { uid, 17 };
    mac(pk, 32, "ProfileKeyCommitment2", &part, 1, out + 65);
}

EXPORT SignalFfiError *signal_profile_key_get_profile_key_version(char out[64], const uint8_t pk[32], const uint8_t uid[17])
{
    uint8_t v[32];
    Part part = { uid, 17 };
    mac(pk, 32, "ProfileKeyVersion", &part, 1, v);
    static const char hex[] = "0123456789abcdef";
    for (int i = 0; i < 32; i++) { out[i * 2] = hex[v[i] >> 4]; out[i * 2 + 1] = hex[v[i] & 15]; }
    return NULL;
}

EXPORT SignalFfiError *signal_profile_key_derive_access_key(uint8_t out[16], const uint8_t pk[32])
{
    uint8_t m[32];
    mac(pk, 32, "AccessKey", NULL, 0, m);
    memcpy(out, m, 16);
    return NULL;
}

EXPORT SignalFfiError *signal_profile_key_get_commitment(uint8_t out[97], const uint8_t pk[32], const uint8_t uid[17])
{
    profile_commitment(pk, uid, out);
    return NULL;
}

/* ---- 群（zkgroup 的替身） ---------------------------------------------------- */

enum { GS_MK = 1, GS_GID = 33, GS_BLOB = 65, GS_UIDENC = 97, GS_UIDMAC = 129, GS_PKENC = 161, GS_PKMAC = 193, GS_PUB = 225 };

EXPORT SignalFfiError *signal_group_secret_params_derive_from_master_key(uint8_t out[289], const uint8_t mk[32])
{
    static const struct { int at; const char *label; size_t n; } keys[] = {
        { GS_GID, "GroupIdentifier", 32 }, { GS_BLOB, "GroupBlobKey", 32 }, { GS_UIDENC, "GroupUidEncKey", 32 },
        { GS_UIDMAC, "GroupUidMacKey", 32 }, { GS_PKENC, "GroupProfileKeyEncKey", 32 }, { GS_PKMAC, "GroupProfileKeyMacKey", 32 },
        { GS_PUB, "GroupPublicKey", 64 } };
    out[0] = 0;
    memcpy(out + GS_MK, mk, 32);
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (!kdf(mk, 32, keys[i].label, NULL, 0, out + keys[i].at, keys[i].n)) return fail(ERR_INTERNAL, "HKDF failed");
    return NULL;
}

static SignalFfiError *check_group_secret(const uint8_t *secret)
{
    uint8_t gid[32];
    if (secret[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad group secret params version");
    kdf(secret + GS_MK, 32, "GroupIdentifier", NULL, 0, gid, 32);
    return equal(gid, secret + GS_GID, 32) ? NULL : fail(ERR_INVALID_ARGUMENT, "group secret params do not match their master key");
}

EXPORT SignalFfiError *signal_group_secret_params_get_public_params(uint8_t out[97], const uint8_t secret[289])
{
    SignalFfiError *e = check_group_secret(secret);
    if (e) return e;
    out[0] = 0;
    memcpy(out + 1, secret + GS_GID, 32);
    memcpy(out + 33, secret + GS_PUB, 64);
    return NULL;
}

EXPORT SignalFfiError *signal_group_public_params_get_group_identifier(uint8_t out[32], const uint8_t pub[97])
{
    if (pub[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad group public params version");
    memcpy(out, pub + 1, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_group_secret_params_encrypt_blob_with_padding_deterministic(Owned *out,
    const uint8_t secret[289], const uint8_t randomness[32], Borrowed plaintext, uint32_t padding)
{
    SignalFfiError *e = check_group_secret(secret);
    if (e) return e;
    size_t inner = plaintext.length + padding + 4, total = 1 + 12 + inner + 16;
    uint8_t *buf = calloc(1, inner), *res = malloc(total);
    if (plaintext.length) memcpy(buf, plaintext.base, plaintext.length);
    put_u32(buf + inner - 4, padding);
    res[0] = 0;
    memcpy(res + 1, randomness, 12);
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int n = 0;
    EVP_EncryptInit_ex(c, EVP_aes_256_gcm(), NULL, secret + GS_BLOB, res + 1);
    EVP_EncryptUpdate(c, res + 13, &n, buf, (int)inner);
    EVP_EncryptFinal_ex(c, res + 13 + n, &n);
    EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, 16, res + 13 + inner);
    EVP_CIPHER_CTX_free(c);
    free(buf);
    *out = (Owned){ res, total };
    return NULL;
}

EXPORT SignalFfiError *signal_group_secret_params_decrypt_blob_with_padding(Owned *out, const uint8_t secret[289], Borrowed ciphertext)
{
    SignalFfiError *e = check_group_secret(secret);
    if (e) return e;
    if (ciphertext.length < 1 + 12 + 4 + 16 || ciphertext.base[0] != 0) return fail(ERR_VERIFICATION_FAILED, "bad blob ciphertext");
    size_t inner = ciphertext.length - 29;
    uint8_t *buf = malloc(inner);
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int n = 0, ok;
    EVP_DecryptInit_ex(c, EVP_aes_256_gcm(), NULL, secret + GS_BLOB, ciphertext.base + 1);
    EVP_DecryptUpdate(c, buf, &n, ciphertext.base + 13, (int)inner);
    EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, 16, (void *)(ciphertext.base + 13 + inner));
    ok = EVP_DecryptFinal_ex(c, buf + n, &n) > 0;
    EVP_CIPHER_CTX_free(c);
    uint32_t padding = ok ? get_u32(buf + inner - 4) : 0;
    if (!ok || padding > inner - 4) { free(buf); return fail(ERR_VERIFICATION_FAILED, "blob decryption failed"); }
    *out = owned_copy(buf, inner - 4 - padding);
    free(buf);
    return NULL;
}

EXPORT SignalFfiError *signal_group_secret_params_encrypt_service_id(uint8_t out[65], const uint8_t secret[289], const uint8_t sid[17])
{
    uint8_t tag[64];
    SignalFfiError *e = check_group_secret(secret);
    if (e) return e;
    hmac512(secret + GS_UIDMAC, 32, sid, 17, tag);
    out[0] = 0;
    aes_ctr(secret + GS_UIDENC, tag, sid, 17, out + 1);
    memcpy(out + 18, tag, 47);
    return NULL;
}

EXPORT SignalFfiError *signal_group_secret_params_decrypt_service_id(uint8_t out[17], const uint8_t secret[289], const uint8_t ct[65])
{
    uint8_t sid[17], tag[64];
    SignalFfiError *e = check_group_secret(secret);
    if (e) return e;
    aes_ctr(secret + GS_UIDENC, ct + 18, ct + 1, 17, sid);
    hmac512(secret + GS_UIDMAC, 32, sid, 17, tag);
    if (ct[0] != 0 || !equal(tag, ct + 18, 47)) return fail(ERR_VERIFICATION_FAILED, "service id ciphertext does not belong to this group");
    memcpy(out, sid, 17);
    return NULL;
}

static void encrypt_profile_key(const uint8_t *secret, const uint8_t pk[32], const uint8_t uid[17], uint8_t out[65])
{
    uint8_t tag[32];
    Part parts[] = { { uid, 17 }, { pk, 32 } };
    mac(secret + GS_PKMAC, 32, "", parts, 2, tag);
    out[0] = 0;
    aes_ctr(secret + GS_PKENC, tag, pk, 32, out + 1);
    memcpy(out + 33, tag, 32);
}

EXPORT SignalFfiError *signal_group_secret_params_decrypt_profile_key(uint8_t out[32], const uint8_t secret[289],
    const uint8_t ct[65], const uint8_t uid[17])
{
    uint8_t pk[32], check[65];
    SignalFfiError *e = check_group_secret(secret);
    if (e) return e;
    aes_ctr(secret + GS_PKENC, ct + 33, ct + 1, 32, pk);
    encrypt_profile_key(secret, pk, uid, check);
    if (!equal(check, ct, 65)) return fail(ERR_VERIFICATION_FAILED, "profile key ciphertext does not belong to this group and member");
    memcpy(out, pk, 32);
    return NULL;
}

/* ---- 服务器公开参数与群认证凭证 -------------------------------------------------- */

/* 句柄里存 K_srv（由公开参数的字节算出） */
EXPORT SignalFfiError *signal_server_public_params_deserialize(Handle **out, Borrowed data)
{
    uint8_t k[32];
    if (data.length < 33 || data.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad server public params");
    server_key(data.base, data.length, k);
    *out = handle_new(MAGIC_SERVER, k, 32);
    return NULL;
}

static const uint8_t *server_of(const Handle *h) { return handle_get(h, MAGIC_SERVER) ? h->data : NULL; }

EXPORT SignalFfiError *signal_server_public_params_receive_auth_credential_with_pni_as_service_id(Owned *out,
    const Handle *server, const uint8_t aci[17], const uint8_t pni[17], uint64_t redemption, Borrowed response)
{
    const uint8_t *k = server_of(server);
    uint8_t m[32], t[8];
    if (!k) return fail(ERR_INVALID_ARGUMENT, "not server public params");
    if (response.length != 75 || response.base[0] != 0) return fail(ERR_VERIFICATION_FAILED, "bad auth credential response");
    put_u64(t, redemption);
    Part parts[] = { { aci, 17 }, { pni, 17 }, { t, 8 } };
    mac(k, 32, "AuthCredential", parts, 3, m);
    if (!equal(response.base + 1, aci, 17) || !equal(response.base + 18, pni, 17) || !equal(response.base + 35, t, 8)
        || !equal(response.base + 43, m, 32))
        return fail(ERR_VERIFICATION_FAILED, "auth credential response does not match this account and day");
    *out = owned_copy(response.base, 75);
    return NULL;
}

EXPORT SignalFfiError *signal_server_public_params_create_auth_credential_with_pni_presentation_deterministic(Owned *out,
    const Handle *server, const uint8_t randomness[32], const uint8_t secret[289], Borrowed credential)
{
    const uint8_t *k = server_of(server);
    uint8_t pub[97], p[75 + 130 + 32];
    SignalFfiError *e;
    (void)randomness;
    if (!k) return fail(ERR_INVALID_ARGUMENT, "not server public params");
    if (credential.length != 75 || credential.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad auth credential");
    if ((e = signal_group_secret_params_get_public_params(pub, secret))) return e;
    memcpy(p, credential.base, 75);
    signal_group_secret_params_encrypt_service_id(p + 75, secret, credential.base + 1);
    signal_group_secret_params_encrypt_service_id(p + 140, secret, credential.base + 18);
    Part parts[] = { { p + 43, 32 }, { p + 75, 130 }, { pub, 97 } };
    mac(k, 32, "AuthPresentation", parts, 3, p + 205);
    *out = owned_copy(p, sizeof p);
    return NULL;
}

/* ---- ProfileKey 凭证 ---------------------------------------------------------- */

EXPORT SignalFfiError *signal_server_public_params_create_profile_key_credential_request_context_deterministic(uint8_t out[473],
    const Handle *server, const uint8_t randomness[32], const uint8_t uid[17], const uint8_t pk[32])
{
    if (!server_of(server)) return fail(ERR_INVALID_ARGUMENT, "not server public params");
    uint8_t *req = out + 50;
    out[0] = 0;
    memcpy(out + 1, uid, 17);
    memcpy(out + 18, pk, 32);
    req[0] = 0;
    memcpy(req + 1, uid, 17);
    profile_commitment(pk, uid, req + 18);
    kdf(randomness, 32, "req", NULL, 0, req + 115, 214);
    kdf(randomness, 32, "ctx", NULL, 0, out + 379, 94);
    return NULL;
}

EXPORT SignalFfiError *signal_profile_key_credential_request_context_get_request(uint8_t out[329], const uint8_t context[473])
{
    if (context[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad request context");
    memcpy(out, context + 50, 329);
    return NULL;
}

EXPORT SignalFfiError *signal_server_public_params_receive_expiring_profile_key_credential(uint8_t out[153],
    const Handle *server, const uint8_t context[473], const uint8_t response[497], uint64_t now)
{
    const uint8_t *k = server_of(server);
    uint8_t m[32], commitment[97];
    if (!k) return fail(ERR_INVALID_ARGUMENT, "not server public params");
    profile_commitment(context + 18, context + 1, commitment);
    Part parts[] = { { response + 1, 17 }, { response + 18, 97 }, { response + 115, 8 } };
    mac(k, 32, "ExpiringProfileKeyCredential", parts, 3, m);
    if (response[0] != 0 || !equal(response + 1, context + 1, 17) || !equal(response + 18, commitment, 97) || !equal(response + 123, m, 32))
        return fail(ERR_VERIFICATION_FAILED, "profile key credential response does not match the request");
    if (get_u64(response + 115) <= now) return fail(ERR_EXPIRED, "profile key credential expired");
    out[0] = 0;
    memcpy(out + 1, context + 1, 49);
    memcpy(out + 50, response + 115, 40);
    kdf(m, 32, "cred", NULL, 0, out + 90, 63);
    return NULL;
}

EXPORT SignalFfiError *signal_server_public_params_create_expiring_profile_key_credential_presentation_deterministic(Owned *out,
    const Handle *server, const uint8_t randomness[32], const uint8_t secret[289], const uint8_t credential[153])
{
    const uint8_t *k = server_of(server);
    uint8_t pub[97], p[1 + 130 + 40 + 17 + 97 + 32], filler[63];
    SignalFfiError *e;
    (void)randomness;
    if (!k) return fail(ERR_INVALID_ARGUMENT, "not server public params");
    kdf(credential + 58, 32, "cred", NULL, 0, filler, 63);
    if (credential[0] != 0 || !equal(filler, credential + 90, 63)) return fail(ERR_INVALID_ARGUMENT, "bad profile key credential");
    if ((e = signal_group_secret_params_get_public_params(pub, secret))) return e;
    p[0] = 0;
    signal_group_secret_params_encrypt_service_id(p + 1, secret, credential + 1);
    encrypt_profile_key(secret, credential + 18, credential + 1, p + 66);
    memcpy(p + 131, credential + 50, 40);
    memcpy(p + 171, credential + 1, 17);
    profile_commitment(credential + 18, credential + 1, p + 188);
    Part parts[] = { { p + 139, 32 }, { p + 1, 130 }, { pub, 97 } };
    mac(k, 32, "ProfileKeyPresentation", parts, 3, p + 285);
    *out = owned_copy(p, sizeof p);
    return NULL;
}

/* ---- 群发送背书 ---------------------------------------------------------------- */

EXPORT SignalFfiError *signal_group_send_endorsements_response_get_expiration(uint64_t *out, Borrowed response)
{
    if (response.length < 13 || response.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad endorsements response");
    *out = get_u64(response.base + 1);
    return NULL;
}

static void member_endorsement(const uint8_t *k, const uint8_t exp[8], const uint8_t sid[17], uint8_t out[32])
{
    Part parts[] = { { exp, 8 }, { sid, 17 } };
    mac(k, 32, "GroupSendMember", parts, 2, out);
}

EXPORT SignalFfiError *signal_group_send_endorsements_response_receive_and_combine_with_service_ids(BytestringArray *out,
    Borrowed response, Borrowed members, const uint8_t local[17], uint64_t now, const uint8_t secret[289], const Handle *server)
{
    const uint8_t *k = server_of(server);
    SignalFfiError *e;
    if (!k) return fail(ERR_INVALID_ARGUMENT, "not server public params");
    if ((e = check_group_secret(secret))) return e;
    if (response.length < 13 || response.base[0] != 0 || members.length % 17) return fail(ERR_INVALID_ARGUMENT, "bad endorsements input");
    size_t n = members.length / 17;
    if (get_u32(response.base + 9) != n || response.length != 13 + 32 * n)
        return fail(ERR_VERIFICATION_FAILED, "endorsements do not match the member list");
    if (get_u64(response.base + 1) <= now) return fail(ERR_EXPIRED, "endorsements expired");
    uint8_t *bytes = calloc(n + 1, 32), ct[65], m[32];
    size_t *lengths = malloc((n + 1) * sizeof *lengths);
    for (size_t i = 0; i < n; i++) {
        const uint8_t *sid = members.base + 17 * i;
        signal_group_secret_params_encrypt_service_id(ct, secret, sid);
        Part parts[] = { { response.base + 1, 8 }, { ct, 65 } };
        mac(k, 32, "GroupSendEndorsement", parts, 2, m);
        if (!equal(m, response.base + 13 + 32 * i, 32)) {
            free(bytes); free(lengths);
            return fail(ERR_VERIFICATION_FAILED, "endorsement does not match its member");
        }
        member_endorsement(k, response.base + 1, sid, bytes + 32 * i);
        lengths[i] = 32;
        if (!equal(sid, local, 17))
            for (int j = 0; j < 32; j++) bytes[32 * n + j] ^= bytes[32 * i + j];
    }
    lengths[n] = 32;
    *out = (BytestringArray){ { bytes, 32 * (n + 1) }, { (uint8_t *)lengths, n + 1 } };
    return NULL;
}

EXPORT SignalFfiError *signal_group_send_endorsement_combine(Owned *out, SliceOfBuffers endorsements)
{
    uint8_t combined[32] = { 0 };
    for (size_t i = 0; i < endorsements.length; i++) {
        if (endorsements.base[i].length != 32) return fail(ERR_INVALID_ARGUMENT, "bad endorsement");
        for (int j = 0; j < 32; j++) combined[j] ^= endorsements.base[i].base[j];
    }
    *out = owned_copy(combined, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_group_send_endorsement_to_token(Owned *out, Borrowed endorsement, const uint8_t secret[289])
{
    uint8_t token[32];
    SignalFfiError *e = check_group_secret(secret);
    if (e) return e;
    if (endorsement.length != 32) return fail(ERR_INVALID_ARGUMENT, "bad endorsement");
    mac(endorsement.base, 32, "GroupSendToken", NULL, 0, token);
    *out = owned_copy(token, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_group_send_token_to_full_token(Owned *out, Borrowed token, uint64_t expiration)
{
    uint8_t full[41];
    if (token.length != 32) return fail(ERR_INVALID_ARGUMENT, "bad group send token");
    full[0] = 0;
    memcpy(full + 1, token.base, 32);
    put_u64(full + 33, expiration);
    *out = owned_copy(full, 41);
    return NULL;
}

/* ---- 备份 ------------------------------------------------------------------ */

EXPORT SignalFfiError *signal_account_entropy_pool_derive_backup_key(uint8_t out[32], const char *aep)
{
    if (!aep || strlen(aep) != 64) return fail(ERR_INVALID_ARGUMENT, "account entropy pool must be 64 characters");
    kdf((const uint8_t *)aep, 64, "BackupKey", NULL, 0, out, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_backup_key_derive_backup_id(uint8_t out[16], const uint8_t key[32], const uint8_t aci[17])
{
    kdf(key, 32, "BackupId", aci, 17, out, 16);
    return NULL;
}

typedef struct { uint8_t bytes[16]; } Uuid;

EXPORT SignalFfiError *signal_backup_auth_credential_request_context_new(Owned *out, const uint8_t key[32], Uuid uuid)
{
    uint8_t aci[17], ctx[33];
    aci[0] = 0;
    memcpy(aci + 1, uuid.bytes, 16);
    ctx[0] = 0;
    memcpy(ctx + 1, uuid.bytes, 16);
    signal_backup_key_derive_backup_id(ctx + 17, key, aci);
    *out = owned_copy(ctx, 33);
    return NULL;
}

static SignalFfiError *backup_request(Borrowed context, uint8_t out[33])
{
    if (context.length != 33 || context.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad backup request context");
    out[0] = 0;
    mac(context.base + 17, 16, "BackupAuthRequest", NULL, 0, out + 1);
    return NULL;
}

EXPORT SignalFfiError *signal_backup_auth_credential_request_context_get_request(Owned *out, Borrowed context)
{
    uint8_t req[33];
    SignalFfiError *e = backup_request(context, req);
    if (e) return e;
    *out = owned_copy(req, 33);
    return NULL;
}

EXPORT SignalFfiError *signal_backup_auth_credential_request_context_receive_response(Owned *out,
    Borrowed context, Borrowed response, uint64_t redemption, Borrowed serverParams)
{
    uint8_t req[33], k[32], m[32], t[8], cred[58];
    SignalFfiError *e = backup_request(context, req);
    if (e) return e;
    if (response.length != 74 || response.base[0] != 0) return fail(ERR_VERIFICATION_FAILED, "bad backup auth credential response");
    server_key(serverParams.base, serverParams.length, k);
    put_u64(t, redemption);
    Part parts[] = { { response.base + 1, 32 }, { response.base + 33, 8 }, { response.base + 41, 1 } };
    mac(k, 32, "BackupAuthCredential", parts, 3, m);
    if (!equal(response.base + 1, req + 1, 32) || !equal(response.base + 33, t, 8) || !equal(response.base + 42, m, 32))
        return fail(ERR_VERIFICATION_FAILED, "backup auth credential response does not match the request");
    cred[0] = 0;
    memcpy(cred + 1, context.base + 17, 16);
    memcpy(cred + 17, response.base + 33, 9);
    memcpy(cred + 26, m, 32);
    *out = owned_copy(cred, 58);
    return NULL;
}

EXPORT SignalFfiError *signal_backup_auth_credential_present_deterministic(Owned *out, Borrowed credential,
    Borrowed serverParams, const uint8_t randomness[32])
{
    (void)randomness; (void)serverParams;
    if (credential.length != 58 || credential.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad backup auth credential");
    *out = owned_copy(credential.base, 58);
    return NULL;
}

EXPORT SignalFfiError *signal_backup_auth_credential_get_backup_level(uint8_t *out, Borrowed credential)
{
    if (credential.length != 58 || credential.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad backup auth credential");
    *out = credential.base[25];
    return NULL;
}

EXPORT SignalFfiError *signal_backup_key_derive_ec_key(Handle **out, const uint8_t key[32], const uint8_t aci[17])
{
    uint8_t priv[32];
    kdf(key, 32, "BackupEcKey", aci, 17, priv, 32);
    *out = handle_new(MAGIC_PRIVATE, priv, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_backup_key_derive_media_id(uint8_t out[15], const uint8_t key[32], const char *name)
{
    if (!name || !*name) return fail(ERR_INVALID_ARGUMENT, "empty media name");
    kdf(key, 32, "MediaId", (const uint8_t *)name, strlen(name), out, 15);
    return NULL;
}

EXPORT SignalFfiError *signal_backup_key_derive_media_encryption_key(uint8_t out[64], const uint8_t key[32], const uint8_t id[15])
{
    kdf(key, 32, "MediaEncryptionKey", id, 15, out, 64);
    return NULL;
}

/* MessageBackupKey 句柄：aes32|hmac32，由备份密钥、backup id 与可选的前向保密 token 算出 */
static Handle *message_backup_key(const uint8_t key[32], const uint8_t id[16], const uint8_t *fst)
{
    uint8_t ikm[32 + 16 + 32] = { 0 }, keys[64];
    memcpy(ikm, key, 32);
    memcpy(ikm + 32, id, 16);
    if (fst) memcpy(ikm + 48, fst, 32);
    kdf(ikm, sizeof ikm, "MessageBackupKey", NULL, 0, keys, 64);
    return handle_new(MAGIC_BACKUP, keys, 64);
}

EXPORT SignalFfiError *signal_message_backup_key_from_account_entropy_pool(Handle **out, const char *aep, const uint8_t aci[17], const uint8_t *fst)
{
    uint8_t key[32], id[16];
    SignalFfiError *e = signal_account_entropy_pool_derive_backup_key(key, aep);
    if (e) return e;
    signal_backup_key_derive_backup_id(id, key, aci);
    *out = message_backup_key(key, id, fst);
    return NULL;
}

EXPORT SignalFfiError *signal_message_backup_key_from_backup_key_and_backup_id(Handle **out, const uint8_t key[32], const uint8_t id[16], const uint8_t *fst)
{
    *out = message_backup_key(key, id, fst);
    return NULL;
}

EXPORT SignalFfiError *signal_message_backup_key_get_aes_key(uint8_t out[32], const Handle *key)
{
    if (!handle_get(key, MAGIC_BACKUP)) return fail(ERR_INVALID_ARGUMENT, "not a message backup key");
    memcpy(out, key->data, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_message_backup_key_get_hmac_key(uint8_t out[32], const Handle *key)
{
    if (!handle_get(key, MAGIC_BACKUP)) return fail(ERR_INVALID_ARGUMENT, "not a message backup key");
    memcpy(out, key->data + 32, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_message_backup_key_destroy(Handle *key) { return handle_destroy(key); }

/* ---- PIN ------------------------------------------------------------------ */

/* PBKDF2-HMAC-SHA256(PIN, salt = SHA-256(用户名|mrenclave), 10000 次) → access key 32 | encryption key 32 */
EXPORT SignalFfiError *signal_pin_hash_from_username_mrenclave(Handle **out, Borrowed pin, const char *username, Borrowed mrenclave)
{
    uint8_t salt[32], hash[64];
    if (!pin.length || !username || !*username || !mrenclave.length) return fail(ERR_INVALID_ARGUMENT, "bad PIN hash input");
    SHA256_CTX c;
    SHA256_Init(&c); SHA256_Update(&c, username, strlen(username)); SHA256_Update(&c, mrenclave.base, mrenclave.length); SHA256_Final(salt, &c);
    if (!PKCS5_PBKDF2_HMAC((const char *)pin.base, (int)pin.length, salt, 32, 10000, EVP_sha256(), 64, hash))
        return fail(ERR_INTERNAL, "PBKDF2 failed");
    *out = handle_new(MAGIC_PIN, hash, 64);
    return NULL;
}

EXPORT SignalFfiError *signal_pin_hash_access_key(uint8_t out[32], const Handle *hash)
{
    if (!handle_get(hash, MAGIC_PIN)) return fail(ERR_INVALID_ARGUMENT, "not a PIN hash");
    memcpy(out, hash->data, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_pin_hash_encryption_key(uint8_t out[32], const Handle *hash)
{
    if (!handle_get(hash, MAGIC_PIN)) return fail(ERR_INVALID_ARGUMENT, "not a PIN hash");
    memcpy(out, hash->data + 32, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_pin_hash_destroy(Handle *hash) { return handle_destroy(hash); }

EXPORT SignalFfiError *signal_svr_key_derive_registration_lock(uint8_t out[32], const uint8_t key[32])
{
    hmac256(key, 32, (const uint8_t *)"Registration Lock", 17, out);
    return NULL;
}

/* ---- 通话链接 ---------------------------------------------------------------- */

EXPORT SignalFfiError *signal_call_link_secret_params_derive_from_root_key(Owned *out, Borrowed root)
{
    uint8_t s[81];
    if (root.length != 16) return fail(ERR_INVALID_ARGUMENT, "call link root key must be 16 bytes");
    s[0] = 0;
    memcpy(s + 1, root.base, 16);
    kdf(root.base, 16, "CallLinkEncKey", NULL, 0, s + 17, 32);
    kdf(root.base, 16, "CallLinkMacKey", NULL, 0, s + 49, 32);
    *out = owned_copy(s, 81);
    return NULL;
}

static SignalFfiError *call_link_public(Borrowed secret, uint8_t out[33])
{
    if (secret.length != 81 || secret.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad call link secret params");
    out[0] = 0;
    mac(secret.base + 49, 32, "CallLinkPublicParams", NULL, 0, out + 1);
    return NULL;
}

EXPORT SignalFfiError *signal_call_link_secret_params_get_public_params(Owned *out, Borrowed secret)
{
    uint8_t pub[33];
    SignalFfiError *e = call_link_public(secret, pub);
    if (e) return e;
    *out = owned_copy(pub, 33);
    return NULL;
}

EXPORT SignalFfiError *signal_call_link_auth_credential_response_receive(Owned *out, Borrowed response,
    const uint8_t uid[17], uint64_t redemption, Borrowed serverParams)
{
    uint8_t k[32], t[8], m[32];
    if (response.length != 58 || response.base[0] != 0) return fail(ERR_VERIFICATION_FAILED, "bad call link auth credential response");
    server_key(serverParams.base, serverParams.length, k);
    put_u64(t, redemption);
    Part parts[] = { { uid, 17 }, { t, 8 } };
    mac(k, 32, "CallLinkAuthCredential", parts, 2, m);
    if (!equal(response.base + 1, uid, 17) || !equal(response.base + 18, t, 8) || !equal(response.base + 26, m, 32))
        return fail(ERR_VERIFICATION_FAILED, "call link auth credential response does not match this account and day");
    *out = owned_copy(response.base, 58);
    return NULL;
}

EXPORT SignalFfiError *signal_call_link_auth_credential_present_deterministic(Owned *out, Borrowed credential,
    const uint8_t uid[17], uint64_t redemption, Borrowed serverParams, Borrowed secret, const uint8_t randomness[32])
{
    uint8_t k[32], pub[33], t[8], p[58 + 32];
    SignalFfiError *e = call_link_public(secret, pub);
    (void)randomness;
    if (e) return e;
    put_u64(t, redemption);
    if (credential.length != 58 || !equal(credential.base + 1, uid, 17) || !equal(credential.base + 18, t, 8))
        return fail(ERR_INVALID_ARGUMENT, "call link auth credential does not match this account and day");
    server_key(serverParams.base, serverParams.length, k);
    memcpy(p, credential.base, 58);
    Part parts[] = { { credential.base + 26, 32 }, { pub, 33 } };
    mac(k, 32, "CallLinkAuthPresentation", parts, 2, p + 58);
    *out = owned_copy(p, sizeof p);
    return NULL;
}

EXPORT SignalFfiError *signal_create_call_link_credential_request_context_new_deterministic(Owned *out, Borrowed roomId, const uint8_t randomness[32])
{
    uint8_t ctx[1 + 32 + 32];
    if (roomId.length != 32) return fail(ERR_INVALID_ARGUMENT, "room id must be 32 bytes");
    ctx[0] = 0;
    memcpy(ctx + 1, roomId.base, 32);
    memcpy(ctx + 33, randomness, 32);
    *out = owned_copy(ctx, sizeof ctx);
    return NULL;
}

EXPORT SignalFfiError *signal_create_call_link_credential_request_context_get_request(Owned *out, Borrowed context)
{
    if (context.length != 65 || context.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad create call link request context");
    *out = owned_copy(context.base, 33);
    return NULL;
}

EXPORT SignalFfiError *signal_create_call_link_credential_request_context_receive_response(Owned *out,
    Borrowed context, Borrowed response, const uint8_t uid[17], Borrowed serverParams)
{
    uint8_t k[32], m[32];
    if (context.length != 65 || context.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad create call link request context");
    if (response.length != 90 || response.base[0] != 0) return fail(ERR_VERIFICATION_FAILED, "bad create call link credential response");
    server_key(serverParams.base, serverParams.length, k);
    Part parts[] = { { response.base + 1, 32 }, { response.base + 33, 17 }, { response.base + 50, 8 } };
    mac(k, 32, "CreateCallLinkCredential", parts, 3, m);
    if (!equal(response.base + 1, context.base + 1, 32) || !equal(response.base + 33, uid, 17) || !equal(response.base + 58, m, 32))
        return fail(ERR_VERIFICATION_FAILED, "create call link credential response does not match the request");
    *out = owned_copy(response.base, 90);
    return NULL;
}

EXPORT SignalFfiError *signal_create_call_link_credential_present_deterministic(Owned *out, Borrowed credential,
    Borrowed roomId, const uint8_t uid[17], Borrowed serverParams, Borrowed secret, const uint8_t randomness[32])
{
    uint8_t k[32], pub[33], p[90 + 32];
    SignalFfiError *e = call_link_public(secret, pub);
    (void)randomness;
    if (e) return e;
    if (credential.length != 90 || roomId.length != 32 || !equal(credential.base + 1, roomId.base, 32) || !equal(credential.base + 33, uid, 17))
        return fail(ERR_INVALID_ARGUMENT, "create call link credential does not match this room and account");
    server_key(serverParams.base, serverParams.length, k);
    memcpy(p, credential.base, 90);
    Part parts[] = { { credential.base + 58, 32 }, { pub, 33 } };
    mac(k, 32, "CreateCallLinkPresentation", parts, 2, p + 90);
    *out = owned_copy(p, sizeof p);
    return NULL;
}

/* ---- 会话、加解密、密封发送者、发送者密钥 --------------------------------------
 * 状态都经调用方的存储回调（SignalFfi*Store）读写；格式见文件顶部“会话”一节。 */

#include <openssl/rand.h>

enum { MAGIC_ADDRESS = 0x41445231, MAGIC_SESSION = 0x53455331, MAGIC_PREKEY = 0x504b5231, MAGIC_SIGNED = 0x53504b31,
       MAGIC_KYBER = 0x4b594231, MAGIC_SENDERKEY = 0x534b5231, MAGIC_BUNDLE = 0x42444c31, MAGIC_CIPHERTEXT = 0x43495031 };
#define NO_ID 0xFFFFFFFFu
#define SESSION_LEN 152

typedef struct { Handle *priv; Handle *pub; } PairPrivatePublic;
typedef struct { void *ctx; int (*load)(void *, Handle **, const Handle *); int (*store)(void *, const Handle *, const Handle *); void (*destroy)(void *); } SessionStore;
typedef struct {
    void *ctx;
    int (*local_pair)(void *, PairPrivatePublic *);
    int (*local_registration_id)(void *, uint32_t *);
    int (*get_identity)(void *, Handle **, const Handle *);
    int (*save_identity)(void *, uint8_t *, const Handle *, const Handle *);
    int (*is_trusted)(void *, uint8_t *, const Handle *, const Handle *, uint32_t);
    void (*destroy)(void *);
} IdentityStore;
typedef struct { void *ctx; int (*load)(void *, Handle **, uint32_t); int (*store)(void *, uint32_t, const Handle *); int (*remove)(void *, uint32_t); void (*destroy)(void *); } PreKeyStore;
typedef struct { void *ctx; int (*load)(void *, Handle **, uint32_t); int (*store)(void *, uint32_t, const Handle *); void (*destroy)(void *); } SignedPreKeyStore;
typedef struct { void *ctx; int (*load)(void *, Handle **, uint32_t); int (*store)(void *, uint32_t, const Handle *); int (*mark_used)(void *, uint32_t, uint32_t, const Handle *); void (*destroy)(void *); } KyberPreKeyStore;
typedef struct { void *ctx; int (*load)(void *, Handle **, const Handle *, Uuid); int (*store)(void *, const Handle *, Uuid, const Handle *); void (*destroy)(void *); } SenderKeyStore;

typedef struct { uint8_t *p; size_t n, cap; } Buf;

static void put(Buf *b, const void *d, size_t n)
{
    if (b->n + n > b->cap) { b->cap = (b->n + n) * 2 + 64; b->p = realloc(b->p, b->cap); }
    if (n) memcpy(b->p + b->n, d, n);
    b->n += n;
}
static void put8(Buf *b, uint8_t v) { put(b, &v, 1); }
static void put32(Buf *b, uint32_t v) { uint8_t t[4]; put_u32(t, v); put(b, t, 4); }
static void put64(Buf *b, uint64_t v) { uint8_t t[8]; put_u64(t, v); put(b, t, 8); }

typedef struct { const uint8_t *p; size_t n; int ok; } Rd;

static const uint8_t *take(Rd *r, size_t n)
{
    if (!r->ok || r->n < n) { r->ok = 0; return NULL; }
    const uint8_t *q = r->p;
    r->p += n; r->n -= n;
    return q;
}
static uint32_t take32(Rd *r) { const uint8_t *q = take(r, 4); return q ? get_u32(q) : 0; }
static uint64_t take64(Rd *r) { const uint8_t *q = take(r, 8); return q ? get_u64(q) : 0; }

static int x25519(const uint8_t priv[32], const uint8_t pub[33], uint8_t out[32])
{
    EVP_PKEY *k = EVP_PKEY_new_raw_private_key(EVP_PKEY_X25519, NULL, priv, 32);
    EVP_PKEY *p = pub[0] == 0x05 ? EVP_PKEY_new_raw_public_key(EVP_PKEY_X25519, NULL, pub + 1, 32) : NULL;
    EVP_PKEY_CTX *c = k ? EVP_PKEY_CTX_new(k, NULL) : NULL;
    size_t n = 32;
    int ok = c && p && EVP_PKEY_derive_init(c) > 0 && EVP_PKEY_derive_set_peer(c, p) > 0 && EVP_PKEY_derive(c, out, &n) > 0;
    EVP_PKEY_CTX_free(c); EVP_PKEY_free(k); EVP_PKEY_free(p);
    return ok;
}

static int dh_into(Buf *b, const uint8_t priv[32], const uint8_t pub[33])
{
    uint8_t s[32];
    if (!x25519(priv, pub, s)) return 0;
    put(b, s, 32);
    return 1;
}

/* 替身签名：HMAC-SHA512(公钥33, "signal_ffi stand-in signature"|消息)，同 signal_privatekey_sign */
static void sign_with(const uint8_t pub[33], const uint8_t *msg, size_t len, uint8_t out[64])
{
    uint8_t *buf;
    Part part = { msg, len };
    size_t n = join(&buf, "signal_ffi stand-in signature", &part, 1);
    hmac512(pub, 33, buf, n, out);
    free(buf);
}

static int verify_with(const uint8_t pub[33], const uint8_t *msg, size_t len, const uint8_t sig[64])
{
    uint8_t s[64];
    sign_with(pub, msg, len, s);
    return equal(s, sig, 64);
}

static SignalFfiError *store_failed(void) { return fail(ERR_INTERNAL, "store callback failed"); }

static Owned owned_buf(Buf *b) { Owned o = { b->p ? b->p : malloc(1), b->n }; b->p = NULL; b->n = b->cap = 0; return o; }

/* -- 密钥与记录 -- */

EXPORT SignalFfiError *signal_privatekey_generate(Handle **out)
{
    uint8_t k[32];
    if (RAND_bytes(k, 32) != 1) return fail(ERR_INTERNAL, "no randomness");
    *out = handle_new(MAGIC_PRIVATE, k, 32);
    OPENSSL_cleanse(k, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_privatekey_deserialize(Handle **out, Borrowed data)
{
    if (data.length != 32) return fail(ERR_INVALID_KEY, "bad private key: expected 32 bytes");
    *out = handle_new(MAGIC_PRIVATE, data.base, 32);
    return NULL;
}

EXPORT SignalFfiError *signal_privatekey_serialize(Owned *out, const Handle *key)
{
    if (!handle_get(key, MAGIC_PRIVATE)) return fail(ERR_INVALID_ARGUMENT, "not a private key");
    *out = owned_copy(key->data, 32);
    return NULL;
}

#define RECORD_FUNCS(name, MAGIC, minlen) \
    EXPORT SignalFfiError *signal_##name##_deserialize(Handle **out, Borrowed data) \
    { \
        if (data.length < (minlen) || data.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad " #name); \
        *out = handle_new(MAGIC, data.base, data.length); \
        return NULL; \
    } \
    EXPORT SignalFfiError *signal_##name##_serialize(Owned *out, const Handle *h) \
    { \
        if (!handle_get(h, MAGIC)) return fail(ERR_INVALID_ARGUMENT, "not a " #name); \
        *out = owned_copy(h->data, h->len); \
        return NULL; \
    } \
    EXPORT SignalFfiError *signal_##name##_destroy(Handle *h) { return handle_destroy(h); }

RECORD_FUNCS(session_record, MAGIC_SESSION, SESSION_LEN)
RECORD_FUNCS(pre_key_record, MAGIC_PREKEY, 70)
RECORD_FUNCS(signed_pre_key_record, MAGIC_SIGNED, 142)
RECORD_FUNCS(kyber_pre_key_record, MAGIC_KYBER, 142)
RECORD_FUNCS(sender_key_record, MAGIC_SENDERKEY, 74)

EXPORT SignalFfiError *signal_pre_key_record_new(Handle **out, uint32_t id, const Handle *pub, const Handle *priv)
{
    Buf b = { 0 };
    if (!handle_get(pub, MAGIC_PUBLIC) || !handle_get(priv, MAGIC_PRIVATE)) return fail(ERR_INVALID_ARGUMENT, "bad pre-key pair");
    put8(&b, 0); put32(&b, id); put(&b, pub->data, 33); put(&b, priv->data, 32);
    *out = handle_new(MAGIC_PREKEY, b.p, b.n);
    free(b.p);
    return NULL;
}

static SignalFfiError *signed_record_new(Handle **out, uint32_t magic, uint32_t id, uint64_t ts, const Handle *pub, const Handle *priv, Borrowed sig)
{
    Buf b = { 0 };
    if (!handle_get(pub, MAGIC_PUBLIC) || !handle_get(priv, MAGIC_PRIVATE) || sig.length != 64) return fail(ERR_INVALID_ARGUMENT, "bad signed pre-key");
    put8(&b, 0); put32(&b, id); put64(&b, ts); put(&b, pub->data, 33); put(&b, priv->data, 32); put(&b, sig.base, 64);
    *out = handle_new(magic, b.p, b.n);
    free(b.p);
    return NULL;
}

EXPORT SignalFfiError *signal_signed_pre_key_record_new(Handle **out, uint32_t id, uint64_t ts, const Handle *pub, const Handle *priv, Borrowed sig)
{
    return signed_record_new(out, MAGIC_SIGNED, id, ts, pub, priv, sig);
}

EXPORT SignalFfiError *signal_kyber_pre_key_record_new(Handle **out, uint32_t id, uint64_t ts, const Handle *pub, const Handle *priv, Borrowed sig)
{
    return signed_record_new(out, MAGIC_KYBER, id, ts, pub, priv, sig);
}

EXPORT SignalFfiError *signal_session_record_get_remote_registration_id(uint32_t *out, const Handle *h)
{
    if (!handle_get(h, MAGIC_SESSION)) return fail(ERR_INVALID_ARGUMENT, "not a session record");
    *out = get_u32(h->data + 1);
    return NULL;
}

/* -- 地址：device u32 | name | NUL -- */

EXPORT SignalFfiError *signal_address_new(Handle **out, const char *name, uint32_t device)
{
    size_t n = strlen(name);
    Handle *h = malloc(sizeof *h + 5 + n);
    h->magic = MAGIC_ADDRESS; h->len = 4 + n;
    put_u32(h->data, device);
    memcpy(h->data + 4, name, n + 1);
    *out = h;
    return NULL;
}

EXPORT SignalFfiError *signal_address_get_name(char **out, const Handle *h)
{
    if (!handle_get(h, MAGIC_ADDRESS)) return fail(ERR_INVALID_ARGUMENT, "not an address");
    *out = strdup((const char *)h->data + 4);
    return NULL;
}

EXPORT SignalFfiError *signal_address_get_device_id(uint32_t *out, const Handle *h)
{
    if (!handle_get(h, MAGIC_ADDRESS)) return fail(ERR_INVALID_ARGUMENT, "not an address");
    *out = get_u32(h->data);
    return NULL;
}

EXPORT SignalFfiError *signal_address_destroy(Handle *h) { return handle_destroy(h); }

/* -- 预密钥包：reg|device|preId|prePub33|spkId|spkPub33|spkSig64|identity33|kyberId|kyberPub33|kyberSig64 -- */

EXPORT SignalFfiError *signal_pre_key_bundle_new(Handle **out, uint32_t registrationId, uint32_t deviceId,
    uint32_t preKeyId, const Handle *preKey, uint32_t signedId, const Handle *signedKey, Borrowed signedSig,
    const Handle *identity, uint32_t kyberId, const Handle *kyberKey, Borrowed kyberSig)
{
    static const uint8_t zero[64];
    Buf b = { 0 };
    if (!handle_get(signedKey, MAGIC_PUBLIC) || !handle_get(identity, MAGIC_PUBLIC) || signedSig.length != 64
        || (preKeyId != NO_ID && !handle_get(preKey, MAGIC_PUBLIC))
        || (kyberId != NO_ID && (!handle_get(kyberKey, MAGIC_PUBLIC) || kyberSig.length != 64)))
        return fail(ERR_INVALID_ARGUMENT, "bad pre-key bundle");
    put32(&b, registrationId); put32(&b, deviceId);
    put32(&b, preKeyId); put(&b, preKeyId != NO_ID ? preKey->data : zero, 33);
    put32(&b, signedId); put(&b, signedKey->data, 33); put(&b, signedSig.base, 64);
    put(&b, identity->data, 33);
    put32(&b, kyberId); put(&b, kyberId != NO_ID ? kyberKey->data : zero, 33); put(&b, kyberId != NO_ID ? kyberSig.base : zero, 64);
    *out = handle_new(MAGIC_BUNDLE, b.p, b.n);
    free(b.p);
    return NULL;
}

EXPORT SignalFfiError *signal_pre_key_bundle_destroy(Handle *h) { return handle_destroy(h); }

/* -- 会话记录 -- */

typedef struct { uint32_t reg; uint8_t identity[33], base[33], pending; uint32_t pre, spk, kyber; uint8_t send[32], recv[32]; uint32_t counter; } Session;

static void session_write(const Session *s, uint8_t out[SESSION_LEN])
{
    uint8_t *w = out;
    *w++ = 0; put_u32(w, s->reg); w += 4;
    memcpy(w, s->identity, 33); w += 33; memcpy(w, s->base, 33); w += 33;
    *w++ = s->pending; put_u32(w, s->pre); w += 4; put_u32(w, s->spk); w += 4; put_u32(w, s->kyber); w += 4;
    memcpy(w, s->send, 32); w += 32; memcpy(w, s->recv, 32); w += 32; put_u32(w, s->counter);
}

static int session_read(const uint8_t *d, size_t n, Session *s)
{
    Rd r = { d, n, 1 };
    const uint8_t *v = take(&r, 1);
    s->reg = take32(&r);
    const uint8_t *id = take(&r, 33), *base = take(&r, 33), *pending = take(&r, 1);
    s->pre = take32(&r); s->spk = take32(&r); s->kyber = take32(&r);
    const uint8_t *send = take(&r, 32), *recv = take(&r, 32);
    s->counter = take32(&r);
    if (!r.ok || v[0] != 0) return 0;
    memcpy(s->identity, id, 33); memcpy(s->base, base, 33); s->pending = pending[0];
    memcpy(s->send, send, 32); memcpy(s->recv, recv, 32);
    return 1;
}

static SignalFfiError *load_session(const SessionStore *st, const Handle *address, Session *s, int *found)
{
    Handle *h = NULL;
    if (st->load(st->ctx, &h, address)) return store_failed();
    *found = h != NULL;
    if (!h) return NULL;
    int ok = handle_get(h, MAGIC_SESSION) && session_read(h->data, h->len, s);
    handle_destroy(h);
    return ok ? NULL : fail(ERR_INVALID_ARGUMENT, "bad session record");
}

static SignalFfiError *save_session(const SessionStore *st, const Handle *address, const Session *s)
{
    uint8_t b[SESSION_LEN];
    session_write(s, b);
    Handle *h = handle_new(MAGIC_SESSION, b, SESSION_LEN);
    int rc = st->store(st->ctx, address, h);
    handle_destroy(h);
    return rc ? store_failed() : NULL;
}

static SignalFfiError *local_identity(const IdentityStore *ids, uint8_t priv[32], uint8_t pub[33])
{
    PairPrivatePublic pair = { 0 };
    if (ids->local_pair(ids->ctx, &pair)) return store_failed();
    int ok = handle_get(pair.priv, MAGIC_PRIVATE) != NULL;
    if (ok) { memcpy(priv, pair.priv->data, 32); ok = x25519_public(priv, pub); }
    handle_destroy(pair.priv); handle_destroy(pair.pub);
    return ok ? NULL : fail(ERR_INVALID_KEY, "no local identity key pair");
}

static SignalFfiError *save_identity(const IdentityStore *ids, const Handle *address, const uint8_t key[33])
{
    uint8_t changed = 0;
    Handle *h = handle_new(MAGIC_PUBLIC, key, 33);
    int rc = ids->save_identity(ids->ctx, &changed, address, h);
    handle_destroy(h);
    return rc ? store_failed() : NULL;
}

static SignalFfiError *check_trusted(const IdentityStore *ids, const Handle *address, const uint8_t key[33], uint32_t direction)
{
    uint8_t trusted = 0;
    Handle *h = handle_new(MAGIC_PUBLIC, key, 33);
    int rc = ids->is_trusted(ids->ctx, &trusted, address, h, direction);
    handle_destroy(h);
    if (rc) return store_failed();
    return trusted ? NULL : fail(ERR_VERIFICATION_FAILED, "untrusted identity");
}

/* 两条链：kdf(各 DH 串接, "Session"|baseKey33, 64)，前 32 字节发起方→应答方，后 32 字节反向 */
static void derive_chains(Buf *secret, const uint8_t base[33], Session *s, int initiator)
{
    uint8_t c[64];
    kdf(secret->p, secret->n, "Session", base, 33, c, 64);
    memcpy(s->send, initiator ? c : c + 32, 32);
    memcpy(s->recv, initiator ? c + 32 : c, 32);
    OPENSSL_cleanse(c, 64); OPENSSL_cleanse(secret->p, secret->n);
    free(secret->p);
}

EXPORT SignalFfiError *signal_process_prekey_bundle(const Handle *bundle, const Handle *address,
    const SessionStore *sessions, const IdentityStore *ids, uint64_t now)
{
    uint8_t ikPriv[32], ikPub[33], e[32];
    SignalFfiError *err;
    (void)now;
    if (!handle_get(bundle, MAGIC_BUNDLE)) return fail(ERR_INVALID_ARGUMENT, "not a pre-key bundle");
    Rd r = { bundle->data, bundle->len, 1 };
    Session s = { 0 };
    s.reg = take32(&r); take32(&r);
    s.pre = take32(&r); const uint8_t *pre = take(&r, 33);
    s.spk = take32(&r); const uint8_t *spk = take(&r, 33), *spkSig = take(&r, 64);
    const uint8_t *identity = take(&r, 33);
    s.kyber = take32(&r); const uint8_t *kyber = take(&r, 33), *kyberSig = take(&r, 64);
    if (!verify_with(identity, spk, 33, spkSig)) return fail(ERR_VERIFICATION_FAILED, "signed pre-key signature invalid");
    if (s.kyber != NO_ID && !verify_with(identity, kyber, 33, kyberSig)) return fail(ERR_VERIFICATION_FAILED, "kyber pre-key signature invalid");
    if ((err = check_trusted(ids, address, identity, 0))) return err;
    if ((err = local_identity(ids, ikPriv, ikPub))) return err;
    if (RAND_bytes(e, 32) != 1 || !x25519_public(e, s.base)) return fail(ERR_INTERNAL, "no randomness");
    Buf secret = { 0 };
    int ok = dh_into(&secret, ikPriv, spk) && dh_into(&secret, e, identity) && dh_into(&secret, e, spk)
        && (s.pre == NO_ID || dh_into(&secret, e, pre)) && (s.kyber == NO_ID || dh_into(&secret, e, kyber));
    OPENSSL_cleanse(e, 32); OPENSSL_cleanse(ikPriv, 32);
    if (!ok) { free(secret.p); return fail(ERR_INVALID_KEY, "key agreement failed"); }
    derive_chains(&secret, s.base, &s, 1);
    memcpy(s.identity, identity, 33);
    s.pending = 1;
    if ((err = save_identity(ids, address, identity))) return err;
    return save_session(sessions, address, &s);
}

/* -- Whisper：0|counter u32|AES-CTR(aes, iv, 明文)|HMAC(mac, 发方身份33|收方身份33|前面各字节)；
      aes|mac|iv = kdf(链, "MessageKeys"|counter, 80) -- */

static void whisper_encrypt(Session *s, const uint8_t localPub[33], const uint8_t *ptext, size_t n, Buf *out)
{
    uint8_t k[80], m[32];
    uint32_t counter = s->counter++;
    uint8_t c[4]; put_u32(c, counter);
    kdf(s->send, 32, "MessageKeys", c, 4, k, 80);
    size_t start = out->n;
    put8(out, 0); put32(out, counter);
    put(out, ptext, n);
    aes_ctr(k, k + 64, ptext, n, out->p + out->n - n);
    Part parts[] = { { localPub, 33 }, { s->identity, 33 }, { out->p + start, out->n - start } };
    mac(k + 32, 32, "", parts, 3, m);
    put(out, m, 32);
    OPENSSL_cleanse(k, 80);
}

static SignalFfiError *whisper_decrypt(const Session *s, const uint8_t localPub[33], const uint8_t *msg, size_t n, Owned *out)
{
    uint8_t k[80], m[32];
    if (n < 37 || msg[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad whisper message");
    kdf(s->recv, 32, "MessageKeys", msg + 1, 4, k, 80);
    Part parts[] = { { s->identity, 33 }, { localPub, 33 }, { msg, n - 32 } };
    mac(k + 32, 32, "", parts, 3, m);
    if (!equal(m, msg + n - 32, 32)) { OPENSSL_cleanse(k, 80); return fail(ERR_VERIFICATION_FAILED, "message authentication failed"); }
    out->length = n - 37;
    out->base = malloc(out->length ? out->length : 1);
    aes_ctr(k, k + 64, msg + 5, out->length, out->base);
    OPENSSL_cleanse(k, 80);
    return NULL;
}

EXPORT SignalFfiError *signal_encrypt_message(Handle **out, Borrowed ptext, const Handle *address,
    const SessionStore *sessions, const IdentityStore *ids, uint64_t now)
{
    uint8_t priv[32], pub[33];
    uint32_t reg = 0;
    int found = 0;
    Session s;
    SignalFfiError *err;
    (void)now;
    if ((err = load_session(sessions, address, &s, &found))) return err;
    if (!found) return fail(ERR_INVALID_ARGUMENT, "no session for this address");
    if ((err = local_identity(ids, priv, pub))) return err;
    OPENSSL_cleanse(priv, 32);
    Buf b = { 0 };
    put8(&b, s.pending ? 3 : 2);
    if (s.pending) {
        if (ids->local_registration_id(ids->ctx, &reg)) return store_failed();
        put8(&b, 0); put32(&b, reg); put32(&b, s.pre); put32(&b, s.spk); put32(&b, s.kyber);
        put(&b, s.base, 33); put(&b, pub, 33);
    }
    whisper_encrypt(&s, pub, ptext.base, ptext.length, &b);
    if ((err = save_session(sessions, address, &s))) { free(b.p); return err; }
    *out = handle_new(MAGIC_CIPHERTEXT, b.p, b.n);
    free(b.p);
    return NULL;
}

EXPORT SignalFfiError *signal_ciphertext_message_type(uint8_t *out, const Handle *h)
{
    if (!handle_get(h, MAGIC_CIPHERTEXT)) return fail(ERR_INVALID_ARGUMENT, "not a ciphertext message");
    *out = h->data[0];
    return NULL;
}

EXPORT SignalFfiError *signal_ciphertext_message_serialize(Owned *out, const Handle *h)
{
    if (!handle_get(h, MAGIC_CIPHERTEXT)) return fail(ERR_INVALID_ARGUMENT, "not a ciphertext message");
    *out = owned_copy(h->data + 1, h->len - 1);
    return NULL;
}

EXPORT SignalFfiError *signal_ciphertext_message_destroy(Handle *h) { return handle_destroy(h); }

EXPORT SignalFfiError *signal_decrypt_message(Owned *out, Borrowed message, const Handle *address,
    const SessionStore *sessions, const IdentityStore *ids)
{
    uint8_t priv[32], pub[33];
    int found = 0;
    Session s;
    SignalFfiError *err;
    if ((err = load_session(sessions, address, &s, &found))) return err;
    if (!found) return fail(ERR_INVALID_ARGUMENT, "no session for this address");
    if ((err = local_identity(ids, priv, pub))) return err;
    OPENSSL_cleanse(priv, 32);
    if ((err = whisper_decrypt(&s, pub, message.base, message.length, out))) return err;
    if (!s.pending) return NULL;
    s.pending = 0;
    if ((err = save_session(sessions, address, &s))) { free(out->base); *out = (Owned){ 0 }; }
    return err;
}

static SignalFfiError *load_key_record(int (*load)(void *, Handle **, uint32_t), void *ctx, uint32_t id, uint32_t magic, size_t privAt, uint8_t priv[32])
{
    Handle *h = NULL;
    if (load(ctx, &h, id)) return store_failed();
    int ok = handle_get(h, magic) && h->len >= privAt + 32;
    if (ok) memcpy(priv, h->data + privAt, 32);
    handle_destroy(h);
    return ok ? NULL : fail(ERR_INVALID_KEY, "pre-key not found");
}

/* PreKey 消息：0|reg u32|preId u32|spkId u32|kyberId u32|baseKey33|identity33|whisper（id 无则 0xFFFFFFFF） */
EXPORT SignalFfiError *signal_decrypt_pre_key_message(Owned *out, Borrowed message, const Handle *address,
    const SessionStore *sessions, const IdentityStore *ids, const PreKeyStore *preKeys,
    const SignedPreKeyStore *signedPreKeys, const KyberPreKeyStore *kyberPreKeys)
{
    uint8_t ikPriv[32], ikPub[33], spk[32], pre[32], kyber[32];
    int found = 0;
    Session s, old;
    SignalFfiError *err;
    Rd r = { message.base, message.length, 1 };
    const uint8_t *v = take(&r, 1);
    memset(&s, 0, sizeof s);
    s.reg = take32(&r);
    uint32_t preId = take32(&r), spkId = take32(&r), kyberId = take32(&r);
    const uint8_t *base = take(&r, 33), *identity = take(&r, 33);
    if (!r.ok || v[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad pre-key message");
    if ((err = local_identity(ids, ikPriv, ikPub))) return err;
    if ((err = load_session(sessions, address, &old, &found))) goto done;
    if (found && equal(old.base, base, 33) && equal(old.identity, identity, 33)) {
        s = old;   /* 同一 baseKey 的后续 PreKey 消息：会话已建立 */
        found = 2;
    } else {
        if ((err = check_trusted(ids, address, identity, 1))) goto done;
        if ((err = load_key_record(signedPreKeys->load, signedPreKeys->ctx, spkId, MAGIC_SIGNED, 46, spk))) goto done;
        if (preId != NO_ID && (err = load_key_record(preKeys->load, preKeys->ctx, preId, MAGIC_PREKEY, 38, pre))) goto done;
        if (kyberId != NO_ID && (err = load_key_record(kyberPreKeys->load, kyberPreKeys->ctx, kyberId, MAGIC_KYBER, 46, kyber))) goto done;
        Buf secret = { 0 };
        int ok = dh_into(&secret, spk, identity) && dh_into(&secret, ikPriv, base) && dh_into(&secret, spk, base)
            && (preId == NO_ID || dh_into(&secret, pre, base)) && (kyberId == NO_ID || dh_into(&secret, kyber, base));
        if (!ok) { free(secret.p); err = fail(ERR_INVALID_KEY, "key agreement failed"); goto done; }
        derive_chains(&secret, base, &s, 0);
        memcpy(s.identity, identity, 33); memcpy(s.base, base, 33);
        s.pre = s.spk = s.kyber = NO_ID;
    }
    if ((err = whisper_decrypt(&s, ikPub, r.p, r.n, out))) goto done;
    if (found != 2) {
        if ((err = save_identity(ids, address, identity)) || (err = save_session(sessions, address, &s))) goto fail_out;
        if (preId != NO_ID && preKeys->remove(preKeys->ctx, preId)) { err = store_failed(); goto fail_out; }
        if (kyberId != NO_ID) {
            Handle *b = handle_new(MAGIC_PUBLIC, base, 33);
            int rc = kyberPreKeys->mark_used(kyberPreKeys->ctx, kyberId, spkId, b);
            handle_destroy(b);
            if (rc) { err = store_failed(); goto fail_out; }
        }
    }
    goto done;
fail_out:
    free(out->base); *out = (Owned){ 0 };
done:
    OPENSSL_cleanse(ikPriv, 32); OPENSSL_cleanse(spk, 32); OPENSSL_cleanse(pre, 32); OPENSSL_cleanse(kyber, 32);
    return err;
}

/* -- 发送者密钥 -- */

static SignalFfiError *load_sender_key(const SenderKeyStore *st, const Handle *sender, Uuid dist, uint8_t rec[74], int *found)
{
    Handle *h = NULL;
    if (st->load(st->ctx, &h, sender, dist)) return store_failed();
    *found = h != NULL;
    if (!h) return NULL;
    int ok = handle_get(h, MAGIC_SENDERKEY) && h->len == 74;
    if (ok) memcpy(rec, h->data, 74);
    handle_destroy(h);
    return ok ? NULL : fail(ERR_INVALID_ARGUMENT, "bad sender key record");
}

static SignalFfiError *save_sender_key(const SenderKeyStore *st, const Handle *sender, Uuid dist, const uint8_t rec[74])
{
    Handle *h = handle_new(MAGIC_SENDERKEY, rec, 74);
    int rc = st->store(st->ctx, sender, dist, h);
    handle_destroy(h);
    return rc ? store_failed() : NULL;
}

/* SenderKeyRecord = 0|chainId u32|iteration u32|chainKey32|signingKey33；SKDM = 0|distId16|chainId|iteration|chainKey32|signingKey33 */
EXPORT SignalFfiError *signal_sender_key_distribution_message_create(Owned *out, const Handle *sender, Uuid dist, const SenderKeyStore *st)
{
    uint8_t rec[74], priv[32];
    int found = 0;
    SignalFfiError *err = load_sender_key(st, sender, dist, rec, &found);
    if (err) return err;
    if (!found) {
        rec[0] = 0;
        if (RAND_bytes(rec + 1, 4) != 1 || RAND_bytes(rec + 9, 32) != 1 || RAND_bytes(priv, 32) != 1 || !x25519_public(priv, rec + 41))
            return fail(ERR_INTERNAL, "no randomness");
        put_u32(rec + 5, 0);
        if ((err = save_sender_key(st, sender, dist, rec))) return err;
    }
    Buf b = { 0 };
    put8(&b, 0); put(&b, dist.bytes, 16); put(&b, rec + 1, 73);
    *out = owned_buf(&b);
    return NULL;
}

EXPORT SignalFfiError *signal_process_sender_key_distribution_message(const Handle *sender, Borrowed skdm, const SenderKeyStore *st)
{
    uint8_t rec[74];
    Uuid dist;
    if (skdm.length != 90 || skdm.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad sender key distribution message");
    memcpy(dist.bytes, skdm.base + 1, 16);
    rec[0] = 0;
    memcpy(rec + 1, skdm.base + 17, 73);
    return save_sender_key(st, sender, dist, rec);
}

/* SenderKeyMessage = 0|distId16|chainId u32|iteration u32|AES-CTR(aes, iv, 明文)|签名64（signingKey 的替身签名，覆盖前面各字节）；
   aes|iv = kdf(chainKey, "SenderKeyMessage"|iteration, 48) */
EXPORT SignalFfiError *signal_group_encrypt_message(Owned *out, const Handle *sender, Uuid dist, Borrowed ptext, const SenderKeyStore *st)
{
    uint8_t rec[74], k[48], sig[64];
    int found = 0;
    SignalFfiError *err = load_sender_key(st, sender, dist, rec, &found);
    if (err) return err;
    if (!found) return fail(ERR_INVALID_ARGUMENT, "no sender key for this distribution");
    uint32_t it = get_u32(rec + 5);
    kdf(rec + 9, 32, "SenderKeyMessage", rec + 5, 4, k, 48);
    Buf b = { 0 };
    put8(&b, 0); put(&b, dist.bytes, 16); put(&b, rec + 1, 8);
    put(&b, ptext.base, ptext.length);
    aes_ctr(k, k + 32, ptext.base, ptext.length, b.p + b.n - ptext.length);
    sign_with(rec + 41, b.p, b.n, sig);
    put(&b, sig, 64);
    put_u32(rec + 5, it + 1);
    OPENSSL_cleanse(k, 48);
    if ((err = save_sender_key(st, sender, dist, rec))) { free(b.p); return err; }
    *out = owned_buf(&b);
    return NULL;
}

EXPORT SignalFfiError *signal_group_decrypt_message(Owned *out, const Handle *sender, Borrowed ctext, const SenderKeyStore *st)
{
    uint8_t rec[74], k[48];
    Uuid dist;
    int found = 0;
    if (ctext.length < 89 || ctext.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad sender key message");
    memcpy(dist.bytes, ctext.base + 1, 16);
    SignalFfiError *err = load_sender_key(st, sender, dist, rec, &found);
    if (err) return err;
    if (!found) return fail(ERR_INVALID_ARGUMENT, "no sender key for this distribution");
    if (!equal(rec + 1, ctext.base + 17, 4)) return fail(ERR_INVALID_ARGUMENT, "unknown sender key chain");
    if (!verify_with(rec + 41, ctext.base, ctext.length - 64, ctext.base + ctext.length - 64))
        return fail(ERR_VERIFICATION_FAILED, "sender key message signature invalid");
    kdf(rec + 9, 32, "SenderKeyMessage", ctext.base + 21, 4, k, 48);
    out->length = ctext.length - 89;
    out->base = malloc(out->length ? out->length : 1);
    aes_ctr(k, k + 32, ctext.base + 25, out->length, out->base);
    OPENSSL_cleanse(k, 48);
    return NULL;
}

/* -- 密封发送者 --
   SenderCertificate = 0|expires u64(ms)|device u32|identity33|nameLen u16|name|signer33|签名64（signer 的替身签名，覆盖前面各字节）
   外层 = 0|eph33|AES-CTR(aes, iv, 内层)|HMAC(mac, 0|eph33|密文)；aes|mac|iv = kdf(DH(eph, 收方身份), "SealedSender"|eph33|收方身份33, 80)
   内层 = certLen u32|cert|type u8|groupIdLen u16|groupId|msgLen u32|msg|HMAC(kdf(DH(发方身份, 收方身份), "SealedSenderStatic"|eph33, 32), 内层前面各字节)
   type：2 Whisper，3 PreKey，7 SenderKey */

typedef struct { uint64_t expires; uint32_t device; const uint8_t *identity; char *name; } Certificate;

static SignalFfiError *certificate_read(const uint8_t *d, size_t n, uint64_t now, Certificate *c)
{
    Rd r = { d, n, 1 };
    const uint8_t *v = take(&r, 1);
    c->expires = take64(&r); c->device = take32(&r); c->identity = take(&r, 33);
    const uint8_t *len = take(&r, 2);
    size_t nameLen = len ? ((size_t)len[0] << 8 | len[1]) : 0;
    const uint8_t *name = take(&r, nameLen), *signer = take(&r, 33), *sig = take(&r, 64);
    if (!r.ok || r.n != 0 || v[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad sender certificate");
    if (!verify_with(signer, d, n - 64, sig)) return fail(ERR_VERIFICATION_FAILED, "sender certificate signature invalid");
    if (c->expires <= now) return fail(ERR_EXPIRED, "sender certificate expired");
    c->name = malloc(nameLen + 1);
    memcpy(c->name, name, nameLen); c->name[nameLen] = 0;
    return NULL;
}

EXPORT SignalFfiError *signal_sealed_sender_encrypt(Owned *out, const Handle *destination, Borrowed certificate,
    uint8_t type, Borrowed message, Borrowed groupId, const IdentityStore *ids)
{
    uint8_t priv[32], pub[33], eph[32], ephPub[33], s[32], k[80], sk[32], m[32];
    Handle *rh = NULL;
    SignalFfiError *err;
    if ((err = local_identity(ids, priv, pub))) return err;
    if (ids->get_identity(ids->ctx, &rh, destination)) return store_failed();
    if (!handle_get(rh, MAGIC_PUBLIC)) { handle_destroy(rh); return fail(ERR_INVALID_KEY, "no identity key for the recipient"); }
    uint8_t recipient[33];
    memcpy(recipient, rh->data, 33);
    handle_destroy(rh);
    if (RAND_bytes(eph, 32) != 1 || !x25519_public(eph, ephPub)) return fail(ERR_INTERNAL, "no randomness");
    Buf in = { 0 };
    put32(&in, (uint32_t)certificate.length); put(&in, certificate.base, certificate.length);
    put8(&in, type);
    uint8_t gl[2] = { (uint8_t)(groupId.length >> 8), (uint8_t)groupId.length };
    put(&in, gl, 2); put(&in, groupId.base, groupId.length);
    put32(&in, (uint32_t)message.length); put(&in, message.base, message.length);
    int ok = x25519(priv, recipient, s);
    if (ok) { kdf(s, 32, "SealedSenderStatic", ephPub, 33, sk, 32); hmac256(sk, 32, in.p, in.n, m); put(&in, m, 32); }
    ok = ok && x25519(eph, recipient, s);
    OPENSSL_cleanse(priv, 32); OPENSSL_cleanse(eph, 32);
    if (!ok) { free(in.p); return fail(ERR_INVALID_KEY, "key agreement failed"); }
    Part info[] = { { ephPub, 33 }, { recipient, 33 } };
    uint8_t *extra; size_t extraLen = join(&extra, "", info, 2);
    kdf(s, 32, "SealedSender", extra, extraLen, k, 80);
    free(extra);
    Buf b = { 0 };
    put8(&b, 0); put(&b, ephPub, 33);
    put(&b, in.p, in.n);
    aes_ctr(k, k + 64, in.p, in.n, b.p + 34);
    hmac256(k + 32, 32, b.p, b.n, m);
    put(&b, m, 32);
    OPENSSL_cleanse(in.p, in.n); free(in.p); OPENSSL_cleanse(k, 80); OPENSSL_cleanse(s, 32);
    *out = owned_buf(&b);
    return NULL;
}

EXPORT SignalFfiError *signal_sealed_sender_decrypt(Owned *out, char **outSender, uint32_t *outDevice, Borrowed ctext, uint64_t now,
    const IdentityStore *ids, const SessionStore *sessions, const PreKeyStore *preKeys, const SignedPreKeyStore *signedPreKeys,
    const KyberPreKeyStore *kyberPreKeys, const SenderKeyStore *senderKeys)
{
    uint8_t priv[32], pub[33], s[32], k[80], sk[32], m[32];
    SignalFfiError *err;
    Certificate cert = { 0 };
    if (ctext.length < 1 + 33 + 32 || ctext.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad sealed sender message");
    if ((err = local_identity(ids, priv, pub))) return err;
    const uint8_t *ephPub = ctext.base + 1;
    if (!x25519(priv, ephPub, s)) { OPENSSL_cleanse(priv, 32); return fail(ERR_INVALID_KEY, "key agreement failed"); }
    Part info[] = { { ephPub, 33 }, { pub, 33 } };
    uint8_t *extra; size_t extraLen = join(&extra, "", info, 2);
    kdf(s, 32, "SealedSender", extra, extraLen, k, 80);
    free(extra);
    hmac256(k + 32, 32, ctext.base, ctext.length - 32, m);
    if (!equal(m, ctext.base + ctext.length - 32, 32)) { OPENSSL_cleanse(priv, 32); return fail(ERR_VERIFICATION_FAILED, "sealed sender authentication failed"); }
    size_t n = ctext.length - 66;
    uint8_t *in = malloc(n ? n : 1);
    aes_ctr(k, k + 64, ctext.base + 34, n, in);
    Rd r = { in, n, 1 };
    uint32_t certLen = take32(&r);
    const uint8_t *certBytes = take(&r, certLen), *type = take(&r, 1), *gl = take(&r, 2);
    take(&r, gl ? ((size_t)gl[0] << 8 | gl[1]) : 0);
    uint32_t msgLen = take32(&r);
    const uint8_t *msg = take(&r, msgLen), *staticMac = take(&r, 32);
    Handle *address = NULL;
    if (!r.ok || r.n != 0) { err = fail(ERR_INVALID_ARGUMENT, "bad sealed sender content"); goto done; }
    if ((err = certificate_read(certBytes, certLen, now, &cert))) goto done;
    if (!x25519(priv, cert.identity, s)) { err = fail(ERR_INVALID_KEY, "key agreement failed"); goto done; }
    kdf(s, 32, "SealedSenderStatic", ephPub, 33, sk, 32);
    hmac256(sk, 32, in, (size_t)(staticMac - in), m);
    if (!equal(m, staticMac, 32)) { err = fail(ERR_VERIFICATION_FAILED, "sender does not hold the certificate's identity key"); goto done; }
    signal_address_new(&address, cert.name, cert.device);
    Borrowed inner = { msg, msgLen };
    if (type[0] == 2) err = signal_decrypt_message(out, inner, address, sessions, ids);
    else if (type[0] == 3) err = signal_decrypt_pre_key_message(out, inner, address, sessions, ids, preKeys, signedPreKeys, kyberPreKeys);
    else if (type[0] == 7) err = signal_group_decrypt_message(out, address, inner, senderKeys);
    else err = fail(ERR_INVALID_ARGUMENT, "unknown sealed message type");
    if (!err) { *outSender = cert.name; cert.name = NULL; *outDevice = cert.device; }
done:
    handle_destroy(address);
    free(cert.name);
    OPENSSL_cleanse(in, n); free(in);
    OPENSSL_cleanse(priv, 32); OPENSSL_cleanse(k, 80); OPENSSL_cleanse(s, 32);
    return err;
}

/* ---- SVR2 的 enclave 会话（没有 SGX，没有证明）-----------------------------------
 * enclave 开场 = 0|S33（服务器这次连接的临时公钥）；客户端取临时密钥 c，初始请求 = 0|C33；
 * k = kdf(X25519(c, S), "Svr2Session"|mrenclave|S33|C33, 64)：前 32 字节客户端→服务器，后 32 字节服务器→客户端；
 * 服务器的握手回应 = 0|HMAC-SHA256(k 的后 32 字节, "Svr2Handshake")；
 * 之后每条 = 0|nonce12|AES-256-GCM(本方向的键, nonce, 明文)|tag16。时间戳不用（没有要过期的证明）。 */

enum { MAGIC_SVR2 = 0x53565231, SVR2_SEND = 33, SVR2_RECV = 65, SVR2_READY = 97, SVR2_LEN = 98 };

EXPORT SignalFfiError *signal_svr2_client_new(Handle **out, Borrowed mrenclave, Borrowed attestation, uint64_t now)
{
    uint8_t d[SVR2_LEN] = { 0 }, c[32], s[32], *info;
    (void)now;
    if (!mrenclave.length || attestation.length != 34 || attestation.base[0] != 0) return fail(ERR_INVALID_ARGUMENT, "bad SVR2 handshake start");
    if (RAND_bytes(c, 32) != 1 || !x25519_public(c, d)) return fail(ERR_INTERNAL, "no randomness");
    int ok = x25519(c, attestation.base + 1, s);
    OPENSSL_cleanse(c, 32);
    if (!ok) return fail(ERR_INVALID_KEY, "bad enclave key");
    Part parts[] = { { mrenclave.base, mrenclave.length }, { attestation.base + 1, 33 }, { d, 33 } };
    size_t n = join(&info, "", parts, 3);
    ok = kdf(s, 32, "Svr2Session", info, n, d + SVR2_SEND, 64);
    free(info);
    OPENSSL_cleanse(s, 32);
    if (!ok) return fail(ERR_INTERNAL, "HKDF failed");
    *out = handle_new(MAGIC_SVR2, d, SVR2_LEN);
    OPENSSL_cleanse(d, SVR2_LEN);
    return NULL;
}

EXPORT SignalFfiError *signal_sgx_client_state_initial_request(Owned *out, const Handle *client)
{
    uint8_t req[34] = { 0 };
    if (!handle_get(client, MAGIC_SVR2)) return fail(ERR_INVALID_ARGUMENT, "not an SVR2 client");
    memcpy(req + 1, client->data, 33);
    *out = owned_copy(req, 34);
    return NULL;
}

EXPORT SignalFfiError *signal_sgx_client_state_complete_handshake(Handle *client, Borrowed handshake)
{
    uint8_t m[32];
    if (!handle_get(client, MAGIC_SVR2)) return fail(ERR_INVALID_ARGUMENT, "not an SVR2 client");
    hmac256(client->data + SVR2_RECV, 32, (const uint8_t *)"Svr2Handshake", 13, m);
    if (handshake.length != 33 || handshake.base[0] != 0 || !equal(m, handshake.base + 1, 32))
        return fail(ERR_VERIFICATION_FAILED, "SVR2 handshake does not match");
    client->data[SVR2_READY] = 1;
    return NULL;
}

EXPORT SignalFfiError *signal_sgx_client_state_established_send(Owned *out, Handle *client, Borrowed plaintext)
{
    if (!handle_get(client, MAGIC_SVR2) || !client->data[SVR2_READY]) return fail(ERR_INVALID_ARGUMENT, "SVR2 session not established");
    size_t total = 1 + 12 + plaintext.length + 16;
    uint8_t *res = malloc(total);
    int n = 0;
    res[0] = 0;
    if (RAND_bytes(res + 1, 12) != 1) { free(res); return fail(ERR_INTERNAL, "no randomness"); }
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    EVP_EncryptInit_ex(c, EVP_aes_256_gcm(), NULL, client->data + SVR2_SEND, res + 1);
    EVP_EncryptUpdate(c, res + 13, &n, plaintext.base, (int)plaintext.length);
    EVP_EncryptFinal_ex(c, res + 13 + n, &n);
    EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, 16, res + 13 + plaintext.length);
    EVP_CIPHER_CTX_free(c);
    *out = (Owned){ res, total };
    return NULL;
}

EXPORT SignalFfiError *signal_sgx_client_state_established_recv(Owned *out, Handle *client, Borrowed ciphertext)
{
    if (!handle_get(client, MAGIC_SVR2) || !client->data[SVR2_READY]) return fail(ERR_INVALID_ARGUMENT, "SVR2 session not established");
    if (ciphertext.length < 1 + 12 + 16 || ciphertext.base[0] != 0) return fail(ERR_VERIFICATION_FAILED, "bad SVR2 message");
    size_t len = ciphertext.length - 29;
    uint8_t *plain = malloc(len ? len : 1);
    int n = 0, ok;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    EVP_DecryptInit_ex(c, EVP_aes_256_gcm(), NULL, client->data + SVR2_RECV, ciphertext.base + 1);
    EVP_DecryptUpdate(c, plain, &n, ciphertext.base + 13, (int)len);
    EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, 16, (void *)(ciphertext.base + 13 + len));
    ok = EVP_DecryptFinal_ex(c, plain + n, &n) > 0;
    EVP_CIPHER_CTX_free(c);
    if (!ok) { free(plain); return fail(ERR_VERIFICATION_FAILED, "SVR2 message decryption failed"); }
    *out = (Owned){ plain, len };
    return NULL;
}

EXPORT SignalFfiError *signal_sgx_client_state_destroy(Handle *client) { return handle_destroy(client); }

/* ---- CDSI 号码查找（net）---------------------------------------------------
 * 真的 libsignal 经连接管理器连到 CDSI 飞地；替身没有飞地：一次查找就是一个 HTTP/1.1 请求，
 * 发到连接管理器建立时进程环境变量 SIGNAL_SERVER_URL（http://主机:端口，服务器替身）的 POST /v1/cdsi/lookup，
 * Authorization: Basic base64(目录用户名:口令)（调用方从 GET /v2/directory/auth 取得）。正文是文本行：
 *   请求：每个号码 "e164 +号码"，上次查过的 "prev +号码"，带上次的令牌时 "token hex"；
 *   回应（200）：第一行 "token hex"，其后每个找到的号码一行 "+号码 aci pni"（UUID 的 32 位 hex）。
 * 异步入口（promise）各开一个线程，做完调 complete(error, &结果, context)；取消 = 关掉那次请求的 socket。 */
#include <pthread.h>
#include <unistd.h>
#include <netdb.h>
#include <sys/socket.h>
#ifndef MSG_NOSIGNAL
#define MSG_NOSIGNAL 0
#endif

typedef struct { void (*complete)(SignalFfiError *, const void *, const void *); const void *context; uint64_t cancellation_id; } CPromise;
typedef struct { pthread_mutex_t lock; uint64_t next_id; uint64_t ids[64]; int fds[64]; } AsyncContext;
typedef struct { char *user_agent; char *url; } ConnectionManager;
typedef struct { char **items; size_t n; } Strings;
typedef struct { Strings e164s, previous; Owned token; } LookupRequest;
typedef struct { uint64_t e164; uint8_t aci[16]; uint8_t pni[16]; } LookupEntry;
typedef struct { LookupEntry *base; size_t length; } LookupEntryList;
typedef struct { LookupEntryList entries; int32_t debug_permits_used; } LookupResponse;
typedef struct { Owned token; LookupEntryList entries; int32_t permits; } CdsiLookup;

static void strings_add(Strings *s, const char *v)
{
    s->items = realloc(s->items, (s->n + 1) * sizeof *s->items);
    s->items[s->n++] = strdup(v);
}

static void strings_free(Strings *s)
{
    for (size_t i = 0; i < s->n; i++) free(s->items[i]);
    free(s->items);
}

EXPORT SignalFfiError *signal_tokio_async_context_new(AsyncContext **out)
{
    *out = calloc(1, sizeof **out);
    pthread_mutex_init(&(*out)->lock, NULL);
    return NULL;
}

/* 在途请求的 socket 记在 ids/fds 的空位上；取消时 shutdown，线程的读写随即失败 */
static void async_track(AsyncContext *rt, uint64_t id, int fd)
{
    pthread_mutex_lock(&rt->lock);
    for (int i = 0; i < 64; i++)
        if (fd >= 0 ? rt->ids[i] == 0 : rt->ids[i] == id) { rt->ids[i] = fd >= 0 ? id : 0; rt->fds[i] = fd; break; }
    pthread_mutex_unlock(&rt->lock);
}

EXPORT SignalFfiError *signal_tokio_async_context_cancel(AsyncContext *rt, uint64_t id)
{
    pthread_mutex_lock(&rt->lock);
    for (int i = 0; i < 64; i++)
        if (id && rt->ids[i] == id) shutdown(rt->fds[i], SHUT_RDWR);
    pthread_mutex_unlock(&rt->lock);
    return NULL;
}

EXPORT SignalFfiError *signal_bridged_string_map_new(Strings **out, uint32_t capacity)
{
    (void)capacity;
    *out = calloc(1, sizeof **out);
    return NULL;
}

EXPORT SignalFfiError *signal_bridged_string_map_destroy(Strings *map)
{
    if (map) { strings_free(map); free(map); }
    return NULL;
}

/* 环境（staging / production）换成 SIGNAL_SERVER_URL 的地址；远程配置表归连接管理器（替身不用其中的项，收下即释放） */
EXPORT SignalFfiError *signal_connection_manager_new(ConnectionManager **out, uint8_t environment, const char *userAgent, Strings *remoteConfig, uint8_t buildVariant)
{
    (void)environment; (void)buildVariant;
    const char *url = getenv("SIGNAL_SERVER_URL");
    ConnectionManager *m = calloc(1, sizeof *m);
    m->user_agent = strdup(userAgent ? userAgent : "");
    m->url = url && *url ? strdup(url) : NULL;
    signal_bridged_string_map_destroy(remoteConfig);
    *out = m;
    return NULL;
}

EXPORT SignalFfiError *signal_connection_manager_destroy(ConnectionManager *m)
{
    if (m) { free(m->user_agent); free(m->url); free(m); }
    return NULL;
}

EXPORT SignalFfiError *signal_lookup_request_new(LookupRequest **out)
{
    *out = calloc(1, sizeof **out);
    return NULL;
}

static SignalFfiError *check_e164(const char *e164)
{
    if (!e164 || e164[0] != '+' || strlen(e164) < 2 || strspn(e164 + 1, "0123456789") != strlen(e164 + 1))
        return fail(ERR_INVALID_ARGUMENT, "bad e164");
    return NULL;
}

EXPORT SignalFfiError *signal_lookup_request_add_e164(LookupRequest *r, const char *e164)
{
    SignalFfiError *err = check_e164(e164);
    if (!err) strings_add(&r->e164s, e164);
    return err;
}

EXPORT SignalFfiError *signal_lookup_request_add_previous_e164(LookupRequest *r, const char *e164)
{
    SignalFfiError *err = check_e164(e164);
    if (!err) strings_add(&r->previous, e164);
    return err;
}

EXPORT SignalFfiError *signal_lookup_request_set_token(LookupRequest *r, Borrowed token)
{
    free(r->token.base);
    r->token = owned_copy(token.base, token.length);
    return NULL;
}

EXPORT SignalFfiError *signal_lookup_request_destroy(LookupRequest *r)
{
    if (!r) return NULL;
    strings_free(&r->e164s); strings_free(&r->previous); free(r->token.base); free(r);
    return NULL;
}

static void hex(const uint8_t *p, size_t n, char *out)
{
    for (size_t i = 0; i < n; i++) sprintf(out + 2 * i, "%02x", p[i]);
    out[2 * n] = 0;
}

static int unhex(const char *s, uint8_t *out, size_t n)
{
    for (size_t i = 0; i < n; i++)
        if (sscanf(s + 2 * i, "%2hhx", &out[i]) != 1) return 0;
    return 1;
}


typedef struct { CPromise promise; AsyncContext *rt; char *url, *user_agent, *auth; Buf body; int32_t permits; } LookupJob;

/* 连上 SIGNAL_SERVER_URL 的主机与端口，发请求，读到对方关闭；返回 HTTP 状态码，回应在 *resp（以 0 结尾） */
static SignalFfiError *http_post(LookupJob *job, int *status, Buf *resp)
{
    const char *url = job->url;
    if (!url) return fail(ERR_INTERNAL, "SIGNAL_SERVER_URL is not set: no CDSI server");
    if (strncmp(url, "http://", 7) != 0) return fail(ERR_INVALID_ARGUMENT, "SIGNAL_SERVER_URL must be http://host:port");
    char host[256], port[16] = "80";
    const char *h = url + 7, *end = h + strcspn(h, ":/"), *path = end + strcspn(end, "/");
    if ((size_t)(end - h) >= sizeof host || path - end > 8) return fail(ERR_INVALID_ARGUMENT, "bad SIGNAL_SERVER_URL");
    memcpy(host, h, end - h); host[end - h] = 0;
    if (*end == ':') snprintf(port, sizeof port, "%.*s", (int)(path - end - 1), end + 1);
    size_t prefix = strlen(path);
    while (prefix && path[prefix - 1] == '/') prefix--;

    struct addrinfo hints = { 0 }, *ai = NULL;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &ai) != 0) return fail(ERR_INTERNAL, "CDSI server address not found");
    int fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
    if (fd >= 0) async_track(job->rt, job->promise.cancellation_id, fd);
    int connected = fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) == 0;
    freeaddrinfo(ai);
    if (!connected)
    {
        if (fd >= 0) { async_track(job->rt, job->promise.cancellation_id, -1); close(fd); }
        return fail(ERR_INTERNAL, "cannot connect to the CDSI server");
    }

    SignalFfiError *err = NULL;
    char head[1024];
    int n = snprintf(head, sizeof head,
        "POST %.*s/v1/cdsi/lookup HTTP/1.1\r\nHost: %s:%s\r\nUser-Agent: %.200s\r\nAuthorization: Basic %.400s\r\n"
        "Content-Type: text/plain\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
        (int)prefix, path, host, port, job->user_agent, job->auth, job->body.n);
    Buf req = { 0 };
    put(&req, head, (size_t)n); put(&req, job->body.p, job->body.n);
    for (size_t sent = 0; sent < req.n; )
    {
        ssize_t k = send(fd, req.p + sent, req.n - sent, MSG_NOSIGNAL);
        if (k <= 0) { err = fail(ERR_INTERNAL, "CDSI request failed"); break; }
        sent += (size_t)k;
    }
    free(req.p);
    char chunk[4096];
    ssize_t k = 0;
    while (!err && (k = recv(fd, chunk, sizeof chunk, 0)) > 0) put(resp, chunk, (size_t)k);
    put8(resp, 0);
    if (!err && (k < 0 || sscanf((char *)resp->p, "HTTP/1.%*d %d", status) != 1))
        err = fail(ERR_INTERNAL, "CDSI request cancelled or answered badly");
    async_track(job->rt, job->promise.cancellation_id, -1);
    close(fd);
    return err;
}

EXPORT SignalFfiError *signal_cdsi_lookup_destroy(CdsiLookup *lookup)
{
    if (!lookup) return NULL;
    free(lookup->token.base); free(lookup->entries.base); free(lookup);
    return NULL;
}

static SignalFfiError *lookup_parse(const char *body, CdsiLookup *lookup)
{
    char tokenHex[129], e164[32], aci[33], pni[33];
    int used = 0;
    if (sscanf(body, "token %128s%n", tokenHex, &used) != 1 || strlen(tokenHex) % 2) return fail(ERR_INTERNAL, "CDSI answer has no token");
    lookup->token.length = strlen(tokenHex) / 2;
    lookup->token.base = malloc(lookup->token.length + 1);
    unhex(tokenHex, lookup->token.base, lookup->token.length);
    for (body += used; sscanf(body, " %31s %32s %32s%n", e164, aci, pni, &used) == 3; body += used)
    {
        LookupEntryList *l = &lookup->entries;
        l->base = realloc(l->base, (l->length + 1) * sizeof *l->base);
        LookupEntry *e = &l->base[l->length++];
        e->e164 = strtoull(e164 + 1, NULL, 10);
        if (!unhex(aci, e->aci, 16) || !unhex(pni, e->pni, 16)) return fail(ERR_INTERNAL, "bad CDSI answer");
    }
    return NULL;
}

static void *lookup_run(void *arg)
{
    LookupJob *job = arg;
    int status = 0;
    Buf resp = { 0 };
    CdsiLookup *lookup = calloc(1, sizeof *lookup);
    lookup->permits = job->permits;
    SignalFfiError *err = http_post(job, &status, &resp);
    if (!err && status == 401) err = fail(ERR_VERIFICATION_FAILED, "CDSI refused the directory credentials");
    else if (!err && status != 200) { char m[64]; snprintf(m, sizeof m, "CDSI answered %d", status); err = fail(ERR_INVALID_ARGUMENT, m); }
    const char *body = err ? NULL : strstr((char *)resp.p, "\r\n\r\n");
    if (!err) err = lookup_parse(body ? body + 4 : "", lookup);
    if (err) { signal_cdsi_lookup_destroy(lookup); lookup = NULL; }
    job->promise.complete(err, err ? NULL : &lookup, job->promise.context);
    free(resp.p); free(job->url); free(job->user_agent); free(job->auth); free(job->body.p); free(job);
    return NULL;
}

/* 给 promise 一个取消号，在新线程里跑 run(job)；job 的第一个成员是 promise 的副本 */
static void promise_start(CPromise *promise, AsyncContext *rt, void *(*run)(void *), CPromise *job)
{
    pthread_mutex_lock(&rt->lock);
    promise->cancellation_id = ++rt->next_id;
    pthread_mutex_unlock(&rt->lock);
    *job = *promise;
    pthread_t t;
    pthread_create(&t, NULL, run, job);
    pthread_detach(t);
}

EXPORT SignalFfiError *signal_cdsi_lookup_new(CPromise *promise, AsyncContext *rt, const ConnectionManager *m,
    const char *username, const char *password, const LookupRequest *request)
{
    if (!promise || !rt || !m || !request || !username || !password) return fail(ERR_INVALID_ARGUMENT, "null argument");
    LookupJob *job = calloc(1, sizeof *job);
    job->rt = rt;
    job->url = m->url ? strdup(m->url) : NULL;
    job->user_agent = strdup(m->user_agent);
    size_t credLen = strlen(username) + 1 + strlen(password);
    char *cred = malloc(credLen + 1);
    sprintf(cred, "%s:%s", username, password);
    job->auth = malloc(4 * ((credLen + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)job->auth, (unsigned char *)cred, (int)credLen);
    OPENSSL_cleanse(cred, credLen); free(cred);
    for (size_t i = 0; i < request->e164s.n; i++) { put(&job->body, "e164 ", 5); put(&job->body, request->e164s.items[i], strlen(request->e164s.items[i])); put8(&job->body, '\n'); }
    for (size_t i = 0; i < request->previous.n; i++) { put(&job->body, "prev ", 5); put(&job->body, request->previous.items[i], strlen(request->previous.items[i])); put8(&job->body, '\n'); }
    if (request->token.length && request->token.length <= 64)
    {
        char t[129];
        hex(request->token.base, request->token.length, t);
        put(&job->body, "token ", 6); put(&job->body, t, strlen(t)); put8(&job->body, '\n');
    }
    job->permits = (int32_t)request->e164s.n;
    promise_start(promise, rt, lookup_run, &job->promise);
    return NULL;
}

EXPORT SignalFfiError *signal_cdsi_lookup_token(Owned *out, const CdsiLookup *lookup)
{
    if (!lookup) return fail(ERR_INVALID_ARGUMENT, "null lookup");
    *out = owned_copy(lookup->token.base, lookup->token.length);
    return NULL;
}

typedef struct { CPromise promise; LookupResponse response; } CompleteJob;

static void *complete_run(void *arg)
{
    CompleteJob *job = arg;
    job->promise.complete(NULL, &job->response, job->promise.context);
    free(job);
    return NULL;
}

/* 结果已在 lookup_new 时收到：交出条目（之后归调用方，用 signal_free_lookup_response_entry_list 释放） */
EXPORT SignalFfiError *signal_cdsi_lookup_complete(CPromise *promise, AsyncContext *rt, CdsiLookup *lookup)
{
    if (!promise || !rt || !lookup) return fail(ERR_INVALID_ARGUMENT, "null argument");
    CompleteJob *job = calloc(1, sizeof *job);
    job->response = (LookupResponse){ lookup->entries, lookup->permits };
    lookup->entries = (LookupEntryList){ 0 };
    promise_start(promise, rt, complete_run, &job->promise);
    return NULL;
}

EXPORT void signal_free_lookup_response_entry_list(LookupEntryList list) { free(list.base); }
