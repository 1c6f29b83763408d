#!/usr/bin/env bash
# Substituto das filas de documentos do spooler do Windows para o WindowsDocumentPrinter: no Linux o
# System.Drawing (libgdiplus) imprime por CUPS, e aqui corre um cupsd privado (pacote Debian cups)
# com uma fila por impressora do ficheiro de impressoras do substituto do winspool, cada uma ligada
# ao backend pasta, que guarda cada documento recebido num ficheiro.
# Uso: start.sh PASTA FICHEIRO_DE_IMPRESSORAS PASTA_DOS_DOCUMENTOS; fica a correr até ser terminado.
# O programa chega ao cupsd com CUPS_SERVER=PASTA/cups.sock.
set -euo pipefail

here=$(cd "$(dirname "$0")" && pwd)
dir=$1 printers=$2 documents=$3
mkdir -p "$dir/bin/backend" "$dir/cache" "$dir/state" "$dir/spool" "$dir/tmp" "$documents"
rm -f "$dir/cups.sock" "$dir/printers.conf"
# O cupsd corre como root os backends só de dono e não deixa correr os que outros podem alterar.
install -m 700 "$here/pasta" "$dir/bin/backend/pasta"
# Os outros programas do cupsd (cups-exec, que arranca o backend, e os filtros) são os do Debian.
ln -sfn /usr/lib/cups/daemon "$dir/bin/daemon"
ln -sfn /usr/lib/cups/filter "$dir/bin/filter"

cat > "$dir/cups-files.conf" <<CONF
ServerRoot $dir
ServerBin $dir/bin
CacheDir $dir/cache
StateDir $dir/state
RequestRoot $dir/spool
TempDir $dir/tmp
AccessLog $dir/access_log
ErrorLog $dir/error_log
PageLog $dir/page_log
SystemGroup root
CONF
cat > "$dir/cupsd.conf" <<CONF
Listen $dir/cups.sock
Browsing No
WebInterface No
<Location />
  Order allow,deny
  Allow all
</Location>
<Policy default>
  <Limit All>
    Order deny,allow
  </Limit>
</Policy>
CONF

cupsd -f -c "$dir/cupsd.conf" -s "$dir/cups-files.conf" &
pid=$!
trap 'kill "$pid" 2>/dev/null' EXIT
trap 'exit 0' INT TERM
for _ in $(seq 50); do
    [ -S "$dir/cups.sock" ] && break
    sleep 0.1
done

# Uma fila por linha do ficheiro de impressoras (o nome é o primeiro campo; sem espaços no CUPS).
while IFS='|' read -r name _; do
    case $name in ''|'#'*) continue ;; esac
    lpadmin -h "$dir/cups.sock" -p "$name" -E -v "pasta:$documents" || continue
done < "$printers"

echo "cupsd: CUPS_SERVER=$dir/cups.sock (os documentos ficam em $documents)"
wait
