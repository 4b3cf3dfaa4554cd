#!/bin/sh
# Builds the stand-ins and lays them in folder $1, beside AGKPal.exe
set -e
stubs=$(dirname "$0")
for name in kernel32 winmm msvfw32
do
	gcc -shared -fPIC -o "$1/lib$name.so" "$stubs/$name.c"
done
cp "$stubs/AGKPal.exe.config" "$1/"
cp "$stubs/VirtualDubMod.sh" "$1/AGKPal.bak.exe"
chmod +x "$1/AGKPal.bak.exe"
