#!/usr/bin/env bash
# Yerel sunucuları başlatır (root gerekir), sonra derleyip tüm testleri çalıştırır.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/sunucular.sh
dotnet test HizliFTP.sln
