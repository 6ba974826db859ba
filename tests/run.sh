#!/usr/bin/env bash
# Builds, then runs each test class in a test host of its own: a window's unfinished work from one
# class's tests cannot then act while another class's test pumps messages.
set -u
cd "$(dirname "$0")/.."
dotnet build CoreTuning.sln || exit 1
status=0
for class in $(grep -ho "public class [A-Za-z]*Tests" tests/CoreTuning.Tests/*.cs | awk '{print $3}' | sort); do
	dotnet test tests/CoreTuning.Tests --no-build --filter "FullyQualifiedName~CoreTuning.Tests.$class" || status=1
done
exit $status
