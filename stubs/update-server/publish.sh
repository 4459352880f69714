#!/usr/bin/env bash
# Publishes a built install folder on the update-server stand-in as release VERSION: writes
# downloads/welretec-VERSION.zip (Welretec.exe, version.json holding VERSION, Game/WelretecGame.exe)
# and downloads/release.json with that zip's URL and SHA-256.
# Usage: publish.sh INSTALL_FOLDER VERSION
set -euo pipefail
build=$(cd "$1" && pwd)
version=$2
downloads=${UPDATE_SERVER_DIR:-/var/tmp/welretec-update-server}/site/downloads
package=welretec-$version.zip
staging=$(mktemp -d)
trap 'rm -rf "$staging"' EXIT

mkdir -p "$staging/Game" "$downloads"
cp "$build/Welretec.exe" "$staging/"
cp "$build/Game/WelretecGame.exe" "$staging/Game/"
printf '{"Version": "%s"}\n' "$version" > "$staging/version.json"
rm -f "$downloads/$package"
(cd "$staging" && zip -qr "$downloads/$package" .)
sha256=$(sha256sum "$downloads/$package" | cut -d' ' -f1)
cat > "$downloads/release.json" <<EOF
{"Version": "$version", "Mandatory": true, "PackageUrl": "https://www.updates.example/downloads/$package", "Sha256": "$sha256"}
EOF
echo "published $version: $package ($sha256)"
