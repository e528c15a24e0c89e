#!/usr/bin/env bash
# Starts LorneRa on this machine with the stand-ins of stubs/: builds and starts the stand-in server,
# points the app's settings at it, opens a D-Bus session with an unlocked gnome-keyring (for
# secret-tool) and runs the app under Xvfb. Installs xvfb, dbus, gnome-keyring and libsecret-tools
# with apt when they are missing. Extra arguments go to the app.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
need=()
for tool in xvfb-run:xvfb xauth:xauth dbus-run-session:dbus gnome-keyring-daemon:gnome-keyring secret-tool:libsecret-tools curl:curl; do
  command -v "${tool%%:*}" >/dev/null || need+=("${tool##*:}")
done
if [ ${#need[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"
  $sudo apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${need[@]}" dbus-x11 >/dev/null
fi
dotnet build "$here/src/LorneRa.App/LorneRa.App.csproj" -nologo -v q -clp:ErrorsOnly
stub_env="$("$here/stubs/start-stubs.sh" "${LORNERA_STUB_PORT:-0}")"
eval "$stub_env"
trap 'kill "$LORNERA_STUBS_PID" 2>/dev/null || true' EXIT
# .NET finds no ApplicationData folder (and the app would keep its state in the current folder)
# while the config folder is missing.
mkdir -p "${XDG_CONFIG_HOME:-$HOME/.config}"
# The keyring lives in a folder of its own, so its password is always this one.
export LORNERA_KEYRING_HOME="$HOME/.local/share/lornera-start"
mkdir -p "$LORNERA_KEYRING_HOME/keyrings"
dbus-run-session -- bash -c '
  echo -n lornera | XDG_DATA_HOME="$LORNERA_KEYRING_HOME" gnome-keyring-daemon --unlock --components=secrets --daemonize >/dev/null
  exec xvfb-run -a -s "-screen 0 1280x800x24" dotnet "$0/src/LorneRa.App/bin/Debug/net10.0/LorneRa.App.dll" "$@"
' "$here" "$@"
