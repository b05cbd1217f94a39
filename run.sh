#!/bin/bash
# Starts the support utility with its stand-ins, all on 127.0.0.1: builds it and the support-server stand-in,
# starts the WAN-IP page (stubs/wanip), puts the sc stand-in (stubs/sc) on PATH, points the utility's settings
# at 127.0.0.1, starts the utility under Xvfb in the background once the support server listens, and runs the
# support server (stubs/SupportServer) in the foreground: type its commands there.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PriviTro/PriviTro.csproj -v q -nologo
dotnet build stubs/SupportServer/SupportServer.csproj -v q -nologo
bin=PriviTro/bin/Debug/net48
wanport=12180
sed -i -e 's#"SupportServerAddress" value="[^"]*"#"SupportServerAddress" value="127.0.0.1"#' \
  -e "s#\"WanIpUrl\" value=\"[^\"]*\"#\"WanIpUrl\" value=\"http://127.0.0.1:$wanport/getipaddress.aspx?key=ipcheck\"#" \
  "$bin/PriviTro.exe.config"
export PATH="$PWD/stubs/sc:$PATH"
python3 stubs/wanip/wanip.py $wanport &
wan=$!
# The utility waits for 127.0.0.1:12113 (hex 2F51) to listen, then starts in its own process group.
setsid bash -c 'until grep -q "0100007F:2F51 00000000:0000 0A" /proc/net/tcp; do sleep 0.2; done
  exec xvfb-run -a mono '"$bin"'/PriviTro.exe' &
app=$!
trap 'kill $wan 2>/dev/null; kill -- -$app 2>/dev/null' EXIT
mono stubs/SupportServer/bin/Debug/net48/SupportServer.exe
