#!/bin/sh
# Stand-in for the remote last.fm web service: makes its HTTPS certificate in the folder given.
# A CA of its own signs a certificate for ws.audioscrobbler.com (LastfmService.pfx, in a form
# Mono reads); the CA's certificate goes to trust/, named as Mono's trust folder looks it up, and
# its key is thrown away.
set -e
cd "$1"
d=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=LastfmService stand-in CA" \
	-keyout "$d/ca.key" -out LastfmServiceCA.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=ws.audioscrobbler.com" \
	-keyout "$d/server.key" -out "$d/server.csr" 2>/dev/null
printf 'subjectAltName=DNS:ws.audioscrobbler.com\n' > "$d/ext"
openssl x509 -req -days 3650 -in "$d/server.csr" -CA LastfmServiceCA.pem -CAkey "$d/ca.key" \
	-set_serial 1 -extfile "$d/ext" -out "$d/server.pem" 2>/dev/null
openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass: \
	-inkey "$d/server.key" -in "$d/server.pem" -out LastfmService.pfx
mkdir -p trust
cp LastfmServiceCA.pem "trust/$(openssl x509 -in LastfmServiceCA.pem -noout -subject_hash).0"
rm -rf "$d"
