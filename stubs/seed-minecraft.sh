#!/usr/bin/env bash
# Stand-in for Mojang's download servers: seeds DATA_DIR with what a finished download of
# Minecraft 1.8.9 leaves, with matching SHA-1s and sizes, so the installer fetches nothing.
set -euo pipefail

if [ $# -ne 1 ] || [ -z "$1" ]; then
    echo "usage: $0 DATA_DIR" >&2
    exit 64
fi

stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$1"
data="$(cd "$1" && pwd)"
mc="$data/minecraft"
game_jar="$stubs/game/build/minecraft-stub.jar"

bash "$stubs/game/build.sh" >/dev/null
if ! command -v jar >/dev/null 2>&1; then
    echo "'jar' was not found. Install Debian's openjdk-17-jdk-headless." >&2
    exit 1
fi

sha1() { sha1sum "$1" | cut -d' ' -f1; }
size() { wc -c <"$1" | tr -d ' '; }

mkdir -p "$mc/versions/1.8.9" "$mc/assets/log_configs" "$mc/assets/indexes" "$data/client/native"

# Client jar and the Spars Native client jar are both the stub game.
cp -f "$game_jar" "$mc/versions/1.8.9/1.8.9.jar"
cp -f "$game_jar" "$data/client/native/tellelor-native.jar"

# log4j-core 2.0-beta9: a small jar with placeholder class entries.
lib_rel="org/apache/logging/log4j/log4j-core/2.0-beta9/log4j-core-2.0-beta9.jar"
lib_jar="$mc/libraries/$lib_rel"
mkdir -p "$(dirname "$lib_jar")"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/lib/org/apache/logging/log4j/core/lookup"
printf 'placeholder for JndiLookup.class\n' >"$work/lib/org/apache/logging/log4j/core/lookup/JndiLookup.class"
printf 'placeholder for Logger.class\n' >"$work/lib/org/apache/logging/log4j/core/Logger.class"
rm -f "$lib_jar"
if ! jar --create --no-manifest --file "$lib_jar" --date=2016-01-01T00:00:00Z -C "$work/lib" . 2>/dev/null; then
    rm -f "$lib_jar"
    jar --create --no-manifest --file "$lib_jar" -C "$work/lib" .
fi

# Logging configuration as the version JSON names it.
log_config="$mc/assets/log_configs/client-1.7.xml"
cat >"$log_config" <<'XML'
<?xml version="1.0" encoding="UTF-8"?>
<!-- Stand-in for Mojang's client-1.7.xml log4j2 configuration. -->
<Configuration status="WARN">
    <Appenders>
        <Console name="SysOut" target="SYSTEM_OUT">
            <PatternLayout pattern="[%d{HH:mm:ss}] [%t/%level]: %msg%n" />
        </Console>
        <RollingRandomAccessFile name="File" fileName="logs/latest.log" filePattern="logs/%d{yyyy-MM-dd}-%i.log.gz">
            <PatternLayout pattern="[%d{HH:mm:ss}] [%t/%level]: %msg%n" />
            <Policies>
                <TimeBasedTriggeringPolicy />
                <OnStartupTriggeringPolicy />
            </Policies>
        </RollingRandomAccessFile>
    </Appenders>
    <Loggers>
        <Root level="info">
            <AppenderRef ref="SysOut" />
            <AppenderRef ref="File" />
        </Root>
    </Loggers>
</Configuration>
XML

# Three small assets, stored by hash, and the index that lists them.
entries=""
total=0
put_asset() { # NAME CONTENT
    local file="$work/asset" hash bytes
    printf '%s' "$2" >"$file"
    hash="$(sha1 "$file")"
    bytes="$(size "$file")"
    mkdir -p "$mc/assets/objects/${hash:0:2}"
    cp -f "$file" "$mc/assets/objects/${hash:0:2}/$hash"
    entries+="${entries:+,$'\n'}    \"$1\": {\"hash\": \"$hash\", \"size\": $bytes}"
    total=$((total + bytes))
}
put_asset "minecraft/lang/es_ES.lang" $'menu.singleplayer=Un jugador\nmenu.multiplayer=Multijugador\nmenu.quit=Salir del juego\n'
put_asset "minecraft/sounds.json" $'{\n  "random.click": {"category": "master", "sounds": ["random/click"]}\n}\n'
put_asset "minecraft/texts/splashes.txt" $'Stand-in assets!\nNow with three objects!\n'
index="$mc/assets/indexes/1.8.json"
printf '{\n  "objects": {\n%s\n  }\n}\n' "$entries" >"$index"

# Version JSON, then the manifest that carries its SHA-1.
client_sha1="$(sha1 "$mc/versions/1.8.9/1.8.9.jar")"
index_sha1="$(sha1 "$index")"
lib_sha1="$(sha1 "$lib_jar")"
log_sha1="$(sha1 "$log_config")"
version_json="$mc/versions/1.8.9/1.8.9.json"
cat >"$version_json" <<JSON
{
  "id": "1.8.9",
  "type": "release",
  "time": "2015-12-03T09:24:39+00:00",
  "releaseTime": "2015-12-03T09:24:39+00:00",
  "mainClass": "net.minecraft.client.main.Main",
  "minecraftArguments": "--username \${auth_player_name} --version \${version_name} --gameDir \${game_directory} --assetsDir \${assets_root} --assetIndex \${assets_index_name} --uuid \${auth_uuid} --accessToken \${auth_access_token} --userProperties \${user_properties} --userType \${user_type}",
  "minimumLauncherVersion": 14,
  "assets": "1.8",
  "assetIndex": {
    "id": "1.8",
    "sha1": "$index_sha1",
    "size": $(size "$index"),
    "totalSize": $total,
    "url": "https://piston-meta.mojang.com/v1/packages/$index_sha1/1.8.json"
  },
  "downloads": {
    "client": {
      "sha1": "$client_sha1",
      "size": $(size "$mc/versions/1.8.9/1.8.9.jar"),
      "url": "https://piston-data.mojang.com/v1/objects/$client_sha1/client.jar"
    }
  },
  "libraries": [
    {
      "name": "org.apache.logging.log4j:log4j-core:2.0-beta9",
      "downloads": {
        "artifact": {
          "path": "$lib_rel",
          "sha1": "$lib_sha1",
          "size": $(size "$lib_jar"),
          "url": "https://libraries.minecraft.net/$lib_rel"
        }
      }
    }
  ],
  "logging": {
    "client": {
      "argument": "-Dlog4j.configurationFile=\${path}",
      "file": {
        "id": "client-1.7.xml",
        "sha1": "$log_sha1",
        "size": $(size "$log_config"),
        "url": "https://piston-data.mojang.com/v1/objects/$log_sha1/client-1.7.xml"
      },
      "type": "log4j2-xml"
    }
  }
}
JSON

version_sha1="$(sha1 "$version_json")"
cat >"$mc/version_manifest_v2.json" <<JSON
{
  "latest": {
    "release": "1.8.9",
    "snapshot": "1.8.9"
  },
  "versions": [
    {
      "id": "1.8.9",
      "type": "release",
      "url": "https://piston-meta.mojang.com/v1/packages/$version_sha1/1.8.9.json",
      "time": "2015-12-03T09:24:39+00:00",
      "releaseTime": "2015-12-03T09:24:39+00:00",
      "sha1": "$version_sha1",
      "complianceLevel": 0
    }
  ]
}
JSON

echo "Seeded Minecraft 1.8.9 stand-ins (manifest, version JSON, client jar, log4j-core, client-1.7.xml, asset index with 3 objects, tellelor-native.jar) into $data"
