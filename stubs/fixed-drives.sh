#!/bin/bash
# Stand-in for Windows' list of fixed drives (not the real host): runs COMMAND so that Mono's
# DriveInfo.GetDrives() gives exactly the given folders, each a ready fixed drive when it lies on the disk.
# Usage (as root): stubs/fixed-drives.sh FOLDER... -- COMMAND [ARGS...]
set -e
list=$(mktemp)
while [ $# -gt 0 ] && [ "$1" != "--" ]; do
    echo "1 0 0:0 / $(realpath "$1") rw - ext4 /dev/null rw" >> "$list"
    shift
done
[ "$1" = "--" ] && [ $# -gt 1 ] || { echo "usage: $0 FOLDER... -- COMMAND [ARGS...]" >&2; exit 2; }
shift
exec unshare -m -p -f --mount-proc sh -c 'mount --bind "$0" /proc/1/mountinfo && rm "$0" && exec "$@"' "$list" "$@"
