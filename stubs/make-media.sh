#!/usr/bin/env bash
# Makes a sample media folder for the stand-in video server (stubs/VideoService) with Debian's
# ffmpeg: one video, "demo1", as a ready mp4, a video-only mp4 and webm, m4a and webm sound tracks
# named by their bitrate, a thumbnail and info.json.
#   make-media.sh [FOLDER] [SECONDS]    (default: stubs/media, 20 seconds)
set -euo pipefail
out="${1:-$(dirname "$0")/media}"
seconds="${2:-20}"
dir="$out/demo1"
mkdir -p "$dir"
ff() { ffmpeg -nostdin -hide_banner -loglevel error -y "$@"; }
video=(-f lavfi -i "testsrc=size=320x180:rate=25:duration=$seconds")
sound=(-f lavfi -i "sine=frequency=440:duration=$seconds")
ff "${video[@]}" "${sound[@]}" -c:v libx264 -pix_fmt yuv420p -c:a aac -b:a 128k "$dir/360p.mp4"
ff "${video[@]}" -c:v libx264 -pix_fmt yuv420p "$dir/360p.video.mp4"
ff "${video[@]}" -c:v libvpx -b:v 300k "$dir/360p.video.webm"
ff "${sound[@]}" -c:a aac -b:a 128k "$dir/128.audio.m4a"
ff "${sound[@]}" -c:a libopus -b:a 64k "$dir/64.audio.webm"
ff -f lavfi -i "testsrc=size=320x180" -frames:v 1 "$dir/thumb.jpg"
printf '{"Title": "Пробное видео: таблица настройки", "Duration": %s}\n' "$seconds" > "$dir/info.json"
