#!/usr/bin/env bash
# Arranca o programa com todos os substitutos de stubs/: o spooler do Windows (winspool) e as suas filas
# de documentos (cups), o servidor Rallanex (rallanex) e a balança e o visor nas portas série (serial).
# Sem ecrã, corre em xvfb-run.
# Os argumentos passam ao programa (--page activity, --pair 123456, ...).
# RUN_DIR guarda o perfil, as impressoras, o spool, os documentos impressos e as portas; RALLANEX_PORT é
# a porta do servidor.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN_DIR:-/tmp/pilar-run}
port=${RALLANEX_PORT:-5080}
mkdir -p "$run/spool"

export XDG_CONFIG_HOME=$run/config
export LD_LIBRARY_PATH=$root/stubs/winspool/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export WINSPOOL_PRINTERS=$run/impressoras.txt WINSPOOL_SPOOL=$run/spool SERIAL_STUB_DIR=$run/serial
export CUPS_SERVER=$run/cups/cups.sock

# Os nomes servem também de filas do CUPS, que não aceitam espaços.
[ -f "$WINSPOOL_PRINTERS" ] || cat > "$WINSPOOL_PRINTERS" <<PRINTERS
Microsoft_Print_to_PDF|PORTPROMPT:|Microsoft Print To PDF|0|0|0
EPSON_TM-T20|USB001|EPSON TM-T20 ReceiptE4|0|0|0
HP_LaserJet|IP_127.0.0.1|HP Universal|0|0x10|1
PRINTERS

# As portas série dos substitutos não aparecem na descoberta: o perfil novo já as traz.
profile="$XDG_CONFIG_HOME/Pilar Dispositivos/perfil.json"
if [ ! -f "$profile" ]; then
    mkdir -p "$(dirname "$profile")"
    printf '{ "scalePort": "%s", "scaleBrand": "Kern", "displayPort": "%s" }\n' "$run/serial/scale" "$run/serial/display" > "$profile"
fi

make -s -C "$root/stubs/winspool"
dotnet build -v q "$root/stubs/rallanex"
dotnet build -v q "$root/src/Rallanex.Devices.App"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
"$root/stubs/serial/start.sh" 1.250 &
pids+=($!)
"$root/stubs/cups/start.sh" "$run/cups" "$WINSPOOL_PRINTERS" "$run/impressos" &
pids+=($!)
dotnet "$root/stubs/rallanex/bin/Debug/net10.0/RallanexStandIn.dll" --port "$port" \
    --code "123456=Caixa 1|Loja Centro|Empresa Lda" \
    --code "654321=Caixa 1|Loja Centro|Empresa Lda" \
    --code "111111=Caixa 2|Loja Norte|Empresa Lda" > "$run/rallanex.log" &
pids+=($!)

app=(dotnet run --no-build --project "$root/src/Rallanex.Devices.App" -- --rallanex "http://127.0.0.1:$port" "$@")
if [ -n "${DISPLAY:-}" ]; then "${app[@]}"; else xvfb-run -a "${app[@]}"; fi
