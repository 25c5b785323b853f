#!/usr/bin/env bash
# Runs COMMAND... against the stand-in for Google's servers (stubs/GoogleStandIn):
#  1. makes a throwaway CA, a server certificate for the Google host names and a throwaway
#     service-account key (.p12, password notasecret), exported as GOOGLE_STANDIN_P12;
#  2. builds and starts the stand-in on 127.0.0.1:443 and waits until it answers;
#  3. runs COMMAND under `unshare -m`, with /etc/hosts mapping those names to 127.0.0.1 and
#     SSL_CERT_FILE set to the CA, so nothing outside that namespace changes;
#  4. stops the stand-in and exits with COMMAND's exit code.
set -euo pipefail
[ $# -gt 0 ] || { echo "usage: $0 COMMAND..." >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
hosts="oauth2.googleapis.com www.googleapis.com admin.googleapis.com gmail.googleapis.com www.google.com"
work=$(mktemp -d)
trap 'kill "${pid:-}" 2>/dev/null || true; rm -rf "$work"' EXIT

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Google stand-in CA" \
  -keyout "$work/ca.key" -out "$work/ca.pem" 2>/dev/null
san=$(printf 'DNS:%s,' $hosts)
openssl req -newkey rsa:2048 -nodes -subj "/CN=www.googleapis.com" \
  -keyout "$work/server.key" -out "$work/server.csr" 2>/dev/null
openssl x509 -req -in "$work/server.csr" -CA "$work/ca.pem" -CAkey "$work/ca.key" -CAcreateserial -days 2 \
  -extfile <(printf 'subjectAltName=%sIP:127.0.0.1\nextendedKeyUsage=serverAuth\n' "$san") \
  -out "$work/server.pem" 2>/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=service account" \
  -keyout "$work/sa.key" -out "$work/sa.pem" 2>/dev/null
openssl pkcs12 -export -inkey "$work/sa.key" -in "$work/sa.pem" -passout pass:notasecret -out "$work/sa.p12"
export GOOGLE_STANDIN_P12="$work/sa.p12"

dotnet build "$here/GoogleStandIn/GoogleStandIn.csproj" -c Release -o "$work/bin" -v q -nologo >/dev/null
dotnet "$work/bin/GoogleStandIn.dll" "$work/server.pem" "$work/server.key" "$here/google-standin-seed.json" &
pid=$!
for _ in $(seq 1 100); do
  curl -s -o /dev/null --cacert "$work/ca.pem" https://127.0.0.1/ && break
  kill -0 "$pid" 2>/dev/null || { echo "the stand-in did not start" >&2; exit 1; }
  sleep 0.3
done

{ cat /etc/hosts; for h in $hosts; do echo "127.0.0.1 $h"; done; } > "$work/hosts"
set +e
SSL_CERT_FILE="$work/ca.pem" unshare -m sh -c 'mount --bind "$0" /etc/hosts && exec "$@"' "$work/hosts" "$@"
status=$?
set -e
exit $status
