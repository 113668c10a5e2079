#!/bin/bash
# Test helper for the Secure Gateway stand-in (stubs/EsgGateway), which is written from the client's code only.
# Makes a throwaway CA and a "localhost" certificate signed by it (SAN DNS:localhost, IP:127.0.0.1), writes
# <outdir>/ca.crt and <outdir>/localhost.pfx (password: second argument, empty when not given), and when run as
# root adds the CA to the system store and to Mono's, so that the client's check (WebSocket.ValidateServerCertificate:
# no policy errors at all, against the host name of "secure gateway hostname") passes for localhost / 127.0.0.1.
# Usage: make-test-cert.sh <outdir> [pfx password]
set -e
out=${1:?usage: make-test-cert.sh <outdir> [pfx password]}
pass=${2:-}
mkdir -p "$out"
cd "$out"

# A fresh name each run: Mono's store files certificates by subject hash, and a new CA under the old name is lost
# when the old one is taken out of it.
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=IxleTo Test CA $(openssl rand -hex 4)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=localhost" -keyout localhost.key -out localhost.csr 2>/dev/null
# DNS:127.0.0.1 too: Mono matches the host name it is given (here "127.0.0.1") against DNS names only.
cat > localhost.ext <<EXT
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1
EXT
openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
    -extfile localhost.ext -out localhost.crt 2>/dev/null
# Mono reads only the older PKCS#12 ciphers, not OpenSSL 3's AES/PBKDF2 default.
openssl pkcs12 -export -in localhost.crt -inkey localhost.key -certfile ca.crt -name localhost \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout "pass:$pass" -out localhost.pfx
rm -f localhost.csr localhost.ext ca.srl
echo "wrote $(pwd)/ca.crt and $(pwd)/localhost.pfx"

if [ "$(id -u)" = 0 ]; then
    cp ca.crt /usr/local/share/ca-certificates/ixleto-test-ca.crt
    update-ca-certificates
    # Debian's ca-certificates-mono hook runs cert-sync on the system bundle; if Mono's store still lacks the CA,
    # do the same here (the bundle now holds the CA).
    mono_ca=/usr/share/.mono/new-certs/Trust/$(openssl x509 -in ca.crt -noout -subject_hash).0
    if command -v cert-sync >/dev/null && ! { [ -f "$mono_ca" ] &&
        [ "$(openssl x509 -in "$mono_ca" -noout -fingerprint)" = "$(openssl x509 -in ca.crt -noout -fingerprint)" ]; }; then
        cert-sync /etc/ssl/certs/ca-certificates.crt
    fi
else
    echo "not root: add ca.crt to the trusted store yourself"
fi
