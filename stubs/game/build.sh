#!/usr/bin/env bash
# Builds the stand-in for the Minecraft 1.8.9 client jar: stubs/game/build/minecraft-stub.jar.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="$here/build/minecraft-stub.jar"

# Rebuild only when the jar is missing or older than a source.
if [ -f "$out" ] && [ -z "$(find "$here/src" -name '*.java' -newer "$out")" ]; then
    echo "minecraft-stub.jar is up to date: $out"
    exit 0
fi

for tool in javac jar; do
    if ! command -v "$tool" >/dev/null 2>&1; then
        echo "'$tool' was not found. Install a JDK, e.g. Debian's openjdk-17-jdk-headless:" >&2
        echo "    sudo apt-get install openjdk-17-jdk-headless" >&2
        exit 1
    fi
done

classes="$here/build/classes"
rm -rf "$classes"
mkdir -p "$classes"
find "$here/src" -name '*.java' -print0 | xargs -0 javac --release 8 -encoding UTF-8 -d "$classes"

# A fixed entry date keeps the jar (and so its SHA-1) the same across rebuilds when the JDK supports it.
tmp="$out.tmp"
rm -f "$tmp"
if ! jar --create --file "$tmp" --date=2016-01-01T00:00:00Z \
        --main-class net.minecraft.client.main.Main -C "$classes" . 2>/dev/null; then
    rm -f "$tmp"
    jar --create --file "$tmp" --main-class net.minecraft.client.main.Main -C "$classes" .
fi
mv -f "$tmp" "$out"
echo "Built $out"
