#!/bin/bash
# Builds the library, lays out the example site and serves it: fastcgi-mono-server4 on a loopback
# TCP port behind nginx on 127.0.0.1:$PORT (default 8080). Stop it with example/stop.sh.
set -e
cd "$(dirname "$0")"
SITE=$(pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1000))}
RUN=${RUN:-/tmp/ixrilin-$PORT}
LOGS=$RUN/logs
mkdir -p "$RUN" "$LOGS" bin
if [ -z "$NO_BUILD" ]; then dotnet build ../src/IxriLin.csproj -nologo -v q >/dev/null; fi
cp ../src/bin/Debug/net48/IxriLin.dll bin/
# web.config: each $(n) in web.config.in becomes the library's own NativeHelper.DecryptString(n).
ids=$(grep -o '\$([0-9]*)' web.config.in | tr -dc '0-9\n' | sort -u | paste -sd, -)
script="var h = System.Reflection.Assembly.LoadFrom(\"$SITE/bin/IxriLin.dll\").GetType(\"Licensing2.NativeHelper\").GetMethod(\"DecryptString\", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);"
script="$script foreach (var i in new int[] { ${ids:-0} }) print(i + \" \" + h.Invoke(null, new object[] { i }));"
cp web.config.in "$RUN/web.config"
csharp -e "$script" | while read -r id text; do sed -i "s/\$($id)/$text/g" "$RUN/web.config"; done
sed -i "s|\${LOGS}|$LOGS|" "$RUN/web.config"
cp "$RUN/web.config" web.config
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
    if curl -sf -o /dev/null "http://127.0.0.1:$PORT/comet.axd"; then
        echo "IxriLin example site: http://127.0.0.1:$PORT/comet.axd"
        exit 0
    fi
    sleep 1
done
echo "the site did not answer; see $RUN/fastcgi.log" >&2
exit 1
