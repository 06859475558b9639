#!/usr/bin/env bash
# Builds Security, then runs Security.exe under mono as a user would and checks what it prints.
set -u
cd "$(dirname "$0")/.."
dotnet build -nologo -v q || exit 1
exe=bin/Debug/net48/Security.exe
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
pass=0; fail=0
check() {
    if [ "$2" = "$3" ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL $1: got '$2', want '$3'"; fi
}

# The job: a file signed with a new certificate gives the SHA-256 of that certificate's TBSCertificate.
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=Test -days 1 -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
osslsigncode sign -certs "$tmp/cert.pem" -key "$tmp/key.pem" -in "$exe" -out "$tmp/signed.exe" >/dev/null
openssl x509 -in "$tmp/cert.pem" -outform DER | openssl asn1parse -inform DER -strparse 4 -noout -out "$tmp/tbs.der"
want=$(sha256sum "$tmp/tbs.der" | cut -d' ' -f1 | tr a-f A-F)
check "signed file" "$(mono "$exe" "$tmp/signed.exe")" "$want"

# The messages for each mistake.
check "no argument" "$(mono "$exe" 2>&1)" "Please supply a filepath."
check "missing file" "$(mono "$exe" "$tmp/none.exe" 2>&1)" "Filepath $tmp/none.exe not found"
check "unsigned file" "$(mono "$exe" "$exe" 2>&1)" "Failed to read the X509 certificate. Is the file signed?"

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
