#!/usr/bin/env bash
# Installs, where missing, the Debian packages that building, running and testing the game need,
# and links the commands that mgcb's song processor runs to Debian's ffmpeg.
set -e
packages="libsdl2-2.0-0 libgl1-mesa-dri libopenal-dev libfreeimage-dev fontconfig fonts-dejavu-core ffmpeg xvfb xauth xdotool"
missing=""
for p in $packages; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
ln -sf /usr/bin/ffprobe /usr/local/bin/mgcb-ffprobe
ln -sf /usr/bin/ffmpeg /usr/local/bin/mgcb-ffmpeg
