#!/usr/bin/env bash
# Starts the local PostgreSQL (installing Debian's package where it is missing), then runs
#   scripts/dev.sh test      all tests
#   scripts/dev.sh example   the example under examples/
set -euo pipefail
cd "$(dirname "$0")/.."

if [ "$(id -u)" = 0 ]; then sudo=(); as_postgres=(runuser -u postgres --); else sudo=(sudo); as_postgres=(sudo -u postgres); fi

if ! command -v pg_lsclusters >/dev/null || [ -z "$(pg_lsclusters -h 2>/dev/null)" ]; then
  "${sudo[@]}" apt-get update
  DEBIAN_FRONTEND=noninteractive "${sudo[@]}" apt-get install -y postgresql
fi

read -r version cluster port status _ < <(pg_lsclusters -h | head -n 1)
if [ "$status" != online ]; then
  # A server that is gone (or only a zombie) leaves its socket lock behind; pg_ctlcluster clears only its pid file.
  lock="/var/run/postgresql/.s.PGSQL.$port.lock"
  if [ -f "$lock" ] && ! grep -qa postgres "/proc/$("${sudo[@]}" head -n 1 "$lock")/cmdline" 2>/dev/null; then "${sudo[@]}" rm -f "$lock"; fi
  "${sudo[@]}" pg_ctlcluster "$version" "$cluster" start
fi

password="${PGPASSWORD:-postgres}"
"${as_postgres[@]}" psql -p "$port" -q -v pw="$password" <<'SQL'
ALTER ROLE postgres PASSWORD :'pw';
SQL
export ConnectionStrings__DbContext="Host=localhost;Port=$port;Username=postgres;Password=$password;Database=postgres"

case "${1:-test}" in
  test) dotnet test tests/Melnolio.Common.Infrastructure.DataBase.Tests --logger "console;verbosity=normal" ;;
  example) dotnet run --project examples/Melnolio.Common.Infrastructure.DataBase.Example ;;
  *) echo "usage: scripts/dev.sh [test|example]" >&2; exit 2 ;;
esac
