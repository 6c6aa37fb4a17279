#!/bin/bash
# Stand-in setup (as root, idempotent): points license-service.example at this machine, makes a
# certificate for it and has the system and Mono trust it, builds the kernel32 stand-in, adds the
# Windows time-zone id "GMT Standard Time" and registers the chrome.exe stand-in.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=/usr/local/share/magicdesk-stub
mkdir -p "$state"
grep -q ' license-service\.example$' /etc/hosts || echo '127.0.0.1 license-service.example' >> /etc/hosts
if [ ! -f "$state/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Magic Desk stand-in CA" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=license-service.example" -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:license-service.example\nextendedKeyUsage=serverAuth\n' > "$state/server.ext"
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial -days 3650 \
    -extfile "$state/server.ext" -out "$state/server.crt" 2>/dev/null
  cp "$state/ca.crt" /usr/local/share/ca-certificates/magicdesk-stub.crt
  update-ca-certificates > /dev/null
fi
gcc -shared -fPIC -O2 -o /usr/local/lib/libkernel32stub.so "$here/kernel32.c"
ln -sfn /usr/share/zoneinfo/Europe/London "/usr/share/zoneinfo/GMT Standard Time"
# Mono's shell execute does not reach xdg-open, so the opens that Settings sends to a chosen browser
# or PDF application go to the chrome.exe stand-in, registered where Local.App looks for it.
csharp -e "using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe\")) k.SetValue(null, \"$here/bin/chrome.exe\");"
