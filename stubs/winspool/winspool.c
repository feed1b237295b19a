/*
 * Stand-in do spooler de impressão do Windows (winspool.drv) para rodar no Linux.
 *
 * Tem só as funções que o RawPrinterHelper do ImpressaoService chama. Cada documento RAW
 * (StartDocPrinterA ... EndDocPrinter) vira um arquivo na pasta do spool:
 *
 *     $WINSPOOL_DIR/<nome da impressora>/<instante em ns>-<pid>-<n>.prn
 *
 * (sem WINSPOOL_DIR: $TMPDIR/winspool, ou /tmp/winspool). Os nomes ordenam na ordem dos
 * trabalhos, então quem lê a pasta vê corte, avanço e gaveta na sequência em que foram enviados.
 *
 * .ci/run compila com: gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 * (o nome faz o DllImport("winspool.drv") do .NET achar a biblioteca no Linux).
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    char *pDocName;
    char *pOutputFile;
    char *pDatatype;
} DOC_INFO_1A;

typedef struct {
    char pasta[4096];
    FILE *documento;
} Impressora;

static unsigned long contador = 0;

static int criar_pasta(const char *caminho)
{
    return mkdir(caminho, 0755) == 0 || errno == EEXIST;
}

int OpenPrinterA(const char *nome, void **handle, void *padroes)
{
    (void)padroes;
    if (nome == NULL || nome[0] == '\0' || handle == NULL)
        return 0;

    const char *base = getenv("WINSPOOL_DIR");
    char padrao[4096];
    if (base == NULL || base[0] == '\0') {
        const char *tmp = getenv("TMPDIR");
        snprintf(padrao, sizeof padrao, "%s/winspool", (tmp && tmp[0]) ? tmp : "/tmp");
        base = padrao;
    }
    if (!criar_pasta(base))
        return 0;

    Impressora *imp = calloc(1, sizeof *imp);
    if (imp == NULL)
        return 0;

    /* A impressora é uma subpasta; "/" no nome não pode criar outras pastas. */
    int n = snprintf(imp->pasta, sizeof imp->pasta, "%s/", base);
    for (const char *c = nome; *c && n < (int)sizeof imp->pasta - 1; c++)
        imp->pasta[n++] = (*c == '/') ? '_' : *c;
    imp->pasta[n] = '\0';

    if (!criar_pasta(imp->pasta)) {
        free(imp);
        return 0;
    }
    *handle = imp;
    return 1;
}

int StartDocPrinterA(void *handle, int nivel, DOC_INFO_1A *info)
{
    (void)info;
    Impressora *imp = handle;
    if (imp == NULL || nivel != 1 || imp->documento != NULL)
        return 0;

    struct timespec agora;
    clock_gettime(CLOCK_REALTIME, &agora);
    char arquivo[4200];
    snprintf(arquivo, sizeof arquivo, "%s/%010lld%09ld-%d-%04lu.prn", imp->pasta,
             (long long)agora.tv_sec, agora.tv_nsec, (int)getpid(), __atomic_add_fetch(&contador, 1, __ATOMIC_SEQ_CST) % 10000);

    imp->documento = fopen(arquivo, "wb");
    return imp->documento != NULL ? 1 : 0;
}

int StartPagePrinter(void *handle)
{
    Impressora *imp = handle;
    return imp != NULL && imp->documento != NULL;
}

int WritePrinter(void *handle, const void *bytes, int quantidade, int *escritos)
{
    Impressora *imp = handle;
    if (escritos)
        *escritos = 0;
    if (imp == NULL || imp->documento == NULL || quantidade < 0)
        return 0;

    size_t gravados = fwrite(bytes, 1, (size_t)quantidade, imp->documento);
    if (escritos)
        *escritos = (int)gravados;
    return gravados == (size_t)quantidade;
}

int EndPagePrinter(void *handle)
{
    Impressora *imp = handle;
    return imp != NULL && imp->documento != NULL;
}

int EndDocPrinter(void *handle)
{
    Impressora *imp = handle;
    if (imp == NULL || imp->documento == NULL)
        return 0;
    int ok = fclose(imp->documento) == 0;
    imp->documento = NULL;
    return ok;
}

int ClosePrinter(void *handle)
{
    Impressora *imp = handle;
    if (imp == NULL)
        return 0;
    if (imp->documento != NULL)
        fclose(imp->documento);
    free(imp);
    return 1;
}
