/*
 * Stand-in for the native helper library "libccrs" that the server calls through
 * P/Invoke. Written from the calls only (src/FTEncrypt.cs, src/HTTPProcessor.cs); it
 * provides just the two functions used there:
 *
 *   int ft_encrypt(unsigned char *in, unsigned char *out8)
 *     Password scramble for FTEncrypt.Encrypt: in is the NUL-terminated password,
 *     out8 receives 8 bytes. The 8 bytes are the first 8 bytes of SHA-256 of the
 *     password (deterministic, one-way). Returns 1 on success, 0 on failure.
 *
 *   int32_t convert_rsa_to_pvk(const char *inFileName, unsigned char *buf, int32_t capacity)
 *     For HTTPProcessor.GetPrivateKey: reads an unencrypted PEM RSA private key
 *     ("BEGIN RSA PRIVATE KEY" or PKCS#8 "BEGIN PRIVATE KEY") and writes it into buf
 *     as an unencrypted PVK blob (magic 0xB0B5F11E). Returns the blob length, -1 on
 *     any error (unreadable file, encrypted or non-RSA key), -2 if capacity is too small.
 *
 * Uses OpenSSL 3 (libcrypto).
 */
#include <stdint.h>
#include <string.h>
#include <openssl/bio.h>
#include <openssl/evp.h>
#include <openssl/pem.h>

int ft_encrypt(unsigned char *in, unsigned char *out8)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int mdlen = 0;

    if (!out8 || !in)
        return 0;
    if (!EVP_Digest(in, strlen((const char *)in), md, &mdlen, EVP_sha256(), NULL) || mdlen < 8)
        return 0;
    memcpy(out8, md, 8);
    return 1;
}

/* Refuse encrypted keys instead of letting OpenSSL prompt on the terminal. */
static int no_password(char *buf, int size, int rwflag, void *u)
{
    (void)buf; (void)size; (void)rwflag; (void)u;
    return -1;
}

int32_t convert_rsa_to_pvk(const char *inFileName, unsigned char *buf, int32_t capacity)
{
    BIO *in = NULL, *out = NULL;
    EVP_PKEY *key = NULL;
    char *data = NULL;
    long len;
    int32_t rc = -1;

    if (!inFileName || !buf || capacity <= 0)
        return -1;
    in = BIO_new_file(inFileName, "r");
    if (!in)
        goto done;
    key = PEM_read_bio_PrivateKey(in, NULL, no_password, NULL);
    if (!key || EVP_PKEY_get_base_id(key) != EVP_PKEY_RSA)
        goto done;
    out = BIO_new(BIO_s_mem());
    if (!out || i2b_PVK_bio(out, key, 0, NULL, NULL) <= 0)
        goto done;
    len = BIO_get_mem_data(out, &data);
    if (len <= 0 || !data)
        goto done;
    if (len > capacity) {
        rc = -2;
        goto done;
    }
    memcpy(buf, data, (size_t)len);
    rc = (int32_t)len;
done:
    BIO_free(out);
    EVP_PKEY_free(key);
    BIO_free(in);
    return rc;
}
