"""Stand-in da balança série: o lado de dentro do pseudo-terminal que start.sh abre com socat.

Lê os pedidos de SerialScale na entrada e responde na saída com o peso que o ficheiro
$SCALE_WEIGHT_FILE tem nesse momento ("1.234", ou "1.234 oscila" para um peso ainda instável).
Sem ficheiro ou vazio, a balança não responde. Pedidos: "SI" (MT-SICS: Kern, Mettler Toledo),
ENQ (Dibal, Epelsa) e "W" (outra marca). Entre pedidos, como as balanças de saída contínua, manda
o peso uma vez por segundo na forma de "W" (é o que "Ouvir a balança" ouve).
"""
import os
import select
import sys

ENQ = 0x05


def weight():
    try:
        words = open(os.environ["SCALE_WEIGHT_FILE"]).read().split()
    except FileNotFoundError:
        return None
    return (float(words[0]), len(words) < 2 or words[1] != "oscila") if words else None


def answer(request):
    reading = weight()
    if reading is None:
        return b""
    kilograms, stable = reading
    if request == "SI":
        return f"S {'S' if stable else 'D'} {kilograms:10.3f} kg\r\n".encode()
    if request == "ENQ":
        return b"\x02" + f"{'S' if stable else 'U'}{kilograms:06.3f}".encode() + b"\x03"
    if request == "W":
        return f"{'ST' if stable else 'US'},GS,{kilograms:+010.3f}kg\r\n".encode()
    return b""


line = b""
while True:
    if not select.select([0], [], [], 1.0)[0]:
        os.write(1, answer("W"))
        continue
    chunk = os.read(0, 256)
    if not chunk:
        break
    for value in chunk:
        if value == ENQ:
            reply = answer("ENQ")
        elif value in b"\r\n":
            reply, line = answer(line.decode(errors="replace").strip()), b""
        else:
            line += bytes([value])
            continue
        if reply:
            os.write(1, reply)
            print(f"pedido respondido: {reply!r}", file=sys.stderr)
