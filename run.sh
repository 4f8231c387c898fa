#!/usr/bin/env bash
# ./run.sh build   builds every part, the stand-ins included
# ./run.sh test    builds, then runs the tests with the SQL Server stand-in, in a loopback-only namespace
# ./run.sh start   builds, then starts the SQL Server stand-in and the service in a loopback-only namespace
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"

start_sqlserver() {   # data folder
    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 "$1" --create ScaleComm > "$1/sqlserver.log" 2>&1 &
    for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && return; sleep 0.2; done
    echo "the SQL Server stand-in did not start" >&2; cat "$1/sqlserver.log" >&2; exit 1
}

case "${1:-}" in
    build)
        dotnet build ScaleComm.slnx -nologo -v q ;;
    test)
        "$0" build
        exec unshare -n "$0" inside-test ;;
    start)
        "$0" build
        exec unshare -n "$0" inside-start ;;
    inside-test)
        ip link set lo up
        data=$(mktemp -d)
        start_sqlserver "$data"
        status=0
        timeout 1800 mono "$runner" ScaleComm.Tests/bin/Debug/net48/ScaleComm.Tests.dll -noshadow -parallel none || status=$?
        kill %1 2>/dev/null || true
        exit $status ;;
    inside-start)
        ip link set lo up
        mkdir -p data
        start_sqlserver "$PWD/data"
        echo "ScaleComm runs in network namespace of PID $$; reach it with: nsenter -t $$ -n curl http://127.0.0.1:2016/ScaleCommRESTService/JSON/GetBooth"
        (cd ScaleComm.WinService/bin/Debug/net48 && mono-service --no-daemon -l:"$(mktemp -u)" -d:. ScaleComm.WinService.exe) || true
        kill %1 2>/dev/null || true ;;
    *)
        sed -n '2,4p' "$0"; exit 2 ;;
esac
