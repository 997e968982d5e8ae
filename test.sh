#!/bin/bash
# Restores, builds and runs every test project; exits non-zero on any failure and ends with one line
# "N passed, N failed" over all projects. First installs what a bare machine lacks: Mono (002 is net48 and
# runs on it, certmgr included) and Xvfb (002's tests show forms).
cd "$(dirname "$0")" || exit 1
if ! command -v certmgr > /dev/null || ! command -v xvfb-run > /dev/null; then
	apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb || exit 1
fi
export PATH="$PWD/stubs:$PATH"
passed=0 failed=0 status=0

# run COMMAND...: runs a build or `dotnet test` and adds its counts to the totals
run()
{
	local log counts
	log=$(mktemp)
	"$@" 2>&1 | tee "$log"
	[ "${PIPESTATUS[0]}" = 0 ] || status=1
	counts=($(awk '/Failed: +[0-9]+, Passed: +[0-9]+/ { gsub(/,/, ""); for (i = 1; i < NF; i++) { if ($i == "Failed:") f += $(i + 1); if ($i == "Passed:") p += $(i + 1) } } END { print p + 0, f + 0 }' "$log"))
	passed=$((passed + counts[0])) failed=$((failed + counts[1]))
	rm -f "$log"
}

run dotnet build 002_CodeksServiceManager/example
run xvfb-run -a dotnet test 002_CodeksServiceManager/tests
run dotnet build 001_PelmeRiaControllers/example
run dotnet test 001_PelmeRiaControllers/tests

echo "$passed passed, $failed failed"
exit $status
