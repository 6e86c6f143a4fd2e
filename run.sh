#!/usr/bin/env bash
# Builds the library, the stand-ins, the tests and the example, then runs one of:
#   ./run.sh test                    the tests (the default)
#   ./run.sh simulator [network]     the dongle stand-in; prints the port to give Initialize
#   ./run.sh example [network]       the example program against the dongle stand-in
set -euo pipefail
cd "$(dirname "$0")"

mkdir -p build
gcc -shared -fPIC -O2 -o build/ptyshim.so stubs/ptyshim.c -ldl
dotnet build ZigbeeIoLib.slnx -nologo -v q -clp:ErrorsOnly

# Mono's serial port cannot open a pseudo-terminal without the shim (see README).
export LD_PRELOAD="$PWD/build/ptyshim.so"
simulator=stubs/DongleSimulator/bin/Debug/net48/DongleSimulator.exe
case "${1:-test}" in
    test)
        dotnet test tests/ZigbeeIoLib.Tests --no-build -nologo ;;
    simulator)
        exec mono "$simulator" "${@:2}" ;;
    example)
        exec mono "$simulator" "${@:2}" -- mono examples/bin/Debug/net48/Example.exe ;;
    *)
        echo "usage: $0 [test | simulator [network] | example [network]]" >&2; exit 2 ;;
esac
