#!/usr/bin/env bash
# Stand-in da retaguarda (API do ERP) para testes: para o servidor iniciado por iniciar.sh (pelo pid
# de backoffice.pid). Não faz nada, em silêncio, se ele não estiver rodando.
set -euo pipefail

DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PIDFILE="$DIR/backoffice.pid"

[[ -f "$PIDFILE" ]] || exit 0
PID="$(cat "$PIDFILE")"
rm -f "$PIDFILE"
# Só encerra se o pid ainda for este servidor (o número pode ter sido reaproveitado).
if [[ -n "$PID" ]] && kill -0 "$PID" 2>/dev/null && tr '\0' ' ' < "/proc/$PID/cmdline" 2>/dev/null | grep -q "BackOffice.dll"; then
    kill "$PID" 2>/dev/null || true
    for _ in $(seq 1 50); do
        kill -0 "$PID" 2>/dev/null || exit 0
        sleep 0.2
    done
    kill -9 "$PID" 2>/dev/null || true
fi
exit 0
