/*
 * Substituto (stub) da API do Windows kernel32 para rodar sob o Mono no Linux.
 * O Mono procura DllImport("kernel32") em libkernel32.so ao lado do assembly.
 * Implementa apenas GetPrivateProfileString, a única função chamada pelo programa
 * (leitura do arquivo GarreNix.ini).
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Remove os espaços do início e do fim da string */
static char *apara(char *s)
{
    char *fim;
    while (isspace((unsigned char)*s)) s++;
    fim = s + strlen(s);
    while (fim > s && isspace((unsigned char)fim[-1])) *--fim = '\0';
    return s;
}

/* Copia no máximo tamanho-1 caracteres terminados em NUL e retorna a quantidade copiada */
static int copia(char *destino, const char *origem, int tamanho)
{
    int n;
    if (destino == NULL || tamanho <= 0) return 0;
    n = (int)strlen(origem);
    if (n > tamanho - 1) n = tamanho - 1;
    memcpy(destino, origem, n);
    destino[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *secao, const char *chave, const char *padrao,
                            char *retorno, int tamanho, const char *arquivo)
{
    char linha[1024];
    int na_secao = 0;
    FILE *fp = arquivo ? fopen(arquivo, "r") : NULL;

    if (fp != NULL)
    {
        while (fgets(linha, sizeof(linha), fp) != NULL)
        {
            char *s = apara(linha);
            char *igual;
            if (*s == '[')
            {
                char *fecha = strchr(s, ']');
                if (fecha != NULL) *fecha = '\0';
                na_secao = strcasecmp(apara(s + 1), secao) == 0;
            }
            else if (na_secao && (igual = strchr(s, '=')) != NULL)
            {
                *igual = '\0';
                if (strcasecmp(apara(s), chave) == 0)
                {
                    fclose(fp);
                    return copia(retorno, apara(igual + 1), tamanho);
                }
            }
        }
        fclose(fp);
    }
    return copia(retorno, padrao ? padrao : "", tamanho);
}
