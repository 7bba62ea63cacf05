#!/usr/bin/env bash
# Starts the stand-ins for the servers BrivoNia calls, which can't be had here, and makes the
# signer's test certificates. The program's code stays as it is: its host names point at this
# machine through /etc/hosts.
#  - candidaturas.example and tsa.example: stubs/server.py on 127.0.0.1:443 (HTTPS, a stand-in CA
#    that Mono is made to trust);
#  - smtp.correo.example:25: Debian's aiosmtpd, keeping each message in $BRIVONIA_STUBS/mail;
#  - for each kind of certificate FormElecciones checks (DNIe, FNMT, ACCV): a test root and a signer
#    certificate of that shape, imported with its key into Mono's Personal store "MY". The roots
#    are not among the program's accepted ones (goodSHA1Certs); only tests and tries add them.
#    Beside them in "MY", the DNIe signer with an altered signature, which the program must refuse.
# Usage: bash stubs/start.sh [LIST_FILE]   (the served party list, by default src/participantes.xml)
#        bash stubs/start.sh stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${BRIVONIA_STUBS:-/tmp/brivonia-stubs}
mkdir -p "$state"/mail/{tmp,new,cur}
for pid in "$state"/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true; rm -f "$pid"; done
[ "$1" = stop ] && exit 0
cd "$state"
cp "${1:-$here/../src/participantes.xml}" participantes.xml

key() { # NAME: RSA key NAME.key, made again while a private component is short (Mono drops such a key)
    until openssl genrsa -out "$1.key" 2048 2>/dev/null && openssl rsa -in "$1.key" -noout -text | awk '
        /^[a-zA-Z]/ {f = $1} /^ / {gsub(/[ :]/, ""); n[f] += length($0) / 2; if (!s[f]++ && /^00/) n[f]--}
        END {for (f in n) if (n[f] < (f ~ /modulus|privateExponent/ ? 256 : 128)) exit 1}'; do :; done
}
cert() { # NAME SUBJECT EXTENSIONS ISSUER: key NAME.key, certificate NAME.pem signed by ISSUER, with a
         # long random serial whose low 64 bits read negative
    key "$1"; openssl req -new -key "$1.key" -out "$1.csr" -subj "$2" 2>/dev/null
    openssl x509 -req -in "$1.csr" -CA "$4.pem" -CAkey "$4.key" -set_serial "0x1$(openssl rand -hex 7)8$(openssl rand -hex 8 | cut -c2-)" \
        -days 3650 -extfile "$here/certs.cnf" -extensions "$3" -out "$1.pem" 2>/dev/null
}
if [ ! -f done ]; then
    key ca; openssl req -x509 -key ca.key -out ca.pem -days 3650 -subj "/CN=Stand-in CA" 2>/dev/null
    cert server "/CN=candidaturas.example" server ca
    cert tsa "/CN=Stand-in TSA" tsa ca
    for kind in dnie fnmt accv; do
        key "$kind-root"; openssl req -x509 -key "$kind-root.key" -out "$kind-root.pem" -days 3650 \
            -subj "/CN=Test root $kind" -extensions root -config "$here/certs.cnf" 2>/dev/null
    done
    cert dnie "/serialNumber=12345678A/GN=JUAN/SN=GARCIA/CN=GARCIA LOPEZ, JUAN" dnie dnie-root
    cert dnie_sin_norepudio "/serialNumber=12345678A/GN=JUAN/SN=GARCIA/CN=GARCIA LOPEZ, JUAN" dnie_sin_norepudio dnie-root
    cert fnmt "/CN=PEREZ DE LA FUENTE MARIA" fnmt fnmt-root
    cert fnmt_incompleto "/CN=PEREZ MARIA" fnmt_incompleto fnmt-root
    cert fnmt_sin_nombre "/CN=PEREZ MARIA" fnmt_sin_nombre fnmt-root
    cert accv "/CN=ANA MARTIN RUIZ" accv accv-root
    cert accv_politica_ajena "/CN=ANA MARTIN RUIZ" accv_politica_ajena accv-root
    cat > tsa.cnf <<CNF
[tsa]
default_tsa = tsa_config
[tsa_config]
serial = $state/tsaserial
signer_cert = $state/tsa.pem
certs = $state/ca.pem
signer_key = $state/tsa.key
signer_digest = sha256
default_policy = 1.2.3.4.1
digests = sha1, sha256
accuracy = secs:1
ess_cert_id_alg = sha1
CNF
    echo 01 > tsaserial
    # A DNIe signer with one bit of its signature changed: its chain still names the test root.
    cert dnie_alterado "/serialNumber=12345678A/GN=JUAN/SN=GARCIA/CN=GARCIA LOPEZ, JUAN" dnie dnie-root
    openssl x509 -in dnie_alterado.pem -outform der | /usr/bin/python3 -c "import sys; d = bytearray(sys.stdin.buffer.read()); d[-1] ^= 1; sys.stdout.buffer.write(d)" > dnie_alterado.der
    openssl x509 -inform der -in dnie_alterado.der -out dnie_alterado.pem
    for kind in dnie fnmt accv; do
        openssl x509 -in "$kind-root.pem" -outform der -out "$kind-root.cer"
    done
    for kind in dnie fnmt accv dnie_alterado; do
        openssl pkcs12 -export -in "$kind.pem" -inkey "$kind.key" -out "$kind.pfx" -passout pass:brivonia \
            -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
    done
    touch done
fi
# Mono's store names are case-sensitive folders; the program opens "MY", certmgr writes "My".
mkdir -p ~/.config/.mono/certs/My && ln -sfn My ~/.config/.mono/certs/MY
cert-sync --user ca.pem >/dev/null
for kind in dnie fnmt accv; do
    certmgr -add -c Trust "$kind-root.cer" >/dev/null
done
for kind in dnie fnmt accv dnie_alterado; do
    certmgr -add -c -p brivonia My "$kind.pfx" >/dev/null
done
grep -q "candidaturas.example" /etc/hosts || echo "127.0.0.1 candidaturas.example tsa.example smtp.correo.example" >> /etc/hosts

/usr/bin/python3 "$here/server.py" "$state/participantes.xml" "$state" > server.log 2>&1 & echo $! > server.pid
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox "$state/mail" > smtp.log 2>&1 & echo $! > smtp.pid
for i in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/443 && exec 4<>/dev/tcp/127.0.0.1/25) 2>/dev/null && exit 0
    sleep 0.2
done
echo "stand-ins did not start; see $state/*.log" >&2; exit 1
