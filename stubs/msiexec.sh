#!/usr/bin/env bash
# Stand-in for Windows Installer's msiexec.exe (on PATH as msiexec.exe), as MsiInstallerAgent and
# the exe/isexe product packages start it:
#   ... /i PACKAGE ...   installs: registers the package's product in the register of the msi
#                        stand-in (winapi.c), replacing the products of its UpgradeCode (an upgrade)
#   /x {ProductCode} ... uninstalls: removes the product from the register
# A stand-in .msi is a text file of the product's properties, in the register's own form:
#   [Product]
#   ProductCode={...}  UpgradeCode={...}  InstalledProductName=...  VersionString=...  Publisher=...
#   InstallLocation=...   (one a line)
# Exit codes as msiexec's: 0; 1605 unknown product; 1619 package not found; 1639 bad command line.
register=/var/lib/msi-standin
prop() { sed -n "s/^$1=//p" "$2" | tr -d '\r' | head -n 1 | tr a-z A-Z; }
while [ $# -gt 0 ]; do
  case "${1,,}" in
    /i) package="${2//\\//}"; shift ;;
    /x) product="${2^^}"; shift ;;
  esac
  shift
done
if [ -n "$package" ]; then
  code="$(prop ProductCode "$package" 2>/dev/null)"
  [ -n "$code" ] || exit 1619
  upgrade="$(prop UpgradeCode "$package")"
  for f in "$register"/*.ini; do
    [ -f "$f" ] && [ -n "$upgrade" ] && [ "$(prop UpgradeCode "$f")" = "$upgrade" ] && rm -f "$f"
  done
  cp "$package" "$register/$code.ini"
  exit 0
fi
if [ -n "$product" ]; then
  for f in "$register"/*.ini; do
    [ -f "$f" ] && [ "$(prop ProductCode "$f")" = "$product" ] && rm -f "$f" && exit 0
  done
  exit 1605
fi
exit 1639
