#!/usr/bin/env python3
"""Substituto (stub) da leitora serial de DataMatrix ("leitora PE"), que não existe nesta máquina.

Cria um pseudo-terminal e o liga como COM1 (ou a porta de --porta) na pasta de trabalho, onde o
SerialPort do Mono abre a porta escolhida. Lê os arquivos dados, divide seus bytes em imagens de até
1000 bytes e envia cada imagem como um quadro (cabeçalho de 16 bytes assinado 'P','E' + dados) a cada
Enter na entrada padrão. Com --compacta os dados de cada imagem vão compactados com a liblzf.
Depois da última imagem a porta fica ligada até o fim da entrada (Ctrl+D), como uma leitora que fica em silêncio.
Uso: python3 stubs/leitora.py [--porta COMn] [--data AAAAMMDD_hhmmss] [--compacta] arquivo...
"""
import argparse
import ctypes
import datetime
import os
import pty
import sys
import tty

TAM_IMAGEM = 1000


def compacta(dados):
    """Compacta com lzf_compress; devolve None quando o resultado não fica menor."""
    lzf = ctypes.CDLL("liblzf.so.1")
    saida = ctypes.create_string_buffer(len(dados))
    n = lzf.lzf_compress(dados, len(dados), saida, len(dados) - 1)
    return saida.raw[:n] if n > 0 else None


def quadro(momento, indice, ultima, dados, compactar):
    carga = compacta(dados) if compactar else None
    flags = 0 if ultima else 0x80
    if carga is None:
        carga = dados
    else:
        flags |= 0x40
    cab = bytes([momento.day, momento.month, momento.year & 0xFF, momento.year >> 8,
                 momento.hour, momento.minute, momento.second,
                 indice & 0xFF, indice >> 8, flags,
                 len(dados) & 0xFF, len(dados) >> 8, len(carga) & 0xFF, len(carga) >> 8]) + b"PE"
    return cab + carga


def main():
    ap = argparse.ArgumentParser(description="Substituto da leitora serial de DataMatrix")
    ap.add_argument("--porta", default="COM1")
    ap.add_argument("--data", help="data e hora da leitura, AAAAMMDD_hhmmss (padrão: agora)")
    ap.add_argument("--compacta", action="store_true")
    ap.add_argument("arquivos", nargs="+")
    args = ap.parse_args()

    momento = datetime.datetime.strptime(args.data, "%Y%m%d_%H%M%S") if args.data else datetime.datetime.now()
    conteudo = b"".join(open(a, "rb").read() for a in args.arquivos)
    imagens = [conteudo[i:i + TAM_IMAGEM] for i in range(0, len(conteudo), TAM_IMAGEM)]

    mestre, escravo = pty.openpty()
    tty.setraw(escravo)
    if os.path.lexists(args.porta):
        os.remove(args.porta)
    os.symlink(os.ttyname(escravo), args.porta)
    print("%s -> %s; %d imagem(ns). Enter envia a próxima." % (args.porta, os.ttyname(escravo), len(imagens)))
    try:
        for n, dados in enumerate(imagens, 1):
            if not sys.stdin.readline():
                break
            os.write(mestre, quadro(momento, n, n == len(imagens), dados, args.compacta))
            print("imagem %d de %d enviada" % (n, len(imagens)))
        print("Todas as imagens enviadas. Ctrl+D encerra.")
        while sys.stdin.readline():
            pass
    finally:
        os.remove(args.porta)


if __name__ == "__main__":
    main()
