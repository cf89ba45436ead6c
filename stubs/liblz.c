/*
 * Substituto (stub) de liblz.dll para rodar sob o Mono no Linux: a DLL original não está disponível.
 * O Mono procura DllImport("liblz.dll") em liblz.so ao lado do assembly.
 * LZ_Uncompress entrega o trabalho à liblzf do Debian: o conteúdo de uma imagem compactada é um bloco LZF.
 */
#include <liblzf/lzf.h>

/* Expande insize bytes de bufin em bufout (5120 bytes, o tamanho dado pelos chamadores)
   e retorna o tamanho expandido, ou 0 em caso de erro */
int LZ_Uncompress(const unsigned char *bufin, unsigned char *bufout, int insize)
{
    if (insize <= 0) return 0;
    return (int)lzf_decompress(bufin, (unsigned int)insize, bufout, 5120);
}
