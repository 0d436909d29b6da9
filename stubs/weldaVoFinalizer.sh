#!/usr/bin/env bash
# Stand-in for weldaVoFinalizer.exe, the Work agent's notifier that WorkAgentNotifier starts with
#   /iwa iwa://autoupdate/response/... /usersessionid N
# It records each notification it is given as one line in weldaVoFinalizer.log beside itself.
echo "$*" >> "$(dirname "$0")/weldaVoFinalizer.log"
