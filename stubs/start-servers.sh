#!/usr/bin/env bash
# Starts the stand-in servers (stubs/Server: directory, copy-card relay, reader service websocket,
# version info, signer REST) on https://127.0.0.1:443 for every host name the app names.
# Run as root, non-interactively (CI too). Steps, each done once and skipped when already done:
#   1. a local CA and a server certificate with every host as SAN, in $STANDIN_CERT_DIR
#      (default /var/lib/cid-stand-in, outside git);
#   2. the CA trusted by the system (update-ca-certificates) and by Mono (cert-sync);
#   3. the hosts mapped to 127.0.0.1 in /etc/hosts (one marked block, rewritten each time);
#   4. the server built and started in the background (one this script started is restarted;
#      one that already answers without its pid file is left running); waits until it answers.
# Stop it with:  stubs/start-servers.sh --stop
# Settings passed on to the server (see stubs/Server/src/Program.cs), e.g.
#   AppVersion__Version=9.9.9 stubs/start-servers.sh
set -eu
here="$(cd "$(dirname "$0")" && pwd)"
repo="$(cd "$here/.." && pwd)"
server="$here/Server"
cert_dir="${STANDIN_CERT_DIR:-/var/lib/cid-stand-in}"
run_dir="$server/bin"
pid_file="$run_dir/server.pid"
log_file="$run_dir/server.log"

stop_server() {
    if [ -f "$pid_file" ]; then
        pid="$(cat "$pid_file")"
        if kill -0 "$pid" 2>/dev/null; then
            kill "$pid"
            for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
            echo "stand-in server (pid $pid) stopped"
        fi
        rm -f "$pid_file"
    fi
}

if [ "${1:-}" = "--stop" ]; then
    stop_server
    exit 0
fi

# The host names: every https/wss host in the app's environment tables and App.config.
app="$repo/Nl.Lanmero.Cid.Client.App.Net.Desktop/src"
hosts="$(grep -ohE '(https|wss)://[A-Za-z0-9.-]+' "$app/Configuration/ApplicationConfiguration.cs" "$app/App.config" 2>/dev/null \
    | sed -E 's#^[a-z]+://##' | tr 'A-Z' 'a-z'; echo localhost)"
hosts="$(echo "$hosts" | sort -u | tr '\n' ' ' | sed 's/ $//')"

# 1. CA and server certificate.
mkdir -p "$cert_dir"
cd "$cert_dir"
if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
        -subj "/CN=Stand-in servers local CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f server.crt
fi
if [ ! -f server.crt ] || [ "$(cat server.hosts 2>/dev/null)" != "$hosts" ]; then
    san="IP:127.0.0.1"
    for h in $hosts; do san="$san,DNS:$h"; done
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
        -extfile server.ext -out server.crt 2>/dev/null
    echo "$hosts" > server.hosts
    rm -f server.csr
fi

# 2. Trust the CA: system store, then Mono's.
trusted=/usr/local/share/ca-certificates/cid-stand-in-ca.crt
if ! cmp -s ca.crt "$trusted"; then
    mkdir -p "$(dirname "$trusted")"
    cp ca.crt "$trusted"
    update-ca-certificates >/dev/null 2>&1
    rm -f "$cert_dir/mono-synced"
fi
if command -v cert-sync >/dev/null 2>&1 && ! cmp -s ca.crt "$cert_dir/mono-synced"; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
    cp ca.crt "$cert_dir/mono-synced"
fi

# 3. Host names to 127.0.0.1.
hosts_file=/etc/hosts
begin="# stand-in servers begin"
end="# stand-in servers end"
block="$begin
127.0.0.1 $hosts
$end"
current="$(sed "/^$begin\$/,/^$end\$/d" "$hosts_file")"
printf '%s\n%s\n' "$current" "$block" > "$hosts_file.standin"
cat "$hosts_file.standin" > "$hosts_file"
rm -f "$hosts_file.standin"

# 4. Build, then (re)start: a server this script started (pid file) is stopped first; one that
#    answers without a live pid file was started elsewhere and is left running.
mkdir -p "$run_dir"
rm -rf "$run_dir/app.new"
dotnet build "$server/Server.csproj" -c Release -o "$run_dir/app.new" --nologo -v q >"$run_dir/build.log" 2>&1 \
    || { cat "$run_dir/build.log"; echo "stand-in server build failed" >&2; exit 1; }
answers() {
    curl -sf --max-time 2 "https://localhost/system-rest/v1/info/app-version?s=CyroRoDesktop&p=Windows" >/dev/null 2>&1
}
if [ -f "$pid_file" ] && kill -0 "$(cat "$pid_file")" 2>/dev/null; then
    stop_server
elif answers; then
    echo "a stand-in server already answers on https://127.0.0.1:443 (not started from $pid_file); left running"
    exit 0
fi
rm -rf "$run_dir/app"
mv "$run_dir/app.new" "$run_dir/app"
cd "$run_dir"
StandIn__CertFile="$cert_dir/server.crt" StandIn__KeyFile="$cert_dir/server.key" \
    nohup dotnet "$run_dir/app/StandInServer.dll" >"$log_file" 2>&1 < /dev/null &
pid=$!

for _ in $(seq 1 120); do
    if ! kill -0 "$pid" 2>/dev/null; then
        cat "$log_file" >&2
        echo "stand-in server exited" >&2
        exit 1
    fi
    if grep -q "Now listening on" "$log_file" && answers; then
        echo "$pid" > "$pid_file"
        echo "stand-in servers answer on https://127.0.0.1:443 (pid $pid, log $log_file)"
        echo "hosts: $hosts"
        echo "stop with: $here/start-servers.sh --stop"
        exit 0
    fi
    sleep 0.5
done
echo "stand-in server (pid $pid) did not answer in 60 s; log: $log_file" >&2
exit 1
