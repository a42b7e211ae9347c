#!/bin/bash
# Builds the library, lays out the example site and serves it: fastcgi-mono-server4 on a loopback
# TCP port behind nginx on 127.0.0.1:$PORT (default 8080). Stop it with example/stop.sh.
# LICENSE_KEY=... (a key the site hands to the library) or EVENTS=1 (IxriLinTargets binds
# SiteEvents) or CUBE_PORT=... (a node linked through the relay, see README) serve a copy of
# the site under $RUN/site with that web.config.
set -e
cd "$(dirname "$0")"
SITE=$(pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1000))}
SOCKET_PORT=${SOCKET_PORT:-$((PORT + 10))}
SOCKET_IP=${SOCKET_IP:-${NODE_IP:-127.0.0.1}}
RUN=${RUN:-/tmp/ixrilin-$PORT}
LOGS=$RUN/logs
EVENTS_TYPE=${EVENTS:+SiteEvents, SiteEvents}
mkdir -p "$RUN" "$LOGS" bin
if [ -z "$NO_BUILD" ]; then dotnet build ../src/IxriLin.csproj -nologo -v q >/dev/null; fi
# LICENSE_KEY, EVENTS or CUBE_PORT: this instance serves its own copy of the site.
if [ -n "$LICENSE_KEY$EVENTS$CUBE_PORT" ]; then rm -rf "$RUN/site"; cp -r . "$RUN/site"; SITE=$RUN/site; fi
# A changed bin/ restarts a running site, so files are only copied when they differ.
cmp -s ../src/bin/Debug/net48/IxriLin.dll "$SITE/bin/IxriLin.dll" || cp ../src/bin/Debug/net48/IxriLin.dll "$SITE/bin/"
if [ -n "$EVENTS" ]; then mcs -nologo -target:library -r:"$SITE/bin/IxriLin.dll" -r:System.Web -out:"$SITE/bin/SiteEvents.dll" SiteEvents.cs; fi
# A node of several (CUBE_PORT set): its web.config points at the Cube relay on CUBE_IP:CUBE_PORT;
# the node's address is NODE_IP (SocketServerIP, through SOCKET_IP).
if [ -n "$CUBE_PORT" ]; then
    cd "$SITE"
    sed -i "s|<appSettings>|&<add key=\"\$(3896)\" value=\"ws://${CUBE_IP:-127.0.0.1}:$CUBE_PORT\" /><add key=\"\$(3854)\" value=\"${CUBE_IP:-127.0.0.1}\" /><add key=\"\$(3808)\" value=\"$CUBE_PORT\" />|" web.config.in
fi
# web.config: each $(n) in web.config.in becomes the library's own NativeHelper.DecryptString(n).
ids=$(grep -o '\$([0-9]*)' web.config.in | tr -dc '0-9\n' | sort -u | paste -sd, -)
script="var h = System.Reflection.Assembly.LoadFrom(\"$SITE/bin/IxriLin.dll\").GetType(\"Licensing2.NativeHelper\").GetMethod(\"DecryptString\", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);"
script="$script foreach (var i in new int[] { ${ids:-0} }) print(i + \" \" + h.Invoke(null, new object[] { i }));"
cp web.config.in "$RUN/web.config"
csharp -e "$script" | while read -r id text; do sed -i "s/\$($id)/$text/g" "$RUN/web.config"; done
sed -i "s|\${LOGS}|$LOGS|; s|\${LICENSE_KEY}|$LICENSE_KEY|; s|\${EVENTS_TYPE}|$EVENTS_TYPE|; s|\${SOCKET_PORT}|$SOCKET_PORT|; s|\${SOCKET_IP}|$SOCKET_IP|" "$RUN/web.config"
cp "$RUN/web.config" "$SITE/web.config"
cat > "$RUN/nginx.conf" <<CONF
$([ "$(id -u)" = 0 ] && echo "user root;")
daemon on;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
    access_log off;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi;
    proxy_temp_path $RUN/proxy;
    uwsgi_temp_path $RUN/uwsgi;
    scgi_temp_path $RUN/scgi;
    client_max_body_size 20m;
    server {
        listen 127.0.0.1:$PORT;
        set_real_ip_from 127.0.0.1;
        real_ip_header X-Forwarded-For;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 120s;
            fastcgi_buffering off;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF
export MONO_IOMAP=all
nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT \
    /printlog=true /loglevels=Standard > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"
for i in $(seq 1 120); do
    # The socket listener starts with the site's first request and binds a moment later.
    if curl -sf -o /dev/null "http://127.0.0.1:$PORT/comet.axd" && (exec 3<>"/dev/tcp/$SOCKET_IP/$SOCKET_PORT") 2>/dev/null; then
        echo "IxriLin example site: http://127.0.0.1:$PORT/comet.axd (socket listener $SOCKET_IP:$SOCKET_PORT)"
        exit 0
    fi
    sleep 1
done
echo "the site did not answer; see $RUN/fastcgi.log" >&2
exit 1
