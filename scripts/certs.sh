#!/bin/bash
# Makes the self-signed TLS certificate and its RSA key at the paths HTTPProcessor reads, when
# they are missing.
set -e
certs=/opt/conf/certs
if [ ! -f $certs/minotra-cert.key ]; then
	mkdir -p $certs
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
		-keyout $certs/minotra-cert.key -out $certs/minotra-cert.crt 2> /dev/null
fi
