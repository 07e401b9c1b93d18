#!/bin/sh
# Sample launcher package of the stand-in server: records each start beside itself.
echo "started $*" >> "$(dirname "$0")/launched.txt"
