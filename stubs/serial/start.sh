#!/usr/bin/env bash
# Stand-in da balança e do visor de cliente nas portas série (o que SerialScale e
# SerialCustomerDisplay abrem), em pseudo-terminais feitos com socat:
#   $SERIAL_STUB_DIR/scale   - a balança: scale.py responde a cada pedido de peso com o peso
#                              que está em $SCALE_WEIGHT_FILE nesse momento, e manda-o sozinha a cada segundo;
#   $SERIAL_STUB_DIR/display - o visor: tudo o que chega acrescenta-se a $DISPLAY_OUTPUT_FILE.
# Uso: start.sh [peso inicial em kg]; fica a correr até ser terminado.
set -euo pipefail

here=$(cd "$(dirname "$0")" && pwd)
dir=${SERIAL_STUB_DIR:-/tmp/rallanex-serial}
export SCALE_WEIGHT_FILE=${SCALE_WEIGHT_FILE:-$dir/peso}
display_file=${DISPLAY_OUTPUT_FILE:-$dir/visor.bin}

mkdir -p "$dir"
rm -f "$dir/scale" "$dir/display"
if [ $# -gt 0 ]; then
    echo "$1" > "$SCALE_WEIGHT_FILE"
fi

pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
trap 'exit 0' INT TERM

socat PTY,link="$dir/scale",raw,echo=0 EXEC:"python3 $here/scale.py" &
pids+=($!)
socat -u PTY,link="$dir/display",raw,echo=0 OPEN:"$display_file",creat,append &
pids+=($!)

for _ in $(seq 50); do
    [ -L "$dir/scale" ] && [ -L "$dir/display" ] && break
    sleep 0.1
done

echo "balança: $dir/scale (peso em $SCALE_WEIGHT_FILE)"
echo "visor: $dir/display (o que recebe fica em $display_file)"
wait
