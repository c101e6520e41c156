#!/bin/bash
# Starts the admin site in the background and returns when it answers:
# fastcgi-mono-server4 serves web/ on 127.0.0.1:$SITE_FCGI_PORT (9000), nginx (own config,
# written to run/site/) serves http://127.0.0.1:$SITE_PORT/ (8080). The site reads the same
# registry folder as the service (MONO_REGISTRY_PATH, default run/registry).
# Stop: kill $(cat run/site/fastcgi.pid) $(cat run/site/nginx.pid)
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
run=${SITE_RUN:-$root/run/site}
port=${SITE_PORT:-8080}
fport=${SITE_FCGI_PORT:-9000}
export MONO_IOMAP=all MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$root/run/registry}
mkdir -p "$run/tmp" "$MONO_REGISTRY_PATH"
for f in fastcgi nginx; do
  [ -s "$run/$f.pid" ] && kill "$(cat "$run/$f.pid")" 2>/dev/null && sleep 1
  rm -f "$run/$f.pid"
done
cat > "$run/nginx.conf" <<EOF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  include /etc/nginx/mime.types;
  access_log off;
  client_body_temp_path $run/tmp;
  fastcgi_temp_path $run/tmp;
  proxy_temp_path $run/tmp;
  uwsgi_temp_path $run/tmp;
  scgi_temp_path $run/tmp;
  server {
    listen 127.0.0.1:$port;
    root $here/web;
    location ~* \.(css|gif|png)$ { }
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_index default.aspx;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$fport;
    }
  }
}
EOF
cd "$run"
nohup fastcgi-mono-server4 /applications=/:"$here/web" /socket=tcp:127.0.0.1:$fport \
  > "$run/fastcgi.log" 2>&1 < /dev/null &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf"
for i in $(seq 180); do
  curl -sf -o /dev/null "http://127.0.0.1:$port/default.aspx" && { echo "site: http://127.0.0.1:$port/"; exit 0; }
  sleep 1
done
echo "site did not answer; see $run/fastcgi.log" >&2
exit 1
