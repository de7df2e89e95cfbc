#!/usr/bin/env bash
# Builds and starts the program from the folder of its Config.ini.
set -e
cd "$(dirname "$0")"
dotnet build Backend.slnx
cd src/ConsoleApplication1
exec dotnet run --no-build
