#!/bin/bash
# Stops the example site started by example/start.sh (same PORT).
PORT=${PORT:-8080}
RUN=${RUN:-/tmp/ixrilin-$PORT}
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null
rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
exit 0
