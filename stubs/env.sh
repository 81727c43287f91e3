#!/usr/bin/env bash
# Sets the environment that tries and tests run in, then runs its arguments: the culture the
# code and its SQL read (en_GB: dates day first, '.' decimals), and the standard proxy settings
# that point the code's fixed outside URLs at the stand-in in stubs/services.py.
export LANG=en_GB.UTF-8
export http_proxy=http://127.0.0.1:8881
export https_proxy=http://127.0.0.1:8881
export no_proxy=127.0.0.1,localhost
exec "$@"
