#!/usr/bin/env bash
# Stops what scripts/start.sh started (PostgreSQL stays up).
INSTANCE=start
source "$(dirname "$0")/lib.sh"
stop_program
stop_stubs
