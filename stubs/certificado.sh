#!/usr/bin/env bash
# Makes, once, a CA and the certificate of the 2N intercom stand-in (stubs/Portero2N) for 127.0.0.2-127.0.0.9,
# and trusts the CA for Mono. The files go to stubs/certs/ (git-ignored).
set -e
cd "$(dirname "$0")"
mkdir -p certs
cd certs
if [ ! -f portero2n.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=Portero2N CA de pruebas $(date +%s%N)" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout portero2n.key -out portero2n.csr -subj "/CN=127.0.0.2" 2>/dev/null
  san=$(for i in 2 3 4 5 6 7 8 9; do printf 'DNS:127.0.0.%s,IP:127.0.0.%s,' $i $i; done)
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' "${san%,}" > ext.cnf
  openssl x509 -req -in portero2n.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out portero2n.pem -days 3650 -extfile ext.cnf 2>/dev/null
  openssl pkcs12 -export -out portero2n.pfx -inkey portero2n.key -in portero2n.pem -passout pass:portero2n \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
# Each CA has its own name: cert-sync drops a trusted certificate whose name comes again in a new one.
cert-sync --user ca.pem >/dev/null
