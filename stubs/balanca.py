#!/usr/bin/env python3
"""Stand-in de uma balança serial para os testes do PDV.

Abre um pseudo-terminal, escreve o caminho do lado "porta" (ex.: /dev/pts/5) na primeira linha da
saída e fica respondendo como uma balança: a cada ENQ (0x05) recebido devolve um quadro
STX + peso em kg com 3 casas e 7 caracteres (ex.: 001.250) + ETX, que serve aos protocolos
Toledo (P05), Padrão 1 e Elgin/Micheletti de 6 dígitos do BalancaService.

  --peso 1.250        peso devolvido, em kg
  --resposta peso     responde com o quadro do peso (padrão)
  --resposta nada     recebe o ENQ e não responde
  --resposta texto    responde um quadro sem número

Roda até ser encerrado.
"""
import argparse
import os
import tty

parser = argparse.ArgumentParser(description="Balança serial simulada num pseudo-terminal.")
parser.add_argument("--peso", type=float, default=1.25)
parser.add_argument("--resposta", choices=["peso", "nada", "texto"], default="peso")
args = parser.parse_args()

mestre, porta = os.openpty()
# Modo cru: o ENQ e os bytes do quadro passam sem o tratamento de terminal.
tty.setraw(porta)
print(os.ttyname(porta), flush=True)

while True:
    recebido = os.read(mestre, 64)
    if b"\x05" not in recebido or args.resposta == "nada":
        continue
    if args.resposta == "peso":
        quadro = f"{args.peso:07.3f}".encode("ascii")
    else:
        quadro = b"ERRO BALANCA"
    os.write(mestre, b"\x02" + quadro + b"\x03")
