#!/usr/bin/env bash
# The project's test command: builds PrintProbe, then runs one test a job through the program as
# it starts, under Xvfb. Ends with the line "N passed, N failed"; exits 1 when any failed.
set -u
ROOT=$(cd "$(dirname "$0")/.." && pwd)
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s "-screen 0 1400x1000x24" bash "$0" "$@"
cd "$ROOT"
dotnet build src -o build -nologo -v q >/tmp/printprobe-build.log 2>&1 || { cat /tmp/printprobe-build.log; echo "0 passed, 1 failed"; exit 1; }
T=$(mktemp -d) PASS=0 FAIL=0

check() { # check NAME FUNCTION: runs the function in a subshell, its output kept for a failure
    if ( set -e; "$2" ) >"$T/$2.log" 2>&1; then PASS=$((PASS + 1)); echo "ok   $1 $(grep '^#' "$T/$2.log" | tail -n1)"
    else FAIL=$((FAIL + 1)); echo "FAIL $1"; tail -n 25 "$T/$2.log" | sed 's/^/     /'; fi
}
wait_for() { # wait_for SECONDS COMMAND...: polls the command every 0.2 s
    local end=$((SECONDS + $1)); shift
    until "$@" >/dev/null 2>&1; do [ $SECONDS -lt $end ] || { echo "timed out: $*"; return 1; }; sleep 0.2; done
}
press() { # press BUTTON: clicks the first window with that name (Mono gives each button its own)
    wait_for 30 xdotool search --onlyvisible --name "^$1\$"
    xdotool mousemove --window "$(xdotool search --onlyvisible --name "^$1\$" | head -1)" 5 5 click 1
}
json() { # json FILE EXPRESSION: prints the Python expression over the file's JSON as d
    python3 -c 'import json,sys; d=json.load(open(sys.argv[1])); r=eval(sys.argv[2]); print(r if not isinstance(r,bool) else ""); sys.exit(r is False)' "$1" "$2"
}

report_mode() { # the program's own checks: exit 0 and a report with no failure
    timeout 300 mono build/PrintProbe.exe "--$1" "$T/$1.json"
    json "$T/$1.json" '{k.lower(): v for k, v in d.items()}["failed"] == 0'
    json "$T/$1.json" '"# %(passed)s of %(total)s checks passed" % {k.lower(): v for k, v in d.items()}'
}
self_test() { report_mode self-test; }
settings_test() { report_mode settings-test; }
revision_test() { report_mode revision-test; }
display_test() { report_mode display-test; }
unsupported_argument() { # an error dialog, answered No, then exit code 1
    timeout 120 mono build/PrintProbe.exe --unsupported & local app=$!
    press No
    local rc=0; wait $app || rc=$?; [ $rc -eq 1 ]
}
ui_smoke() { # the demo windows captured, exit 0, and every PNG it names written
    timeout 300 mono build/PrintProbe.exe --ui-smoke "$T/shots/ui.png" || return 1
    for f in ui ui.target ui.network ui-100-tab1 ui.target-review-150-tab1 ui.network-review-125-tab1; do
        file "$T/shots/$f.png" | grep -q "PNG image"; done
}
mkdir -p "$T/shots"

check "--self-test" self_test
check "--settings-test" settings_test
check "--revision-test" revision_test
check "--display-test" display_test
check "unsupported argument: error dialog, exit 1" unsupported_argument
check "--ui-smoke writes its PNGs" ui_smoke

echo "$PASS passed, $FAIL failed"
[ $FAIL -eq 0 ]
