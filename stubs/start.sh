#!/bin/bash
# Starts the Watchdog here with its stand-ins: Xvfb where there is no display, the Kiosk API
# stand-in on 127.0.0.1, and, in a HOME of its own (run/home), the test terminal certificate in
# Mono's store and KioskApiUrls = the stand-in's address in Mono's user.config.
# Usage: stubs/start.sh [COMMANDS.json]   (stubs/commands.json when none is given); Ctrl-C ends all.
set -e
commands=$(realpath "${1:-$(dirname "$0")/commands.json}")
cd "$(dirname "$0")/.."
root=$PWD
port=8088
api=http://127.0.0.1:$port/api/
exe=$root/src/bin/Debug/net48/Watchdog.exe

dotnet build src/Watchdog.csproj -v q -nologo
dotnet build stubs/KioskApi/KioskApi.csproj -v q -nologo

export HOME=$root/run/home XDG_CONFIG_HOME=$root/run/home/.config XDG_DATA_HOME=$root/run/home/.local/share
mkdir -p "$HOME"
if [ -z "$DISPLAY" ]; then
    Xvfb :77 -screen 0 1280x1024x24 >/dev/null 2>&1 &
    xvfb=$!
    export DISPLAY=:77
fi
trap 'pkill -f "$exe"; kill $xvfb $kiosk_api 2>/dev/null' EXIT

mono stubs/KioskApi/bin/Debug/net48/KioskApi.exe "$api" "$commands" run/received &
kiosk_api=$!
until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.5; done

settings=$XDG_DATA_HOME/Watchdog/Watchdog.exe_Url_$(printf 'file://%s' "$exe" | sha1sum | cut -d' ' -f1)
mkdir -p "$settings"
cat > "$settings/user.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
    <configSections>
        <sectionGroup name="userSettings" type="System.Configuration.UserSettingsGroup, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089">
            <section name="Garvifen.Terminal.Watchdog.Main" type="System.Configuration.ClientSettingsSection, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" allowExeDefinition="MachineToLocalUser" requirePermission="false" />
        </sectionGroup>
    </configSections>
    <userSettings>
        <Garvifen.Terminal.Watchdog.Main>
            <setting name="KioskApiUrls" serializeAs="String">
                <value>$api</value>
            </setting>
        </Garvifen.Terminal.Watchdog.Main>
    </userSettings>
</configuration>
CONFIG

certmgr -add -c My stubs/terminal.cer >/dev/null
certmgr -importKey -c -p watchdog My stubs/terminal.pfx >/dev/null

mono "$exe" &
wait $kiosk_api
