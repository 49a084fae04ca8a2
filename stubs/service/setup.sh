#!/bin/sh
# Setup for the stand-in service (serve.py), run as root: makes a self-made CA and a certificate for
# minelia.example and downloads.example in /etc/minelia-stand-in (once), has the system trust the CA
# (update-ca-certificates, whose hook also fills Mono's certificate store) and maps both hosts to
# this machine in /etc/hosts. It also installs the user32 stand-in (stubs/user32.c) for this machine, as
# /usr/local/lib/libuser32.so, for the library's copies that the application update runs outside the
# build folder.
set -e
gcc -shared -fPIC -o /usr/local/lib/libuser32.so "$(dirname "$0")/../user32.c" && ldconfig
dir=/etc/minelia-stand-in
if [ ! -f $dir/server.pem ]; then
  mkdir -p $dir && cd $dir
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MineLia stand-in CA" -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=minelia.example" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:minelia.example,DNS:downloads.example\n' > san.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out server.pem 2>/dev/null
  cp ca.pem /usr/local/share/ca-certificates/minelia-stand-in.crt
fi
update-ca-certificates >/dev/null
grep -q minelia.example /etc/hosts || echo "127.0.0.1 minelia.example downloads.example" >> /etc/hosts
