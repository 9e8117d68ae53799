#!/usr/bin/env bash
# Starts GalraTra under mono-service on the sample library in /tmp/drameza, with the stand-in
# server of stubs/Server answering its web calls. Stop both with:
# kill $(cat /tmp/drameza/galratra.lock) $(cat /tmp/drameza/server.pid)
set -e
cd "$(dirname "$0")/.."
dotnet build Drameza.sln -v q -nologo
bin=GalraTra/bin/Debug/net48
mkdir -p "/tmp/drameza/Movies/The.Matrix.1999" "/tmp/drameza/Series/The Wire"
cp -n tests/data/clip20.mp4 /tmp/drameza/Movies/The.Matrix.1999/the.matrix.1999.cd1.mp4
cp -n tests/data/clip20.mp4 /tmp/drameza/Movies/The.Matrix.1999/the.matrix.1999.cd2.mp4
touch /tmp/drameza/Movies/The.Matrix.1999/the.matrix.1999.cd1.srt
cp -n tests/data/clip20.mp4 /tmp/drameza/Movies/Blade.Runner.mp4
cp -n tests/data/clip12.mp4 /tmp/drameza/Movies/trailer.mp4
cp -n tests/data/clip20.mp4 "/tmp/drameza/Series/The Wire/the.wire.s01e01.mp4"
touch "/tmp/drameza/Series/The Wire/the.wire.s01e01.srt"
cp -n tests/data/clip12.mp4 /tmp/drameza/Series/the.wire.s01e02.mp4
cp -n tests/data/clip20.mp4 /tmp/drameza/Series/Breaking.Bad.S01E01.mp4
cp examples/Config.xml $bin/Config.xml
if ! pgrep -f Server.exe >/dev/null; then
    nohup mono stubs/Server/bin/Debug/net48/Server.exe > /tmp/drameza/server.log 2>&1 < /dev/null &
    echo $! > /tmp/drameza/server.pid
fi
sleep 1
http_proxy=http://127.0.0.1:8642 mono-service -l:/tmp/drameza/galratra.lock -d:"$PWD/$bin" GalraTra.exe
echo "GalraTra started; log: $bin/Log/log.txt"
