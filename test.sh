#!/bin/sh
# Builds TurbineLabeler and runs its tests on a Debian machine: installs what is missing, starts
# the printer stand-in (CUPS with the LabelPrinter queue on cups-pdf) and the Turbine API
# stand-in on 127.0.0.1:5080, then runs dotnet test.
set -e
cd "$(dirname "$0")"

missing=""
for package in mono-devel libgdiplus cups printer-driver-cups-pdf; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

lpstat -r | grep -q "scheduler is running" || cupsd
until lpstat -r | grep -q "scheduler is running"; do sleep 1; done
lpstat -p LabelPrinter >/dev/null 2>&1 || lpadmin -p LabelPrinter -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd

dotnet build stubs/TurbineApi -v q -nologo
dotnet stubs/TurbineApi/bin/Debug/net10.0/TurbineApi.dll --urls http://127.0.0.1:5080 >/dev/null &
api=$!
trap 'kill $api' EXIT
until curl -s -o /dev/null http://127.0.0.1:5080/; do kill -0 $api; sleep 1; done

dotnet test tests/TurbineLabeler.Tests
