#!/usr/bin/env bash
# The project's test command: builds PrintProbe, then runs one test a job through the program as
# it starts, under Xvfb, with the Windows stand-ins of stubs/. Ends with "N passed, N failed".
set -u
ROOT=$(cd "$(dirname "$0")/.." && pwd)
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s "-screen 0 1400x1000x24" bash "$0" "$@"
cd "$ROOT"
{ dotnet build src -o build -nologo -v q && { [ -x stubs/lib/pwsh/pwsh ] ||
    dotnet tool install --tool-path stubs/lib/pwsh PowerShell --version 7.6.10; }; } >/tmp/printprobe-build.log 2>&1 || { cat /tmp/printprobe-build.log; echo "0 passed, 1 failed"; exit 1; }
T=$(mktemp -d) PASS=0 FAIL=0

check() { # check NAME FUNCTION: runs the function with errexit, its output kept for a failure
    [[ "$2" == ${ONLY:-*} ]] || return 0
    ( set -eE; trap 'echo "failed: $BASH_COMMAND"' ERR; "$2" ) >"$T/$2.log" 2>&1
    if [ $? -eq 0 ]; then PASS=$((PASS + 1)); echo "ok   $1 $(grep '^#' "$T/$2.log" | tail -n1)"
    else FAIL=$((FAIL + 1)); echo "FAIL $1 (screen: $T/$2.png)"; import -window root "$T/$2.png"
        tail -n 25 "$T/$2.log" | sed 's/^/     /'; fi
    pkill -f "$T/" || true
}
wait_for() { # wait_for SECONDS COMMAND...: polls the command every 0.2 s
    local end=$((SECONDS + $1)); shift
    until "$@" >/dev/null 2>&1; do [ $SECONDS -lt $end ] || { echo "timed out: $*"; return 1; }; sleep 0.2; done
}
win() { # win PATTERN: the first shown window whose name fits the glob; Mono gives each control one.
    # One xwininfo call a look: many short X connections make Xvfb refuse some.
    local w; for w in $(xwininfo -root -tree | python3 -c 'import fnmatch, re, sys
for i, n in re.findall(r"(0x[0-9a-f]+) \"(.*?)\": \(", sys.stdin.read(), re.S):
    if fnmatch.fnmatchcase(n, sys.argv[1]): print(i)' "$1"); do
        xwininfo -id "$w" | grep -q IsViewable && { echo "$w"; return 0; }; done; return 1
}
press() { # press PATTERN [X Y]: waits for the window and clicks it, at X Y from its corner
    wait_for 30 win "$1"; xdotool mousemove --window "$(win "$1")" -- "${2:-5}" "${3:-8}" click 1
}
act() { # act BUTTON CONDITION...: clicks until the condition holds (a click is lost while it works)
    local try; for try in 1 2 3 4 5; do press "$1"; wait_for 4 "${@:2}" && return 0; done; return 1
}
json() { # json FILE EXPRESSION: fails unless the Python expression over the file's JSON (d) holds
    python3 -c 'import json,sys; d=json.load(open(sys.argv[1])); r=eval(sys.argv[2]); print(r); sys.exit(r is False)' "$1" "$2"
}
lacks() { ! grep -q "$@"; }
ended() { ! kill -0 "$1" 2>/dev/null; }
connected() { # the process ended, or a mono process holds a socket: its X connection
    local p; ended "$1" && return 0
    for p in $(pgrep -x mono); do ls -l "/proc/$p/fd" 2>/dev/null | grep -q "socket:" && return 0; done; return 1
}
launch() { # launch LOG COMMAND...: starts it in the background and waits for its X connection;
    # Xvfb now and then refuses a client that connects while another does, so it tries again.
    local try; for try in 1 2 3; do
        "${@:2}" >"$1" 2>&1 & APP=$!
        wait_for 60 connected $APP; grep -q "Could not open display" "$1" || return 0
    done
}
exits_1() { local rc=0; "$@" || rc=$?; [ $rc -eq 1 ]; }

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
    launch "$T/unsupported.log" timeout 120 mono build/PrintProbe.exe --unsupported
    press No; exits_1 wait $APP
}
ui_smoke() { # the demo windows captured, exit 0, and every PNG it names written
    timeout 300 mono build/PrintProbe.exe --ui-smoke "$T/shots/ui.png"
    for f in ui ui.target ui.network ui-100-tab1 ui.target-review-150-tab1 ui.network-review-125-tab1; do
        file "$T/shots/$f.png" | grep -q "PNG image"; done
}
mkdir -p "$T/shots"

# The print spooler stand-in: stubs/printprobe starts the program with it.
ISOLATED="시험 큐를 격리했고 다른 프로그램·자리의 새 인쇄 제출을 중단했습니다."
PRINTER="printer|Test Printer|Generic Driver|USB001"
job_line() { echo "job|Test Printer|$1|doc$1.pdf|kim|${2:-0}|3|4096|2026-12-14T10:00:0${1}Z|2|2|1"; }
add_job() { flock "$D/state.txt" sh -c "echo '$(job_line "$@")' >> '$D/state.txt'"; }
state() { D=$T/$1; shift; mkdir -p "$D"; printf '%s\n' "$@" > "$D/state.txt"; }
prepare() { D=$T/$1; cp -r build "$D"; rm -rf "$D/logs"; state "$@"; } # a fresh copy of the build
start() { launch "$D/out.log" env SPOOLER_STATE="$D/state.txt" PRINTPROBE_EXE="$D/PrintProbe.exe" ${NETWORK:-} stubs/printprobe "$@"; }
app() { prepare "$@"; start; wait_for 60 win "*프린터 목록*"; } # app NAME STATE-LINES...: the main window
audit() { wait_for 20 grep -q "\"kind\":\"$1\"" "$D"/logs/probe-*.jsonl; }
no_audit() { lacks "\"kind\":\"$1\"" "$D"/logs/probe-*.jsonl; }
audit_data() { # audit_data KIND EXPRESSION: the Python expression over the last KIND entry's data (d)
    python3 -c 'import json,sys,glob
e=[json.loads(l) for f in glob.glob(sys.argv[1]+"/logs/probe-*.jsonl") for l in open(f)]
k=[x["kind"] for x in e]; d=[x["data"] for x in e if x["kind"]==sys.argv[2]][-1]; sys.exit(not eval(sys.argv[3]))' "$D" "$1" "$2"
}
session() { # the main window on one empty printer, its queue held through the box and a Yes
    app "$1" "$PRINTER|0"; press "$ISOLATED"; act "1 빈 큐 보류 시작" win Yes; press Yes; audit hold-confirmed
}
select_first_job() { # refreshes until N jobs are listed and selects the first row
    press "상태 조회"; wait_for 20 win "*대기 $1건*"; press "1 빈 큐 보류 시작" 60 112
}
no_win() { ! win "$1"; }
refused() { wait_for 30 win "작업 결과"; press No; wait_for 30 no_win "작업 결과"; } # an error dialog
second_tab() { press "1 빈 큐 보류 시작" 250 -38; }

printer_list_and_state() { # jobs 1, 2
    app list "$PRINTER|1" "$(job_line 1)" "$(job_line 2)" "printer|Zeta Printer|Other Driver|LPT1:|0"
    win "*프린터 목록 2개*"
    press "상태 조회"; wait_for 20 win "*큐 보류 상태 · 대기 2건*"
    echo "printer|Another Printer|Other Driver|LPT2:|0" >> "$D/state.txt"
    press "목록 다시 읽기"; wait_for 20 win "*프린터 목록 3개*"
}
hold_empty_queue() { session hold; grep -qx "$PRINTER|1" "$D/state.txt"; }
single_job_release() {
    session release; add_job 7; select_first_job 1
    act "2 단일 작업 출력 시험" win Yes; press Yes; audit queue-held-after-experiment
    grep -qx "$PRINTER|1" "$D/state.txt"; lacks "^job" "$D/state.txt"
    audit_data single-release-intent 'd["id"] == 7 and (d["pages"], d["colorMode"], d["duplex"], d["copies"]) == (3, "컬러", "양면 긴변", "1")'
    audit_data queue-held-after-experiment 'k[-4:] == ["single-release-intent", "queue-resumed-experimental", "spooler-observation", "queue-held-after-experiment"]'
}
cancel_job() {
    session cancel; add_job 1; add_job 2; select_first_job 2
    act "선택 작업 취소" win Yes; press Yes; audit delete-requested
    lacks "^job|Test Printer|1|" "$D/state.txt"; grep -q "^job|Test Printer|2|" "$D/state.txt"
}
hold_again() { # after the queue was resumed outside the program
    session again; sed -i "s/^$PRINTER|1\$/$PRINTER|0/" "$D/state.txt"
    act "큐 다시 보류" audit hold-again-confirmed; grep -qx "$PRINTER|1" "$D/state.txt"
}
restore_empty_queue() {
    session restore; act "빈 큐 원상 복구" win Yes; press Yes; audit restored; grep -qx "$PRINTER|0" "$D/state.txt"
}
save_observation() {
    session observe; second_tab
    press "승인 전 종이가 나오지 않음을 직접 확인"; press "승인 후 실제 출력과 옵션을 직접 확인"
    press "승인 후 실제 출력과 옵션을 직접 확인" 100 60; xdotool type "paper ok"
    act "관찰 결과 저장" audit operator-observation
    audit_data operator-observation 'd["notes"] == "paper ok" and d["noOutputReported"] and d["physicalOutputReported"] and d["status"] == 1'
}
open_log_folder() {
    app logs "$PRINTER|0"; second_tab; act "로그 폴더 열기" grep -qx "explorer.exe: $D/logs" "$D/out.log" grep -q "probe-.*\.jsonl" "$D/out.log"
}
details_views() { # the status details, and an error dialog's details
    app details "$PRINTER|0"; press "상태 조회"; wait_for 20 win "*대기 0건*"
    press "자세히 보기" 5 50; wait_for 20 win "*상세 기술 시각*" # Mono: a click off the link text
    pkill -f "$D/"; app details-error "$PRINTER|0"; press "1 빈 큐 보류 시작"; press Yes
    wait_for 20 win "*거절*InvalidOperationException: 시험 큐 격리*"
}
refusals_before_start() { # no isolation box; a job in the queue; a paused queue
    app refuse-start "$PRINTER|0" "$(job_line 1 1)"; press "1 빈 큐 보류 시작"; refused
    press "$ISOLATED"; act "1 빈 큐 보류 시작" win Yes; press Yes; refused
    grep -qx "$PRINTER|0" "$D/state.txt"; grep -q "^job" "$D/state.txt"
    sed -i "/^job/d; s/|0\$/|1/" "$D/state.txt"; act "1 빈 큐 보류 시작" win Yes; press Yes; refused
    grep -qx "$PRINTER|1" "$D/state.txt"; no_audit hold-intent
}
refusals_in_session() { # release with two jobs; restore with jobs left
    session refuse-session; add_job 1; add_job 2; select_first_job 2
    act "2 단일 작업 출력 시험" win Yes; press Yes; refused; no_audit single-release-intent
    act "빈 큐 원상 복구" win Yes; press Yes; refused; no_audit restore-intent
    grep -qx "$PRINTER|1" "$D/state.txt"; [ "$(grep -c "^job" "$D/state.txt")" -eq 2 ]
}
inspect() { # job 15: a printer the stand-in cannot open becomes an error entry
    state inspect "$PRINTER|1" "$(job_line 1)" "$(job_line 2)" "printer|Zeta Printer|Other Driver|LPT1:|0" "printer|Locked Printer|Other Driver|COM1:|0|denied"
    SPOOLER_STATE=$D/state.txt timeout 60 stubs/printprobe --inspect "$D/out.json"
    json "$D/out.json" '[(p["name"], p.get("paused"), p.get("jobs"), "error" in p) for p in d] == [("Locked Printer", None, None, True), ("Test Printer", True, 2, False), ("Zeta Printer", False, 0, False)]'
}
discover_shares() { # job 17
    state shares "share|192.0.2.10|Counter|Counter Driver" "share|192.0.2.10|Office|Office Driver" "share|192.0.2.11|Other|X"
    SPOOLER_STATE=$D/state.txt timeout 60 stubs/printprobe --discover-shares 192.0.2.10 "$D/ok.json"
    json "$D/ok.json" 'd["Error"] is None and sorted((p["SharePath"], p["Driver"]) for p in d["Printers"]) == [(r"\\192.0.2.10\Counter", "Counter Driver"), (r"\\192.0.2.10\Office", "Office Driver")]'
    exits_1 env SPOOLER_STATE="$D/state.txt" timeout 60 stubs/printprobe --discover-shares counter-pc "$D/bad.json"
    json "$D/bad.json" 'd["Printers"] == [] and "IPv4" in d["Error"]'
}

# Connection.ps1 through the PowerShell stand-in (stubs/WindowsPowerShell, stubs/PrintManagement).
SHARE="share|192.0.2.10|Counter|Counter Driver" PORT="port|USB001"
saved_target() { # saved_target KIND SHARE-PATH ADDRESS DRIVER AUTOCONNECT: printer-target.json
    printf '{"Kind":"%s","SharePath":"%s","Address":"%s","Port":9100,"Driver":"%s","QueueName":"ObviNix RAW","AutoConnect":%s}' "$@" > "$D/printer-target.json"
}
connected_line() { wait_for 60 win "*장치확인 | 대상 연결과 큐 조회를 확인했습니다*"; }
count() { grep -c "$1" "$2" || true; }
audits() { [ "$(cat "$D"/logs/probe-*.jsonl | count "\"kind\":\"$1\"" -)" -eq "$2" ]; } # audits KIND N
connections_inspect() { # job 16
    state inventory 'printer|\\192.0.2.10\Counter|Counter Driver|\\192.0.2.10\Counter|0' \
        "printer|Raw Printer|HP Universal|IP_192.0.2.30|0" "port|IP_192.0.2.30|192.0.2.30|9100|1||false" \
        "printer|Lpr Printer|HP Universal|LPR_192.0.2.31|0" "port|LPR_192.0.2.31|192.0.2.31|515|2|PRINT|true"
    SPOOLER_STATE=$D/state.txt timeout 120 stubs/printprobe --connections-inspect "$D/out.json"
    json "$D/out.json" '[(p["Name"], p["SharePath"], p["Address"], p["Port"], p["Protocol"], p["PortKnown"], p["LprQueue"], p["LprByteCounting"]) for p in d] == [(r"\\192.0.2.10\Counter", r"\\192.0.2.10\Counter", "", 0, 0, True, "", False), ("Raw Printer", "", "192.0.2.30", 9100, 1, True, "", False), ("Lpr Printer", "", "192.0.2.31", 515, 2, True, "PRINT", True)]'
}
connect_shared_target() { # job 10: typed share, created once, selected; connecting again reuses it
    app shared "$PRINTER|0" "$PORT" "$SHARE"; act "대상 설정·없을 때 연결" win "대상 프린터 설정"
    press '\\카운터PC\프린터공유이름' 50 8; xdotool key End shift+Home; xdotool type '\\192.0.2.10\Counter'
    press "설정 저장 후 확인·연결"; connected_line
    json "$D/printer-target.json" 'd["Kind"] == "Shared" and d["SharePath"] == r"\\192.0.2.10\Counter"'
    act "대상 설정·없을 때 연결" win "대상 프린터 설정"; press "설정 저장 후 확인·연결"
    wait_for 60 audits connection-result 2; audits connection-create-intent 1; [ "$(count '^printer|\\' "$D/state.txt")" -eq 1 ]
    press "*큐 보류 해제 상태 · 대기 0건*" 1060 50; wait_for 20 win '*"Name":"\\\\192.0.2.10\\Counter","Driver":"Counter Driver"*' # selected
}
connect_raw_target() { # job 10: a saved RAW target with AutoConnect false, saved again with it on
    prepare raw "$PRINTER|0" "$PORT" "driver|HP Universal"; saved_target Tcp "" 192.0.2.30 "HP Universal" false
    start; wait_for 60 win "*자동 연결이 꺼져 있습니다*"
    act "대상 설정·없을 때 연결" win "대상 프린터 설정"; press "다음 실행부터 저장한 대상 자동 확인·없을 때만 연결"
    press "설정 저장 후 확인·연결"; connected_line
    grep -qx "printer|ObviNix RAW|HP Universal|ObviNix_192.0.2.30_9100|0" "$D/state.txt"
    grep -qx "port|ObviNix_192.0.2.30_9100|192.0.2.30|9100|1||false" "$D/state.txt"; json "$D/printer-target.json" 'd["AutoConnect"]'
}
missing_driver() { # job 10: a driver that is not installed: connection-create-failed, no retry
    prepare nodriver "$PRINTER|0" "$PORT"; saved_target Tcp "" 192.0.2.30 "Missing Driver" false; start
    act "대상 설정·없을 때 연결" win "대상 프린터 설정"; press "설정 저장 후 확인·연결"
    wait_for 60 win "*실패 | 연결 확인 작업에 오류가 발생했습니다*"; audit connection-create-failed
    audits connection-create-intent 1; lacks "ObviNix RAW" "$D/state.txt"
}
empty_share_refused() { # job 10: the dialog refuses an empty share path and saves nothing
    app noshare "$PRINTER|0" "$SHARE"; act "대상 설정·없을 때 연결" win "대상 프린터 설정"
    press '\\카운터PC\프린터공유이름' 50 8; xdotool key End shift+Home BackSpace
    press "설정 저장 후 확인·연결"; refused; win "*초안 유지*"; [ ! -e "$D/printer-target.json" ]; no_audit connection-create-intent
}
auto_connect_at_start() { # job 10: a saved target with AutoConnect true connects at start
    prepare auto "$PRINTER|0" "$SHARE"; saved_target Shared '\\\\192.0.2.10\\Counter' "" "" true; start
    connected_line; grep -qF 'printer|\\192.0.2.10\Counter|' "$D/state.txt"
    # at the next starts, the connection reports I/O activity (0x100): reused; not available (0x1000): not
    again() { pkill -f "$D/"; wait_for 20 ended $APP; sed -i "s/^\(printer|\\\\\\\\.*|\)[0-9x]*\$/\1$1/" "$D/state.txt"; start; }
    again 0x100; connected_line; again 0x1000; wait_for 60 win "*확인대기 | 기존 연결은 찾았지만 상태 조회에 실패*"
}
settings_console() { # job 14: --settings refuses an invalid target, keeps the draft, then saves
    prepare settings; start --settings; press '\\카운터PC\프린터공유이름' 50 8; xdotool key End shift+Home; xdotool type printer
    press "로컬 설정 저장"; refused; win "*초안 유지*"; [ ! -e "$D/printer-target.json" ]
    press "공유 프린터" 50 48; xdotool key End shift+Home; xdotool type '\\192.0.2.10\Counter'; press "로컬 설정 저장"
    wait_for 30 ended $APP; wait $APP; json "$D/printer-target.json" 'd["SharePath"] == r"\\192.0.2.10\Counter"'
}

# The test hosts of stubs/testnet: a printer host on 10.77.0.10 (9100, 445) and .11 (515, 631).
network_scan() { # job 18
    state scan "$PRINTER|0"; export SPOOLER_STATE=$D/state.txt
    timeout 120 stubs/testnet stubs/printprobe --network-scan 10.77.0.20 10.77.0.5 10.77.0.15 "$D/scan.json"
    json "$D/scan.json" 'd["CheckedHosts"] == 11 and not d["Cancelled"] and sorted((p["Kind"], p["Address"], p["SharePath"]) for p in d["Printers"]) == [("Ipp", "10.77.0.11", ""), ("Lpr", "10.77.0.11", ""), ("Shared", "10.77.0.10", r"\\10.77.0.10\Counter"), ("Shared", "10.77.0.10", r"\\10.77.0.10\Office"), ("Tcp", "10.77.0.10", "")]'
    launch "$D/out.log" stubs/testnet stubs/printprobe --network-scan 10.77.0.20 10.77.1.1 10.77.1.5 "$D/outside.json"
    wait_for 60 win "작업 결과"; press Yes; wait_for 20 win "*ArgumentException: 선택한 어댑터와 같은 서브넷만*"; [ ! -e "$D/outside.json" ]
}
result_row() { press 10.77.0.1 -400 $((230 + 17 * $1)); } # result_row N: the Nth result, from 0
network_search_dialog() { # job 11: range, stop, results, an IPP row, a shared row connected
    prepare search "$PRINTER|0"; NETWORK=stubs/testnet start; wait_for 60 win "*프린터 목록*"
    act "같은 네트워크 검색" win "같은 네트워크 프린터 검색"; win 10.77.0.1; win 10.77.0.254
    press "네트워크 검색"; press "중지"; wait_for 60 win "*취소 | 검색 중지 확인*"
    press "네트워크 검색"; wait_for 60 win "*완료 | 검색 조회 종료 · 발견 5건*"
    json "$(ls -t "$D"/logs/discovery/scan-*.json | head -n1)" '[p["Kind"] for p in d["Printers"]] == ["Shared", "Shared", "Tcp", "Ipp", "Lpr"]'
    result_row 3; press "선택한 프린터 사용"; sleep 1; no_win "대상 프린터 설정"
    result_row 0; press "선택한 프린터 사용"; wait_for 20 win '\\10.77.0.10\*'
    press "설정 저장 후 확인·연결"; connected_line; grep -qF 'printer|\\10.77.0.10\' "$D/state.txt"
    # a log folder that cannot be written: the share lookup fails, the scan's results still stand
    rm -r "$D/logs/discovery"; touch "$D/logs/discovery"; act "같은 네트워크 검색" win "같은 네트워크 프린터 검색"
    press "네트워크 검색"; wait_for 60 win "*일부완료 | 검색 조회 종료 · 발견 3건 · 조회 오류 1건*"
}

check "--self-test" self_test
check "--settings-test" settings_test
check "--revision-test" revision_test
check "--display-test" display_test
check "unsupported argument: error dialog, exit 1" unsupported_argument
check "--ui-smoke writes its PNGs" ui_smoke
check "printer list and queue state" printer_list_and_state
check "hold an empty queue" hold_empty_queue
check "single-job release" single_job_release
check "cancel the selected job" cancel_job
check "hold the queue again" hold_again
check "restore the empty queue" restore_empty_queue
check "save the operator's observation" save_observation
check "open the log folder" open_log_folder
check "details views" details_views
check "refusals before a session" refusals_before_start
check "refusals in a session" refusals_in_session
check "--inspect" inspect
check "--discover-shares" discover_shares
check "--connections-inspect" connections_inspect
check "connect a shared target, then reuse it" connect_shared_target
check "connect a RAW target with an installed driver" connect_raw_target
check "a driver that is not installed" missing_driver
check "an empty share path is refused" empty_share_refused
check "automatic connect at start" auto_connect_at_start
check "--settings" settings_console
check "--network-scan" network_scan
check "network search in the main window" network_search_dialog

echo "$PASS passed, $FAIL failed"
[ $FAIL -eq 0 ]
