#!/usr/bin/env bash
# Starts the stand-in for Microsoft's identity platform on loopback, then the example host against
# it; any arguments (such as --login_hint grace@tailspin.example) go to the example.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MicrosoftSignIn.slnx -nologo -v q
dotnet stubs/MicrosoftIdentity/bin/Debug/net10.0/MicrosoftIdentity.dll http://127.0.0.1:5380 </dev/null &
standin=$!
trap 'kill $standin' EXIT
until curl -s -o /dev/null http://127.0.0.1:5380/common/discovery/v2.0/keys; do sleep 0.2; done
dotnet example/bin/Debug/net10.0/Example.dll --authority http://127.0.0.1:5380/ "$@"
