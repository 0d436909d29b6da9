#!/usr/bin/env bash
# Stand-in for weldaVoUpdaterVerify.exe, the signature verifier that SignatureHandler starts with
#   /root DIR /file update.ini /sig sign.txt /crt pubcert.crt
# It exits 0 only when sign.txt is a valid signature of the file by the key of the certificate.
# The stand-in's form of sign.txt: the base64 of an RSA SHA-256 signature, as made by
#   openssl dgst -sha256 -sign key.pem update.ini | base64 > sign.txt
while [ $# -gt 1 ]; do
  case "$1" in
    /root) root="${2//\\//}" ;;
    /file) file="$2" ;;
    /sig) sig="$2" ;;
    /crt) crt="$2" ;;
  esac
  shift 2
done
tmp="$(mktemp -d)"
trap 'rm -rf "$tmp"' EXIT
openssl x509 -in "$root/$crt" -pubkey -noout > "$tmp/pub.pem" &&
  base64 -d "$root/$sig" > "$tmp/sig.bin" &&
  openssl dgst -sha256 -verify "$tmp/pub.pem" -signature "$tmp/sig.bin" "$root/$file" > /dev/null
