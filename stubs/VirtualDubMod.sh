#!/bin/sh
# Stand-in for VirtualDubMod (laid beside AGKPal.exe as AGKPal.bak.exe): encodes nothing,
# prints its arguments and the SetCompData line of the script given with /s, exits 0.
for arg in "$@"
do
	echo "$arg"
	case "$arg" in
	/s*) grep SetCompData "${arg#/s}" ;;
	esac
done
