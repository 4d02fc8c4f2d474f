#!/bin/sh
# Starts the stand-in Lync client: a process named lync (a copy of sleep), run until killed.
dir=$(mktemp -d)
cp "$(command -v sleep)" "$dir/lync"
exec "$dir/lync" infinity
