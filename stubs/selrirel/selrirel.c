/*
 * Stand-in for the native licensing core `selrirel` (libselrirel.so), which is not part of this
 * repository. It carries only the entry points that src/ calls, so that the library's own code
 * runs end to end here. It holds no vendor key, so it verifies no grant and never holds a
 * licence: the status is always "free", features are never granted, and activation only ever
 * ends in the server's refusal (or UnknownKey). Built by stubs/selrirel/selrirel.targets.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#include <json-c/json.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/sha.h>

enum {
    PP_OK = 0, PP_MALFORMED = 1, PP_UNKNOWN_KEY = 3, PP_ONLINE_REQUIRED = 8, PP_NOT_A_LICENSE_KEY = 16,
    PP_INVALID_ARGUMENT = 100, PP_BUFFER_TOO_SMALL = 101, PP_RANDOM = 104, PP_API = 105,
    PP_TRANSPORT = 106, PP_NO_STATE = 109,
};

typedef struct {
    int64_t monotonic_ms;
    uint8_t confident;
    char boot_id[64];
} pp_clock_sample;

typedef struct {
    const char *method, *url, *headers;
    const uint8_t *body;
    size_t body_len;
    uint32_t timeout_ms;
} pp_http_request;

typedef struct {
    int32_t status;
    uint8_t *headers;
    size_t headers_cap, headers_len;
    uint8_t *body;
    size_t body_cap, body_len;
} pp_http_response;

typedef struct {
    uint32_t struct_size;
    void *user_data;
    int (*state_load)(void *ud, uint8_t *buf, size_t cap, size_t *out_len);
    int (*state_save)(void *ud, const uint8_t *state, size_t len);
    int (*state_clear)(void *ud);
    int (*key_init)(void *ud, const char *ns, uint8_t *out_xy64);
    int (*key_sign)(void *ud, const uint8_t *digest32, uint8_t *out_sig64);
    int (*clock_observe)(void *ud, pp_clock_sample *out);
    int (*http_send)(void *ud, const pp_http_request *req, pp_http_response *resp);
} pp_host;

typedef struct {
    uint8_t unlimited;
    uint64_t value;
} pp_limit;

typedef struct {
    pthread_mutex_t mu; /* guards state and last_error */
    pp_host host;
    char *api_url, *ns;
    uint8_t public_key[64];
    char *state;      /* the record held: the loaded text, or NULL for a fresh one */
    char *last_error; /* JSON, or NULL */
} pp_client;

static const char *const CODES[] = {
    "ok", "malformed", "header", "unknown_key", "signature", "claims", "scope", "installation",
    "online_required", "time", "proof_key", "proof_target", "proof_time", "proof_nonce",
    "proof_token", "replay", "not_a_license_key", "request", "import_expired", "clock",
};
static const char *const HOST_CODES[] = {
    "invalid_argument", "buffer_too_small", "signer", "panic", "random", "api", "transport",
    "host", "busy", "no_state",
};

uint32_t pp_abi_version(void) { return 1; }

const char *pp_status_code(int s)
{
    if (s >= 0 && s < (int)(sizeof CODES / sizeof *CODES)) return CODES[s];
    if (s >= 100 && s < 100 + (int)(sizeof HOST_CODES / sizeof *HOST_CODES)) return HOST_CODES[s - 100];
    return NULL;
}

static int text_out(const char *text, uint8_t *buf, size_t cap, size_t *out_len)
{
    size_t n = strlen(text);
    *out_len = n;
    if (n > cap) return PP_BUFFER_TOO_SMALL;
    memcpy(buf, text, n);
    return PP_OK;
}

/* The normalized key as a new string, or NULL when the input is not a licence key. */
static char *normalize(const char *in)
{
    char *out = malloc(strlen(in) + 1), *o = out;
    for (; *in; in++) {
        if (*in == ' ' || *in == '\t' || *in == '-') continue;
        if (!isascii((unsigned char)*in) || !isalnum((unsigned char)*in)) { free(out); return NULL; }
        *o++ = (char)toupper((unsigned char)*in);
    }
    *o = 0;
    if (o == out) { free(out); return NULL; }
    return out;
}

int pp_license_key_normalize(const char *input, uint8_t *buf, size_t cap, size_t *out_len)
{
    if (!input || !out_len) return PP_INVALID_ARGUMENT;
    char *key = normalize(input);
    if (!key) return PP_NOT_A_LICENSE_KEY;
    int rc = text_out(key, buf, cap, out_len);
    free(key);
    return rc;
}

static char *b64url(const uint8_t *data, size_t n)
{
    char *out = malloc(4 * ((n + 2) / 3) + 1);
    int len = EVP_EncodeBlock((unsigned char *)out, data, (int)n);
    while (len > 0 && out[len - 1] == '=') len--;
    out[len] = 0;
    for (char *p = out; *p; p++) *p = *p == '+' ? '-' : *p == '/' ? '_' : *p;
    return out;
}

/* Decodes n characters of base64url; NULL when one is outside the alphabet or the length is impossible. */
static uint8_t *b64url_decode(const char *in, size_t n, size_t *out_len)
{
    if (n == 0 || n % 4 == 1) return NULL;
    size_t pad = (4 - n % 4) % 4;
    char *std = malloc(n + pad + 1);
    for (size_t i = 0; i < n; i++) {
        char c = in[i];
        if (!isascii((unsigned char)c) || !(isalnum((unsigned char)c) || c == '-' || c == '_')) { free(std); return NULL; }
        std[i] = c == '-' ? '+' : c == '_' ? '/' : c;
    }
    memset(std + n, '=', pad);
    std[n + pad] = 0;
    uint8_t *out = malloc(n + pad);
    int len = EVP_DecodeBlock(out, (unsigned char *)std, (int)(n + pad));
    free(std);
    if (len < 0) { free(out); return NULL; }
    *out_len = (size_t)len - pad;
    return out;
}

/* Signs the SHA-256 of text with the device key; the signature as base64url in *sig. */
static int sign(pp_client *c, const char *text, char **sig)
{
    uint8_t digest[32], raw[64];
    SHA256((const unsigned char *)text, strlen(text), digest);
    int rc = c->host.key_sign(c->host.user_data, digest, raw);
    if (rc == PP_OK) *sig = b64url(raw, sizeof raw);
    return rc;
}

static const char *json_text(json_object *o)
{
    return json_object_to_json_string_ext(o, JSON_C_TO_STRING_PLAIN | JSON_C_TO_STRING_NOSLASHESCAPE);
}

static const char *string_field(json_object *o, const char *name)
{
    json_object *v;
    if (!json_object_is_type(o, json_type_object) || !json_object_object_get_ex(o, name, &v) ||
        !json_object_is_type(v, json_type_string)) return NULL;
    return json_object_get_string(v);
}

static json_object *string_or_null(const char *s) { return s ? json_object_new_string(s) : NULL; }

static void set_last_error(pp_client *c, char *json)
{
    pthread_mutex_lock(&c->mu);
    free(c->last_error);
    c->last_error = json;
    pthread_mutex_unlock(&c->mu);
}

int pp_client_new(const char *config, const pp_host *host, pp_client **out)
{
    if (!config || !out) return PP_INVALID_ARGUMENT;
    json_object *cfg = json_tokener_parse(config);
    if (!json_object_is_type(cfg, json_type_object)) { json_object_put(cfg); return PP_MALFORMED; }
    const char *vendor = string_field(cfg, "vendor_id"), *product = string_field(cfg, "product_id"),
               *api_url = string_field(cfg, "api_url"), *env = string_field(cfg, "environment");
    if (!vendor || !product || !api_url || !host || host->struct_size < sizeof(pp_host) ||
        !host->state_load || !host->state_save || !host->state_clear || !host->key_init ||
        !host->key_sign || !host->clock_observe || !host->http_send) {
        json_object_put(cfg);
        return PP_INVALID_ARGUMENT;
    }

    pp_client *c = calloc(1, sizeof *c);
    pthread_mutex_init(&c->mu, NULL);
    c->host = *host;
    c->api_url = strdup(api_url);
    size_t ns_len = strlen(vendor) + strlen(product) + (env ? strlen(env) : 0) + 3;
    c->ns = malloc(ns_len);
    snprintf(c->ns, ns_len, "%s-%s-%s", vendor, product, env ? env : "");
    json_object_put(cfg);

    void *ud = host->user_data;
    int rc = host->key_init(ud, c->ns, c->public_key);
    size_t cap = 4096, len = 0;
    uint8_t *buf = malloc(cap);
    while (rc == PP_OK && (rc = host->state_load(ud, buf, cap, &len)) == PP_BUFFER_TOO_SMALL)
        buf = realloc(buf, cap = len);
    if (rc == PP_OK) {
        c->state = malloc(len + 1);
        memcpy(c->state, buf, len);
        c->state[len] = 0;
    } else if (rc == PP_NO_STATE) {
        rc = PP_OK;
    }
    free(buf);
    pp_clock_sample sample;
    if (rc == PP_OK) rc = host->clock_observe(ud, &sample);
    if (rc != PP_OK) {
        free(c->state); free(c->ns); free(c->api_url);
        pthread_mutex_destroy(&c->mu);
        free(c);
        return rc;
    }
    *out = c;
    return PP_OK;
}

void pp_client_free(pp_client *c)
{
    if (!c) return;
    free(c->state); free(c->last_error); free(c->ns); free(c->api_url);
    pthread_mutex_destroy(&c->mu);
    free(c);
}

int pp_client_status(pp_client *c, uint8_t *buf, size_t cap, size_t *out_len)
{
    if (!c || !out_len) return PP_INVALID_ARGUMENT;
    return text_out("{\"status\":\"free\"}", buf, cap, out_len);
}

int pp_client_has_feature(pp_client *c, const char *code, uint8_t *result)
{
    if (!c || !code || !result) return PP_INVALID_ARGUMENT;
    *result = 0;
    return PP_OK;
}

int pp_client_feature_value(pp_client *c, const char *code, pp_limit *result)
{
    if (!c || !code || !result) return PP_INVALID_ARGUMENT;
    result->unlimited = 0;
    result->value = 0;
    return PP_OK;
}

/* The value of a header in a CRLF-separated block, names compared without case, or NULL. */
static char *header(const char *block, size_t len, const char *name)
{
    size_t n = strlen(name);
    for (const char *line = block, *end = block + len; line < end;) {
        const char *eol = memchr(line, '\n', (size_t)(end - line));
        if (!eol) eol = end;
        if ((size_t)(eol - line) > n && line[n] == ':' && strncasecmp(line, name, n) == 0) {
            const char *v = line + n + 1;
            while (v < eol && *v == ' ') v++;
            size_t vlen = (size_t)(eol - v);
            if (vlen && v[vlen - 1] == '\r') vlen--;
            return strndup(v, vlen);
        }
        line = eol + 1;
    }
    return NULL;
}

/* The last error for a refusal: code and message from the answer's JSON, and Retry-After. */
static char *refusal(const pp_http_response *resp)
{
    char *body = strndup((const char *)resp->body, resp->body_len);
    json_object *answer = json_tokener_parse(body), *err = json_object_new_object();
    free(body);
    json_object_object_add(err, "code", string_or_null(string_field(answer, "code")));
    json_object_object_add(err, "http_status", json_object_new_int(resp->status));
    json_object_object_add(err, "message", string_or_null(string_field(answer, "message")));
    char *retry = header((const char *)resp->headers, resp->headers_len, "Retry-After"), *end;
    if (retry) {
        double seconds = strtod(retry, &end);
        if (end != retry && *end == 0) json_object_object_add(err, "retry_after", json_object_new_double(seconds));
        free(retry);
    }
    char *text = strdup(json_text(err));
    json_object_put(err);
    json_object_put(answer);
    return text;
}

int pp_client_activate_with_key(pp_client *c, const char *key, const char *device)
{
    if (!c || !key) return PP_INVALID_ARGUMENT;
    set_last_error(c, NULL);
    char *normalized = normalize(key);
    if (!normalized) return PP_NOT_A_LICENSE_KEY;
    pp_clock_sample sample;
    int rc = c->host.clock_observe(c->host.user_data, &sample);
    if (rc != PP_OK) { free(normalized); return rc; }

    char *public_key = b64url(c->public_key, sizeof c->public_key);
    json_object *o = json_object_new_object();
    json_object_object_add(o, "license_key", json_object_new_string(normalized));
    json_object_object_add(o, "device_name", string_or_null(device));
    json_object_object_add(o, "public_key", json_object_new_string(public_key));
    json_object_object_add(o, "boot_id", json_object_new_string_len(sample.boot_id, (int)strnlen(sample.boot_id, sizeof sample.boot_id)));
    json_object_object_add(o, "uptime_ms", json_object_new_int64(sample.monotonic_ms));
    const char *body = json_text(o);
    free(normalized);
    free(public_key);

    char *sig = NULL;
    rc = sign(c, body, &sig);
    if (rc != PP_OK) { json_object_put(o); return rc; }
    size_t url_len = strlen(c->api_url) + sizeof "/v1/activate";
    char *url = malloc(url_len), *headers = malloc(strlen(sig) + 64);
    snprintf(url, url_len, "%s/v1/activate", c->api_url);
    sprintf(headers, "Content-Type: application/json\r\nSignature: %s\r\n", sig);
    free(sig);

    pp_http_request req = { "POST", url, headers, (const uint8_t *)body, strlen(body), 30000 };
    pp_http_response resp = { 0 };
    resp.headers = malloc(resp.headers_cap = 64 * 1024);
    resp.body = malloc(resp.body_cap = 1024 * 1024);
    if (c->host.http_send(c->host.user_data, &req, &resp) != PP_OK) rc = PP_TRANSPORT;
    else if (resp.status < 200 || resp.status > 299) { set_last_error(c, refusal(&resp)); rc = PP_API; }
    else rc = PP_UNKNOWN_KEY; /* no vendor key here verifies the grant it carries */
    free(resp.headers); free(resp.body); free(url); free(headers);
    json_object_put(o);
    return rc;
}

/* Each of these needs an activation, and the stand-in never holds one. */
int pp_client_refresh(pp_client *c) { return c ? PP_ONLINE_REQUIRED : PP_INVALID_ARGUMENT; }
int pp_client_checkout_seat(pp_client *c, uint32_t borrow_hours) { (void)borrow_hours; return pp_client_refresh(c); }
int pp_client_renew_seat(pp_client *c) { return pp_client_refresh(c); }
int pp_client_release_seat(pp_client *c) { return pp_client_refresh(c); }

int pp_client_deactivate(pp_client *c)
{
    if (!c) return PP_INVALID_ARGUMENT;
    int rc = c->host.state_clear(c->host.user_data);
    if (rc == PP_OK) {
        pthread_mutex_lock(&c->mu);
        free(c->state);
        c->state = NULL;
        pthread_mutex_unlock(&c->mu);
    }
    return rc;
}

int pp_client_persist(pp_client *c)
{
    if (!c) return PP_INVALID_ARGUMENT;
    pthread_mutex_lock(&c->mu);
    char *record = strdup(c->state ? c->state : "{\"grant\":null}");
    pthread_mutex_unlock(&c->mu);
    int rc = c->host.state_save(c->host.user_data, (const uint8_t *)record, strlen(record));
    free(record);
    return rc;
}

int pp_client_last_error(pp_client *c, uint8_t *buf, size_t cap, size_t *out_len)
{
    if (!c || !out_len) return PP_INVALID_ARGUMENT;
    pthread_mutex_lock(&c->mu);
    int rc = text_out(c->last_error ? c->last_error : "null", buf, cap, out_len);
    pthread_mutex_unlock(&c->mu);
    return rc;
}

int pp_client_create_offline_request(pp_client *c, int kind, const char *device, uint8_t *buf, size_t cap, size_t *out_len)
{
    if (!c || !out_len || (kind != 1 && kind != 2)) return PP_INVALID_ARGUMENT;
    pp_clock_sample sample;
    int rc = c->host.clock_observe(c->host.user_data, &sample);
    if (rc != PP_OK) return rc;
    uint8_t nonce[16];
    if (RAND_bytes(nonce, sizeof nonce) != 1) return PP_RANDOM;
    char hex[33];
    for (size_t i = 0; i < sizeof nonce; i++) sprintf(hex + 2 * i, "%02x", nonce[i]);

    char *public_key = b64url(c->public_key, sizeof c->public_key);
    json_object *o = json_object_new_object();
    json_object_object_add(o, "kind", json_object_new_string(kind == 1 ? "activate" : "deactivate"));
    json_object_object_add(o, "namespace", json_object_new_string(c->ns));
    json_object_object_add(o, "device_name", string_or_null(device));
    json_object_object_add(o, "public_key", json_object_new_string(public_key));
    json_object_object_add(o, "nonce", json_object_new_string(hex));
    json_object_object_add(o, "created_at", json_object_new_int64((int64_t)time(NULL)));
    free(public_key);
    const char *payload = json_text(o);

    char *sig = NULL;
    rc = sign(c, payload, &sig);
    if (rc == PP_OK) {
        char *encoded = b64url((const uint8_t *)payload, strlen(payload));
        char *envelope = malloc(strlen(encoded) + strlen(sig) + 2);
        sprintf(envelope, "%s.%s", encoded, sig);
        rc = text_out(envelope, buf, cap, out_len);
        free(envelope); free(encoded); free(sig);
    }
    json_object_put(o);
    return rc;
}

int pp_client_import_offline_response(pp_client *c, const char *text)
{
    if (!c || !text) return PP_INVALID_ARGUMENT;
    const char *dot = strchr(text, '.');
    if (!dot || strchr(dot + 1, '.')) return PP_MALFORMED;
    size_t payload_len, sig_len;
    uint8_t *payload = b64url_decode(text, (size_t)(dot - text), &payload_len);
    uint8_t *sig = b64url_decode(dot + 1, strlen(dot + 1), &sig_len);
    json_object *o = NULL;
    if (payload && sig) {
        char *json = strndup((const char *)payload, payload_len);
        o = json_tokener_parse(json);
        free(json);
    }
    int rc = json_object_is_type(o, json_type_object) ? PP_UNKNOWN_KEY : PP_MALFORMED;
    json_object_put(o);
    free(payload); free(sig);
    return rc;
}
