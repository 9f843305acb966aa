#!/usr/bin/env bash
# Stand-in for the e-signature smart card: no card or vendor driver exists on these machines, so
# this script makes a SoftHSM2 token (a real PKCS#11 token) that plays the card. Run as root; it is
# safe to run again. The token holds user PIN 1234, an RSA-2048 private key and its X.509
# certificate under the same CKA_ID, the subject carrying a CN and an 11-digit serialNumber as on a
# Turkish e-signature card.
set -euo pipefail

label="e-imza"
pin="1234"

if ! command -v softhsm2-util >/dev/null || ! command -v pkcs11-tool >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y softhsm2 opensc
fi

module=/usr/lib/softhsm/libsofthsm2.so

# Pkcs11Interop 5.3.0 loads "libdl", which Debian 12 ships only as libdl.so.2.
libdl=$(ldconfig -p | awk '/libdl\.so\.2 / { print $NF; exit }')
if [ ! -e "$(dirname "$libdl")/libdl.so" ]; then
    ln -s libdl.so.2 "$(dirname "$libdl")/libdl.so"
    ldconfig
fi

if softhsm2-util --show-slots | grep -q "Label: *$label *$"; then
    echo "SoftHSM token '$label' already exists."
    exit 0
fi

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

softhsm2-util --init-token --free --label "$label" --so-pin 123456 --pin "$pin"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
    -subj "/C=TR/serialNumber=12345678901/CN=TEST KULLANICI" \
    -keyout "$work/key.pem" -out "$work/cert.pem"
openssl pkcs8 -topk8 -nocrypt -in "$work/key.pem" -outform DER -out "$work/key.der"
openssl x509 -in "$work/cert.pem" -outform DER -out "$work/cert.der"

pkcs11-tool --module "$module" --token-label "$label" --login --pin "$pin" \
    --write-object "$work/key.der" --type privkey --id 01 --label "$label"
pkcs11-tool --module "$module" --token-label "$label" --login --pin "$pin" \
    --write-object "$work/cert.der" --type cert --id 01 --label "$label"

echo "SoftHSM token '$label' created with user PIN $pin."
