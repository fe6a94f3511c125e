#!/usr/bin/env bash
# Lays out a stand-in pack for a try or a test. Builds server.jar from Server.java with the
# machine's JDK (only when Server.java is newer), then writes under <dir>:
#   Game/<pack>/server.jar, server.properties (RCON on), eula.txt
#   runtime/java/java17/bin/java.exe, a stand-in for the bundled Java: a link to the machine's
#   java (a link, not a script, so that the started process is the JVM itself, whose memory the
#   memory guard reads).
# Usage: layout.sh <dir> [pack] [game-port] [rcon-port] [rcon-password]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=$1 pack=${2:-standin} port=${3:-25565} rcon_port=${4:-25575} password=${5:-standin-rcon}

build="$here/build"
if [ ! -f "$build/server.jar" ] || [ "$here/Server.java" -nt "$build/server.jar" ]; then
  rm -rf "$build/classes"
  mkdir -p "$build/classes"
  javac -encoding UTF-8 -d "$build/classes" "$here/Server.java"
  jar cfe "$build/server.jar" Server -C "$build/classes" .
fi

game="$dir/Game/$pack"
mkdir -p "$game"
cp "$build/server.jar" "$game/server.jar"
cat > "$game/server.properties" <<EOF
server-port=$port
enable-rcon=true
rcon.port=$rcon_port
rcon.password=$password
white-list=false
max-players=20
EOF
echo "eula=true" > "$game/eula.txt"

bin="$dir/runtime/java/java17/bin"
mkdir -p "$bin"
ln -sfn "$(readlink -f "$(command -v java)")" "$bin/java.exe"
