#!/usr/bin/env bash
# Stand-in for weldaVoStayExec.exe, the Work agent helper that an install stops and then starts
# again: it records each start as a line in weldaVoStayExec.log beside itself, and exits.
echo "started $(date -u +%FT%TZ)" >> "$(dirname "$0")/weldaVoStayExec.log"
