#!/bin/sh
# Sample app of the stand-in server: records each start beside itself.
echo "started $*" >> "$(dirname "$0")/launched.txt"
