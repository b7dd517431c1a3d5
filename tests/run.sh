#!/usr/bin/env bash
# Runs the built program against real xterm windows on the X display that xvfb-run gives; one test a job.
cd "$(dirname "$0")/.." && dotnet build --disable-build-servers -nologo -v q || exit 1
export LC_ALL=C.UTF-8
app=bin/Debug/net10.0/WindowTitleHelper fifo=$(mktemp -u) passed=0 failed=0
trap 'kill $(jobs -p) 2>/dev/null; rm -f $fifo' EXIT
trap '' PIPE # a helper that died is reported as a failure, not by ending this script
result() { # name, actual, expected
    if [ "$2" = "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: got '$2', wanted '$3'"; fi
}
title() { xprop -id "$1" WM_NAME | sed -n 's/^WM_NAME([^)]*) = "\(.*\)"$/\1/p'; }
# The program passes every 250 ms: wait for the title, then make sure it stays (a label is added once).
check() { # name, window, expected title
    for i in $(seq 40); do [ "$(title "$2")" = "$3" ] && sleep 0.6 && break; sleep 0.1; done
    result "$1" "$(title "$2")" "$3"
}
start() { # title; sets pid and window
    xterm -T "$1" -e sleep 600 & pid=$!
    for i in $(seq 50); do window=$(xwininfo -name "$1" 2>/dev/null | awk '/Window id/ {print $4}'); [ -n "$window" ] && return; sleep 0.1; done
}
label() { printf %s "$1" | base64; }

start Other; other=$window
start Inbox; browser=$pid
mkfifo "$fifo"
$app "$browser" "$(label Work)" < "$fifo" & helper=$!
exec 3> "$fifo"

# Label: only the browser's window, and a title the browser sets later becomes the new base.
check label "$window" "【Work】 Inbox"
check "other process" "$other" Other
xprop -id "$window" -set WM_NAME Sent
check "new base" "$window" "【Work】 Sent"

# Relabel: a Base64 label a line; blank or malformed restores the base, and the program keeps going.
label Café >&3; check relabel "$window" "【Café】 Sent"
echo '%%%' >&3; check "malformed label" "$window" Sent
label Work >&3; check "after malformed" "$window" "【Work】 Sent"
echo >&3; check "blank label" "$window" Sent

# Exit: 0 once the browser has gone, with standard input still open; 2 for bad arguments.
kill "$browser"
for i in $(seq 40); do kill -0 $helper 2>/dev/null || break; sleep 0.1; done
kill $helper 2>/dev/null; wait $helper; result "browser gone" $? 0
$app "$browser" < /dev/null; result "label missing" $? 2
$app abc "$(label Work)" < /dev/null; result "pid not a number" $? 2

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
