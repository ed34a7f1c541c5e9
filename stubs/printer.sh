#!/usr/bin/env bash
# Stand-in printer: a CUPS queue whose device is a file, so that printing can run on a machine
# with no printer. It starts Debian's cupsd unless it already runs and makes "labels" the default
# queue, with the generic PostScript driver; each printed job's PostScript lands in the file
# given as $1 (default /tmp/imqrcode-labels.ps). Running it again does no harm.
set -eu
out=${1:-/tmp/imqrcode-labels.ps}
conf=/etc/cups/cups-files.conf
grep -q '^FileDevice Yes' "$conf" || echo 'FileDevice Yes' >> "$conf"
if ! pgrep -x cupsd > /dev/null; then
  cupsd
fi
for i in $(seq 50); do lpstat -r > /dev/null 2>&1 && break; sleep 0.2; done
lpadmin -p labels -E -v "file://$out" -m drv:///sample.drv/generic.ppd
lpadmin -d labels
