#!/usr/bin/env bash
# Installs the stand-ins for the Windows host that evdaRio needs here (see README); safe to run
# again. The program runs from / so that Program Files ("" under mono) puts AgentServicesBits at
# /weldaVo/AgentServices.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
data=/usr/share/weldaVo            # CommonApplicationData (/usr/share) + weldaVo
bits=/weldaVo                      # ProgramFiles ("") + weldaVo, from /

# the native kernel32.dll and msi.dll stand-in, and the dllmap that sends evdaRio's calls to it
gcc -shared -fPIC -O2 -o "$here/libwinapi.so" "$here/winapi.c"
mkdir -p /etc/mono/assemblies/evdaRio
cat > /etc/mono/assemblies/evdaRio/evdaRio.config <<XML
<configuration>
  <dllmap dll="kernel32.dll" target="$here/libwinapi.so"/>
  <dllmap dll="msi.dll" target="$here/libwinapi.so"/>
</configuration>
XML

# the folders the AgentServices installer makes on Windows, and the msi stand-in's register
mkdir -p "$data/AgentServices/Configs" "$data/AgentServices/Updates/weldaVoUpdater" "$data/Installer" \
  "$bits/AgentServices" "$bits/Installer" /var/lib/msi-standin

# programs of the product family
install -m 755 "$here/weldaVoUpdaterVerify.sh" "$data/Installer/weldaVoUpdaterVerify.exe"
install -m 755 "$here/weldaVoFinalizer.sh" "$bits/AgentServices/weldaVoFinalizer.exe"
install -m 755 "$here/weldaVoStayExec.sh" "$bits/AgentServices/weldaVoStayExec.exe"
install -m 755 "$here/msiexec.sh" /usr/local/bin/msiexec.exe

# the Work agent's iwa protocol handler (HKCR\iwa, "URL Protocol")
mkdir -p /etc/mono/registry/ClassesRoot/iwa
echo '<values><value name="URL Protocol" type="string"/></values>' > /etc/mono/registry/ClassesRoot/iwa/values.xml
