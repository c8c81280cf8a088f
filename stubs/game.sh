#!/bin/sh
# Stand-in for the game that the launcher starts: it only says that it started.
echo "Game started in $(pwd), data version $(cat data/version.txt 2>/dev/null)"
