#!/bin/sh
# Stand-in installer of the database engine: registers its ProgID in Mono's registry
# ($MONO_REGISTRY_PATH, else /etc/mono/registry) with a CLSID of this project's own, whose
# InprocServer32 is the placeholder ACEOLEDB.DLL beside this script (1033/ACEWSTR.DLL beside it).
set -e
reg=${MONO_REGISTRY_PATH:-/etc/mono/registry}/ClassesRoot
clsid='{5e0c7a1d-93b2-4c68-a0f4-1b7d2e9c6a35}'
value() {
    mkdir -p "$reg/$1"
    printf '<values>\n<value name="" type="string">%s</value>\n</values>\n' "$2" > "$reg/$1/values.xml"
}
value microsoft.ace.oledb.12.0/clsid "$clsid"
value "clsid/$clsid/inprocserver32" "$(cd "$(dirname "$0")" && pwd)/ACEOLEDB.DLL"
