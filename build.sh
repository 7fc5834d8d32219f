#!/bin/bash
# Installs what the parts need, builds them all into bin/ and runs the tests under Mono.
# Usage: ./build.sh [install|build|test]   (no argument: all three)
set -e
cd "$(dirname "$0")"
step=${1:-all}
# The azurite account that the tests and the README use.
export AZURITE_ACCOUNTS="calviren:Q2FsdmlSZW4gbG9jYWwgdGVzdCBrZXkgZm9yIGF6dXJpdGUgb25seSwgbm90IGEgc2VjcmV0IQ=="

if [ "$step" = all ] || [ "$step" = install ]; then
  if ! command -v mono >/dev/null || ! command -v R >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete r-base-core xvfb
  fi
  [ -x node_modules/.bin/azurite-blob ] || npm install --no-audit --no-fund
fi

if [ "$step" = all ] || [ "$step" = build ]; then
  dotnet build CalneTix.slnx -nologo -v q
fi

if [ "$step" = all ] || [ "$step" = test ]; then
  store=$(mktemp -d)
  node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$store" --silent --skipApiVersionCheck > "$store.log" 2>&1 &
  azurite=$!
  trap 'kill $azurite 2>/dev/null || true' EXIT
  sleep 3
  runner=$(ls -d ~/.nuget/packages/nunit.consolerunner/3.16.3/tools)/nunit3-console.exe
  set +e
  xvfb-run -a mono "$runner" bin/Tests.dll --noheader --noresult > bin/test.log 2>&1
  rc=$?
  set -e
  sed -n '/Errors, Failures and Warnings/,/Run Settings/p;/Test Run Summary/,$p' bin/test.log
  summary=$(grep -m1 'Test Count:' bin/test.log || true)
  passed=$(echo "$summary" | sed -n 's/.*Passed: \([0-9]*\).*/\1/p')
  failed=$(echo "$summary" | sed -n 's/.*Failed: \([0-9]*\).*/\1/p')
  echo "${passed:-0} passed, ${failed:-0} failed"
  [ $rc -eq 0 ] && [ -n "$passed" ] && [ "${failed:-1}" = 0 ]
fi
