#!/usr/bin/env bash
# Builds, starts the SQL Server stand-in on the port of Config.ini, then the program from the folder of its Config.ini.
set -e
cd "$(dirname "$0")"
dotnet build Backend.slnx
port=$(sed -n 's/.*Data Source=[^,;]*,\([0-9]*\).*/\1/p' src/ConsoleApplication1/Config.ini)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$port" src/ConsoleApplication1/Backend.db src/Class/Schema.sql stubs/SqlServer/SampleData.sql &
trap 'kill $!' EXIT
cd src/ConsoleApplication1
dotnet run --no-build
