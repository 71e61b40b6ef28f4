#!/usr/bin/env bash
# Starts the launcher on this machine against the stand-ins in stubs/ for its
# hosts: builds the launcher and the stand-ins, makes and trusts a certificate
# for the game's web servers, points their names at 127.0.0.1, starts the
# stand-ins in the background, runs the launcher on $DISPLAY and stops the
# stand-ins when it exits. Run as root (port 443, /etc/hosts, the CA store).
set -e
cd "$(dirname "$0")/.."
out=stubs/bin
mkdir -p "$out"

dotnet build src
[ stubs/client/Galvator.exe -nt stubs/Galvator.cs ] || mcs -nologo -out:stubs/client/Galvator.exe stubs/Galvator.cs
gcc -shared -fPIC -o "$out/libuser32.dll.so" stubs/user32.c

if [ ! -f "$out/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=RalroLio stand-in CA" \
        -keyout "$out/ca.key" -out "$out/ca.crt"
    openssl req -newkey rsa:2048 -nodes -subj "/CN=galvator.example" -keyout "$out/server.key" -out "$out/server.csr"
    openssl x509 -req -in "$out/server.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" -CAcreateserial -days 365 \
        -extfile <(printf 'subjectAltName=DNS:galvator.example,DNS:game-site.example') -out "$out/server.crt"
fi
if ! cmp -s "$out/ca.crt" /usr/local/share/ca-certificates/ralrolio-stand-in.crt; then
    cp "$out/ca.crt" /usr/local/share/ca-certificates/ralrolio-stand-in.crt
    update-ca-certificates
fi
grep -q ' galvator.example' /etc/hosts || echo '127.0.0.1 galvator.example game-site.example' >> /etc/hosts

trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/server.py stubs/client "$out/server.crt" "$out/server.key" &
python3 stubs/discord.py &
sleep 1
LD_LIBRARY_PATH="$PWD/$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" mono src/bin/Debug/net48/RalroLio.exe
