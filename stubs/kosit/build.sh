#!/usr/bin/env bash
# Lays out the KoSIT stand-in in one component folder (the folder BCAGENT_EINVOICE_HOME names):
# validator.jar, configuration/scenarios.xml and visualization/xsl/*.xsl.
#   bash stubs/kosit/build.sh OUTPUT_FOLDER
# Needs a Java 17 JDK and Debian's Saxon-HE (openjdk-17-jdk-headless, libsaxonhe-java).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$(mkdir -p "$1" && cd "$1" && pwd)"
saxon="$(dpkg -L libsaxonhe-java | grep -m1 '/Saxon-HE\.jar$')"
classes="$(mktemp -d)"
javac -d "$classes" "$here/src/Validator.java"
printf 'Main-Class: Validator\nClass-Path: %s\n' "$saxon" > "$classes/manifest.txt"
jar --create --file "$out/validator.jar" --manifest "$classes/manifest.txt" -C "$classes" Validator.class -C "$classes" 'Validator$1.class'
rm -rf "$classes"
mkdir -p "$out/configuration" "$out/visualization/xsl"
cp "$here/configuration/"* "$out/configuration/"
cp "$here/visualization/xsl/"* "$out/visualization/xsl/"
