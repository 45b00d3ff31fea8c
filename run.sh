#!/bin/bash
# ./run.sh test : builds everything, starts the SQL Server stand-in and the web server on test ports, runs the tests.
# ./run.sh start: builds, then serves the site on http://127.0.0.1:8080 against the stand-in on port 14333.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all

site() { # $1: folder, $2: database port
	rm -rf "$1" && mkdir -p "$1/bin" "$1/umbraco/plugins/stat"
	cp -r stubs/site/. "$1/"
	sed "s/127.0.0.1,14333/127.0.0.1,$2/" src/web.config > "$1/web.config"
	cp src/Global.asax "$1/"
	cp -r src/*.aspx src/statConfig.xml src/reports "$1/umbraco/plugins/stat/"
	cp src/bin/umbracoStat.dll stubs/bin/stubs.dll "$1/bin/"
}

serve() { # $1: site folder, $2: database port, $3: database file, $4: web port
	# Debian's xsp4 cannot start on Mono 6.8 (it needs the TLS classes Mono.Security no longer has),
	# so the same XSP hosting serves the site through its FastCGI server behind nginx.
	python3 stubs/tds.py "$2" "$3" &
	PIDS="$!"
	local fcgi=$(($4 + 1000))
	fastcgi-mono-server4 --applications="/:$PWD/$1" --socket="tcp:127.0.0.1:$fcgi" &
	PIDS="$PIDS $!"
	mkdir -p "$1.nginx"
	sed -e "s|@SITE@|$PWD/$1|g" -e "s|@PORT@|$4|g" -e "s|@FCGI@|$fcgi|g" stubs/nginx.conf > "$1.nginx/nginx.conf"
	nginx -p "$PWD/$1.nginx" -c nginx.conf &
	PIDS="$PIDS $!"
	trap 'kill $PIDS 2>/dev/null' EXIT
	for i in $(seq 90); do curl -sf -o /dev/null "http://127.0.0.1:$4/umbraco/images/nada.gif" && break; sleep 1; done
}

dotnet build tests/tests.csproj -nologo -v q
case "$1" in
test)
	site out/testsite 14334
	rm -f out/test.db
	serve out/testsite 14334 out/test.db 8081
	mono tests/bin/tests.exe http://127.0.0.1:8081
	;;
start)
	site out/site 14333
	serve out/site 14333 out/umbraco.db 8080
	echo "Report page:  http://127.0.0.1:8080/umbraco/plugins/stat/drawStat.aspx"
	echo "Tree page:    http://127.0.0.1:8080/umbraco/tree.aspx?app=stat"
	echo "Installer:    http://127.0.0.1:8080/umbraco/install.aspx"
	wait
	;;
*) echo "usage: $0 test|start"; exit 2 ;;
esac
