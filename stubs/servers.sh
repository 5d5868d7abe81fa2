#!/usr/bin/env bash
# Starts the PACS and the RIS on this machine, both real DICOM servers from Debian's dcmtk:
# dcmqrscp (AE titles PACS1, PACS2) stores C-STOREs and answers study C-FINDs;
# wlmscpfs (AE titles RIS1, RIS2) answers worklist C-FINDs from the entries in servers/*.dump.
# Usage: stubs/servers.sh [DIR] [PACS_PORT] [RIS_PORT]; the data goes to DIR, or to a temporary folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${1:-$(mktemp -d)}
pacs_port=${2:-11112}
ris_port=${3:-11113}
mkdir -p "$dir/pacs/PACS1" "$dir/pacs/PACS2"
for ae in RIS1 RIS2; do
  mkdir -p "$dir/ris/$ae"
  touch "$dir/ris/$ae/lockfile"
  for f in "$here"/servers/*.dump; do
    dump2dcm -q "$f" "$dir/ris/$ae/$(basename "$f" .dump).wl"
  done
done
cat > "$dir/dcmqrscp.cfg" <<CFG
NetworkTCPPort = $pacs_port
MaxPDUSize = 16384
MaxAssociations = 16
HostTable BEGIN
HostTable END
VendorTable BEGIN
VendorTable END
AETable BEGIN
PACS1 $dir/pacs/PACS1 RW (1000, 1024mb) ANY
PACS2 $dir/pacs/PACS2 RW (1000, 1024mb) ANY
AETable END
CFG
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dcmqrscp -c "$dir/dcmqrscp.cfg" &
wlmscpfs -dfp "$dir/ris" "$ris_port" &
echo "PACS (dcmqrscp): 127.0.0.1 port $pacs_port, AE titles PACS1 PACS2"
echo "RIS (wlmscpfs): 127.0.0.1 port $ris_port, AE titles RIS1 RIS2"
echo "data: $dir"
wait
