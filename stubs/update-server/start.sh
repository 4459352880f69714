#!/usr/bin/env bash
# Stand-in for the update server, which can't be had here: Debian's nginx serves the folder
# $UPDATE_SERVER_DIR/site over HTTPS on this machine as www.updates.example, with a self-signed
# certificate that the machine (and Mono) trusts. Needs root; running it again reloads the server.
set -euo pipefail
server=${UPDATE_SERVER_DIR:-/var/tmp/welretec-update-server}
host=www.updates.example
mkdir -p "$server/site/downloads"

if [ ! -f "$server/$host.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
        -keyout "$server/$host.key" -out "$server/$host.crt" 2>/dev/null
fi
if ! cmp -s "$server/$host.crt" "/usr/local/share/ca-certificates/$host.crt"; then
    cp "$server/$host.crt" "/usr/local/share/ca-certificates/$host.crt"
    update-ca-certificates >/dev/null
fi
grep -qE "[[:space:]]$host([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts

cat > "$server/nginx.conf" <<EOF
worker_processes 1;
pid $server/nginx.pid;
error_log $server/error.log;
events {}
http {
    types { application/zip zip; application/json json; }
    access_log $server/access.log;
    server {
        listen 127.0.0.1:443 ssl;
        server_name $host;
        ssl_certificate $server/$host.crt;
        ssl_certificate_key $server/$host.key;
        root $server/site;
    }
}
EOF
if [ -f "$server/nginx.pid" ] && kill -0 "$(cat "$server/nginx.pid")" 2>/dev/null; then
    nginx -c "$server/nginx.conf" -s reload
else
    nginx -c "$server/nginx.conf"
fi
echo "update server: https://$host/ serves $server/site"
