#!/usr/bin/env bash
# Starts the site on 127.0.0.1:$PORT (8080): nginx-light in front of mono-fastcgi-server4
# (on 127.0.0.1:$FASTCGI_PORT, 9000), serving $SITE_DIR (site/) with the build's assemblies in its bin.
# Builds first unless SKIP_BUILD=1. Runs until stopped; stopping it stops both servers.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
SITE=$(realpath "${SITE_DIR:-site}")
RUN=${RUN_DIR:-/tmp/raltano-site-$PORT}
[ "${SKIP_BUILD:-}" = 1 ] || dotnet build RaltaNo.slnx -v q -nologo
mkdir -p "$SITE/bin" "$SITE/App_Data/Temp" "$RUN"
cp RaltaNo.Configuration/bin/Debug/net48/* RaltaNo.Enterprise/bin/Debug/net48/RaltaNo.Enterprise.* "$SITE/bin/"
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  proxy_temp_path $RUN/proxy;
  server {
    listen 127.0.0.1:$PORT;
    root $SITE;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
    }
  }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit TERM INT
fastcgi-mono-server4 --root="$SITE" --applications=/:. --socket=tcp:127.0.0.1:$FASTCGI_PORT --logfile="$RUN/fastcgi.log" &
nginx -c "$RUN/nginx.conf" -p "$RUN" &
echo "Site on http://127.0.0.1:$PORT/ent"
wait -n
