/* Selnenia.Crypto.EC: P-256 key generation and key encapsulation (plain ECDH) over OpenSSL's libcrypto,
 * for src/EcP256.cs. A public key or message that is not a point of P-256 leaves the outputs all zero. */
#include <string.h>
#include <openssl/bn.h>
#include <openssl/ec.h>
#include <openssl/obj_mac.h>

#define PUBLIC_KEY_SIZE 65  /* SEC1 uncompressed: 0x04, X, Y */
#define PRIVATE_KEY_SIZE 32
#define NONCE_SIZE 32
#define MESSAGE_SIZE 65
#define SHARED_SECRET_SIZE 32

typedef struct
{
	int public_key_size;
	int private_key_size;
	int nonce_size;
	int message_size;
	int shared_secret_size;
} ec_p256_params;

void ec_p256_get_params(ec_p256_params *result)
{
	result->public_key_size = PUBLIC_KEY_SIZE;
	result->private_key_size = PRIVATE_KEY_SIZE;
	result->nonce_size = NONCE_SIZE;
	result->message_size = MESSAGE_SIZE;
	result->shared_secret_size = SHARED_SECRET_SIZE;
}

/* Writes scalar*G, uncompressed, to out; returns 1 on success */
static int mul_base(const EC_GROUP *group, const BIGNUM *scalar, unsigned char *out, BN_CTX *ctx)
{
	EC_POINT *p = EC_POINT_new(group);
	int ok = p && EC_POINT_mul(group, p, scalar, NULL, NULL, ctx)
		&& EC_POINT_point2oct(group, p, POINT_CONVERSION_UNCOMPRESSED, out, PUBLIC_KEY_SIZE, ctx) == PUBLIC_KEY_SIZE;
	EC_POINT_free(p);
	return ok;
}

/* Writes the X coordinate of scalar*point (point uncompressed) to out; returns 1 on success */
static int mul_x(const EC_GROUP *group, const unsigned char *point, const BIGNUM *scalar, unsigned char *out, BN_CTX *ctx)
{
	EC_POINT *p = EC_POINT_new(group);
	EC_POINT *r = EC_POINT_new(group);
	BIGNUM *x = BN_new();
	int ok = p && r && x
		&& EC_POINT_oct2point(group, p, point, PUBLIC_KEY_SIZE, ctx)  /* fails off the curve */
		&& EC_POINT_mul(group, r, NULL, p, scalar, ctx)
		&& EC_POINT_get_affine_coordinates(group, r, x, NULL, ctx)
		&& BN_bn2binpad(x, out, SHARED_SECRET_SIZE) == SHARED_SECRET_SIZE;
	BN_free(x);
	EC_POINT_free(r);
	EC_POINT_free(p);
	return ok;
}

void ec_p256_generate_key(unsigned char *private_key, unsigned char *public_key)
{
	EC_GROUP *group = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
	BN_CTX *ctx = BN_CTX_new();
	BIGNUM *d = BN_new();
	int ok = group && ctx && d;
	/* d in [1, n-1] */
	while (ok && (ok = BN_priv_rand_range(d, EC_GROUP_get0_order(group))) && BN_is_zero(d))
		;
	ok = ok && BN_bn2binpad(d, private_key, PRIVATE_KEY_SIZE) == PRIVATE_KEY_SIZE
		&& mul_base(group, d, public_key, ctx);
	if (!ok)
	{
		memset(private_key, 0, PRIVATE_KEY_SIZE);
		memset(public_key, 0, PUBLIC_KEY_SIZE);
	}
	BN_clear_free(d);
	BN_CTX_free(ctx);
	EC_GROUP_free(group);
}

void ec_p256_encrypt(const unsigned char *public_key, const unsigned char *nonce, unsigned char *shared_secret, unsigned char *message)
{
	EC_GROUP *group = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
	BN_CTX *ctx = BN_CTX_new();
	BIGNUM *k = BN_new();
	/* k = nonce mod n; message = k*G; shared secret = X of k*public_key */
	int ok = group && ctx && k
		&& BN_bin2bn(nonce, NONCE_SIZE, k)
		&& BN_nnmod(k, k, EC_GROUP_get0_order(group), ctx)
		&& mul_base(group, k, message, ctx)
		&& mul_x(group, public_key, k, shared_secret, ctx);
	if (!ok)
	{
		memset(shared_secret, 0, SHARED_SECRET_SIZE);
		memset(message, 0, MESSAGE_SIZE);
	}
	BN_clear_free(k);
	BN_CTX_free(ctx);
	EC_GROUP_free(group);
}

void ec_p256_decrypt(const unsigned char *private_key, const unsigned char *message, unsigned char *shared_secret)
{
	EC_GROUP *group = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
	BN_CTX *ctx = BN_CTX_new();
	BIGNUM *d = BN_new();
	/* shared secret = X of private_key*message */
	int ok = group && ctx && d
		&& BN_bin2bn(private_key, PRIVATE_KEY_SIZE, d)
		&& mul_x(group, message, d, shared_secret, ctx);
	if (!ok)
		memset(shared_secret, 0, SHARED_SECRET_SIZE);
	BN_clear_free(d);
	BN_CTX_free(ctx);
	EC_GROUP_free(group);
}
