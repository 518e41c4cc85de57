#!/usr/bin/env bash
# Builds the SDK and its tests, starts the servers they need (servers.sh), runs the tests under
# Mono with xunit's console runner, stops the servers and prints "tests: N passed, N failed, N skipped".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/MailCarrier.Tests -nologo -v q || exit 1
trap 'bash servers.sh stop' EXIT
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
for attempt in 1 2; do
	bash servers.sh start || exit 1
	MONO_IOMAP=all mono "$runner" tests/MailCarrier.Tests/bin/Debug/net48/MailCarrier.Tests.dll "$@" | tee "$out"
	rc=${PIPESTATUS[0]}
	# A crash of the Mono runtime itself (killed by a signal) runs once more, on fresh servers.
	[ "$rc" -le 128 ] && break
	echo "mono ended with $rc; running the tests again" >&2
done
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$out" |
	while read -r total errors failed skipped; do
		echo "tests: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
	done
rm -f "$out"
exit "$rc"
