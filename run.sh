#!/usr/bin/env bash
# 构建并启动：SQL Server 替身 127.0.0.1:1433，Service1.asmx 127.0.0.1:8081，Service.aspx 127.0.0.1:8082
#   ./run.sh [数据.sql ...]   启动（新数据库执行 schema 和给出的 .sql），Ctrl-C 停止
#   ./run.sh test   在新数据库(schema + 测试数据)上启动，运行 tests/，然后全部停止
set -eu
cd "$(dirname "$0")"
root=$PWD
run=$(mktemp -d)
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$run"; }
trap stop EXIT
trap 'exit 130' INT TERM

dotnet build src/_bridaRa/_bridaRa.csproj
dotnet build stubs/SqlServer/SqlServer.csproj -o "$run/sqlserver"
gcc -shared -fPIC -O2 -o src/_3uWebServices/bin/libZipDLL.so stubs/ZipDLL/ZipDLL.c -lz

sql=(src/schema.sql)
if [ "${1:-}" = test ]; then sql+=(tests/seed.sql); else sql+=("$@"); fi
dotnet "$run/sqlserver/SqlServer.dll" 1433 "$run/meeting.db" "${sql[@]}" & pids+=($!)

# fastcgi-mono-server4 会影子复制程序集，libZipDLL.so 由 LD_LIBRARY_PATH 找到
export MONO_IOMAP=all LD_LIBRARY_PATH="$root/src/_3uWebServices/bin"
cat > "$run/nginx.conf" <<NGINX
daemon off; pid $run/nginx.pid; error_log stderr;
events {}
http {
  access_log off; client_body_temp_path $run; fastcgi_temp_path $run;
NGINX
for app in 8081:_3uWebServices 8082:_bridaRa; do
  port=${app%%:*} dir=$root/src/${app#*:}
  fastcgi-mono-server4 /applications=/:"$dir" /socket=tcp:127.0.0.1:$((port + 1000)) & pids+=($!)
  cat >> "$run/nginx.conf" <<NGINX
  server { listen 127.0.0.1:$port; location / { include /etc/nginx/fastcgi_params;
    fastcgi_param SCRIPT_FILENAME $dir\$fastcgi_script_name; fastcgi_param PATH_INFO ""; fastcgi_pass 127.0.0.1:$((port + 1000)); } }
NGINX
done
echo "}" >> "$run/nginx.conf"
nginx -p "$run" -c "$run/nginx.conf" & pids+=($!)

for url in http://127.0.0.1:8081/Service1.asmx http://127.0.0.1:8082/Service.aspx?type=test; do
  for i in $(seq 120); do curl -sf -o /dev/null "$url" && break; sleep 1; done
done
echo "serving: http://127.0.0.1:8081/Service1.asmx http://127.0.0.1:8082/Service.aspx"
if [ "${1:-}" = test ]; then
  dotnet test tests
else
  wait
fi
