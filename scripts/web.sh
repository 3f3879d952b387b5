#!/bin/bash
# Hosts the 005 web site: nginx on 127.0.0.1:PORT passing every request over FastCGI to
# fastcgi-mono-server4, which runs the site (its folder is the web root, its bin/ holds the DLLs).
#   web.sh start PORT [SITE_DIR]   start both (VN_INSTALL_DIR is passed through to the app), wait until it answers
#   web.sh stop PORT               stop both
# Run files (config, pids, logs, socket) are in $WEB_RUN_DIR, default /tmp/vnweb.PORT.
set -euo pipefail
cmd=${1:-}; port=${2:-}
[[ ( $cmd == start || $cmd == stop ) && $port =~ ^[0-9]+$ ]] || { echo "usage: $0 start PORT [SITE_DIR] | stop PORT" >&2; exit 2; }
run=${WEB_RUN_DIR:-/tmp/vnweb.$port}

stop_pid()
{
	local f=$1 pid
	[[ -f $f ]] || return 0
	pid=$(cat "$f")
	if kill "$pid" 2>/dev/null; then
		for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
		kill -9 "$pid" 2>/dev/null || true
	fi
	rm -f "$f"
}

stop_all()
{
	stop_pid "$run/nginx.pid"
	stop_pid "$run/mono.pid"
	rm -f "$run/fcgi.sock"
}
[[ $cmd == stop ]] && { stop_all; exit 0; }

site=$(cd "${3:-$(dirname "$0")/../005_ServiceCensusCore/src/ServiceCensusCore}" && pwd)
[[ -f $site/Web.config && -d $site/bin ]] || { echo "not a built site: $site" >&2; exit 1; }
mkdir -p "$run/tmp"
stop_all

cat > "$run/nginx.conf" <<EOF
$( [[ $(id -u) == 0 ]] && echo "user root;" )
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
	access_log $run/nginx-access.log;
	client_body_temp_path $run/tmp/body;
	fastcgi_temp_path $run/tmp/fastcgi;
	proxy_temp_path $run/tmp/proxy;
	uwsgi_temp_path $run/tmp/uwsgi;
	scgi_temp_path $run/tmp/scgi;
	server {
		listen 127.0.0.1:$port;
		root $site;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass unix:$run/fcgi.sock;
		}
	}
}
EOF

setsid fastcgi-mono-server4 --applications=/:"$site" --socket=unix --filename="$run/fcgi.sock" \
	--logfile="$run/mono.log" --loglevels=Standard </dev/null >"$run/mono.out" 2>&1 &
echo $! > "$run/mono.pid"
nginx -p "$run" -e "$run/nginx-error.log" -c "$run/nginx.conf" </dev/null >"$run/nginx.out" 2>&1 || { cat "$run/nginx.out" >&2; stop_all; exit 1; }

for _ in $(seq 240); do
	code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/" || true)
	[[ $code != 000 && $code != 502 ]] && { echo "web site $site on http://127.0.0.1:$port/"; exit 0; }
	kill -0 "$(cat "$run/mono.pid")" 2>/dev/null || break
	sleep 0.5
done
echo "web site did not answer; see $run/mono.out, $run/nginx-error.log" >&2
stop_all
exit 1
