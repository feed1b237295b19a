#!/usr/bin/env bash
# Stand-in da retaguarda (API do ERP) para testes: inicia o servidor em https://127.0.0.1:443.
# Gera (uma vez) o certificado autoassinado em cert/, mapeia os três nomes de host para 127.0.0.1 em
# /etc/hosts, compila o projeto, sobe o servidor em segundo plano (backoffice.pid / backoffice.log) e
# espera ele responder. Mensagens vão para stderr; a única linha em stdout é
#   export SSL_CERT_FILE=<caminho absoluto de cert/cert.pem>
# então use:  eval "$(bash stubs/BackOffice/iniciar.sh)"
# Variáveis opcionais: BACKOFFICE_SEED (seed JSON próprio; padrão: seed.json ao lado deste script).
# Usuários do seed padrão: RPO 1001 maria/1234 (id 7) e joao/4321 (id 8); RPO 2002 ana/5678 (id 3).
# Pare com parar.sh. Precisa rodar como root (porta 443 e /etc/hosts).
set -euo pipefail

DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
CERT="$DIR/cert/cert.pem"
CHAVE="$DIR/cert/key.pem"
PIDFILE="$DIR/backoffice.pid"
LOG="$DIR/backoffice.log"
DLL="$DIR/bin/Release/net10.0/BackOffice.dll"
HOSTS=(pdv-api.example api.pdv.example sync.loja-pdv.example)
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1

msg() { echo "[retaguarda] $*" >&2; }

# Processo do pid file ainda vivo e sendo este servidor?
rodando() {
    [[ -f "$PIDFILE" ]] || return 1
    local pid; pid="$(cat "$PIDFILE")"
    [[ -n "$pid" ]] && kill -0 "$pid" 2>/dev/null && tr '\0' ' ' < "/proc/$pid/cmdline" 2>/dev/null | grep -q "BackOffice.dll"
}

# 1. Certificado autoassinado com os três nomes e o IP 127.0.0.1.
if [[ ! -s "$CERT" || ! -s "$CHAVE" ]]; then
    msg "gerando certificado em $DIR/cert/"
    mkdir -p "$DIR/cert"
    SAN="subjectAltName=IP:127.0.0.1"
    for h in "${HOSTS[@]}"; do SAN="$SAN,DNS:$h"; done
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
        -subj "/CN=${HOSTS[0]}" -addext "$SAN" -addext "extendedKeyUsage=serverAuth" \
        -keyout "$CHAVE" -out "$CERT" 2>/dev/null
fi

# 2. Nomes de host -> 127.0.0.1 (só acrescenta os que faltam).
for h in "${HOSTS[@]}"; do
    if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]([^#]*[[:space:]])?${h//./\\.}([[:space:]]|$)" /etc/hosts; then
        msg "acrescentando '127.0.0.1 $h' a /etc/hosts"
        echo "127.0.0.1 $h" >> /etc/hosts
    fi
done

# 3. Compila e sobe, se ainda não estiver rodando.
if rodando; then
    msg "já está rodando (pid $(cat "$PIDFILE"))"
else
    rm -f "$PIDFILE"
    msg "compilando"
    if ! SAIDA="$(dotnet build "$DIR/BackOffice.csproj" -c Release -nologo -v q 2>&1)"; then
        echo "$SAIDA" >&2
        msg "falha na compilação"
        exit 1
    fi
    msg "iniciando (log: $LOG)"
    (cd "$DIR" && exec nohup dotnet "$DLL" >"$LOG" 2>&1 </dev/null) &
    echo $! > "$PIDFILE"
fi

# 4. Espera responder (até 60 s); qualquer status HTTP serve.
for _ in $(seq 1 120); do
    CODIGO="$(curl -s -o /dev/null -w '%{http_code}' --max-time 2 --cacert "$CERT" "https://${HOSTS[0]}/_teste/estado" 2>/dev/null || true)"
    if [[ -n "$CODIGO" && "$CODIGO" != "000" ]]; then
        msg "pronto em https://127.0.0.1:443 (${HOSTS[*]})"
        echo "export SSL_CERT_FILE=$CERT"
        exit 0
    fi
    if ! rodando; then
        msg "o servidor terminou ao iniciar; fim do log:"
        tail -n 20 "$LOG" >&2 || true
        rm -f "$PIDFILE"
        exit 1
    fi
    sleep 0.5
done
msg "o servidor não respondeu em 60 s; veja $LOG"
exit 1
