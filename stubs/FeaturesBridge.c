/* Stand-in for the host application's native FeaturesBridge.DLL, which can't be had here.
 * It exports only the functions that QBNativeBridge calls and answers them from the company
 * file named by COMPANY_FILE (one record a line, README.md lists them), read again whenever
 * COMPANY_FILE names another file. What it writes goes to the host log: the file named by
 * HOST_LOG, standard error when it is unset. stubs/ManagedCommon.csproj builds it with gcc. */
#include <iconv.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_RECORDS 256
#define NAME_SIZE 256

typedef struct { long recNum; char name[NAME_SIZE]; } Vendor;
typedef struct { long recNum; int type; char name[NAME_SIZE], description[NAME_SIZE]; } Account;
typedef struct { long recNum, vendor; char date[16]; int status, cap, locked; } Bill;
typedef struct { long bill; int targetType; long item; double amount; } Line;
typedef struct { long recNum, account; double price; char name[NAME_SIZE]; } Item;

static struct {
    int loaded;
    char path[4096];
    Vendor vendors[MAX_RECORDS];
    Account accounts[MAX_RECORDS];
    Bill bills[MAX_RECORDS];
    Line lines[MAX_RECORDS];
    Item items[MAX_RECORDS];
    int vendorCount, accountCount, billCount, lineCount, itemCount;
    char currency[16];
    int multicurrency, hasWindow, windowWidth, windowHeight;
    char *version, *facts, *loan;
    long preferredAccount, currentBill;
} company;

/* Reads the company file when COMPANY_FILE names another file than the one read last. */
static void load(void)
{
    const char *path = getenv("COMPANY_FILE");
    char line[4096];
    FILE *file;
    if (path == NULL)
        path = "";
    if (company.loaded && strcmp(path, company.path) == 0)
        return;
    free(company.version);
    free(company.facts);
    free(company.loan);
    memset(&company, 0, sizeof company);
    company.loaded = 1;
    snprintf(company.path, sizeof company.path, "%s", path);
    company.preferredAccount = company.currentBill = -1;
    if ((file = fopen(path, "r")) == NULL)
        return;
    while (fgets(line, sizeof line, file) != NULL) {
        char *rest;
        int n = 0;
        line[strcspn(line, "\r\n")] = '\0';
        rest = strchr(line, ' ');
        if (rest == NULL)
            continue;
        *rest++ = '\0';
        if (strcmp(line, "vendor") == 0 && company.vendorCount < MAX_RECORDS) {
            Vendor *v = &company.vendors[company.vendorCount];
            if (sscanf(rest, "%ld %n", &v->recNum, &n) == 1) {
                snprintf(v->name, NAME_SIZE, "%s", rest + n);
                company.vendorCount++;
            }
        } else if (strcmp(line, "account") == 0 && company.accountCount < MAX_RECORDS) {
            Account *a = &company.accounts[company.accountCount];
            if (sscanf(rest, "%ld %d %n", &a->recNum, &a->type, &n) == 2) {
                snprintf(a->name, NAME_SIZE, "%s", rest + n);
                company.accountCount++;
            }
        } else if (strcmp(line, "bill") == 0 && company.billCount < MAX_RECORDS) {
            Bill *b = &company.bills[company.billCount];
            if (sscanf(rest, "%ld %ld %15s %d %d", &b->recNum, &b->vendor, b->date, &b->status, &b->cap) == 5)
                company.billCount++;
        } else if (strcmp(line, "line") == 0 && company.lineCount < MAX_RECORDS) {
            Line *l = &company.lines[company.lineCount];
            if (sscanf(rest, "%ld %d %ld %lf", &l->bill, &l->targetType, &l->item, &l->amount) == 4)
                company.lineCount++;
        } else if (strcmp(line, "item") == 0 && company.itemCount < MAX_RECORDS) {
            Item *i = &company.items[company.itemCount];
            if (sscanf(rest, "%ld %ld %lf %n", &i->recNum, &i->account, &i->price, &n) == 3) {
                snprintf(i->name, NAME_SIZE, "%s", rest + n);
                company.itemCount++;
            }
        } else if (strcmp(line, "currency") == 0) {
            sscanf(rest, "%15s", company.currency);
        } else if (strcmp(line, "multicurrency") == 0) {
            sscanf(rest, "%d", &company.multicurrency);
        } else if (strcmp(line, "window") == 0) {
            company.hasWindow = sscanf(rest, "%d %d", &company.windowWidth, &company.windowHeight) == 2;
        } else if (strcmp(line, "version") == 0) {
            company.version = strdup(rest);
        } else if (strcmp(line, "facts") == 0) {
            company.facts = strdup(rest);
        } else if (strcmp(line, "loan") == 0) {
            company.loan = strdup(rest);
        }
    }
    fclose(file);
}

static Account *find_account(long recNum)
{
    for (int i = 0; i < company.accountCount; i++)
        if (company.accounts[i].recNum == recNum)
            return &company.accounts[i];
    return NULL;
}

static Bill *find_bill(long recNum)
{
    for (int i = 0; i < company.billCount; i++)
        if (company.bills[i].recNum == recNum)
            return &company.bills[i];
    return NULL;
}

static Item *find_item(long recNum)
{
    for (int i = 0; i < company.itemCount; i++)
        if (company.items[i].recNum == recNum)
            return &company.items[i];
    return NULL;
}

/* A growing text from malloc, which the caller of an export frees. */
typedef struct { char *text; size_t length; } Buffer;

static void append(Buffer *b, const char *format, ...)
{
    va_list args;
    int n;
    va_start(args, format);
    n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    b->text = realloc(b->text, b->length + n + 1);
    va_start(args, format);
    vsnprintf(b->text + b->length, n + 1, format, args);
    va_end(args);
    b->length += n;
}

/* Appends text as a JSON string. */
static void append_string(Buffer *b, const char *text)
{
    append(b, "\"");
    for (; *text != '\0'; text++)
        append(b, strchr("\"\\", *text) != NULL ? "\\%c" : "%c", *text);
    append(b, "\"");
}

/* The separator before the next object of a JSON array that starts with "[". */
static const char *separator(const Buffer *b)
{
    return b->length > 1 ? "," : "";
}

static char *items_json(int ofOneAccount, long account, int *count)
{
    Buffer b = { NULL, 0 };
    append(&b, "[");
    for (int i = 0; i < company.itemCount; i++) {
        Item *item = &company.items[i];
        if (ofOneAccount && item->account != account)
            continue;
        append(&b, "%s{\"recNum\":%ld,\"name\":", separator(&b), item->recNum);
        append_string(&b, item->name);
        append(&b, ",\"price\":%g,\"accountRecNum\":%ld}", item->price, item->account);
        ++*count;
    }
    append(&b, "]");
    return b.text;
}

/* Whether value is one of the numbers of a comma-separated list. */
static int in_list(const char *list, long value)
{
    char *end;
    for (const char *p = list; p != NULL && *p != '\0'; p = end + (*end == ',')) {
        long n = strtol(p, &end, 10);
        if (end == p)
            return 0;
        if (n == value)
            return 1;
    }
    return 0;
}

/* Converts text between two encodings; returns the end of what it wrote to out. */
static char *convert(const char *to, const char *from, char *in, size_t inLeft, char *out, size_t outLeft)
{
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    return out;
}

/* A BSTR as Mono frees it: UTF-16 text from malloc, its byte length in the 4 bytes before it. */
static uint16_t *to_bstr(const char *text)
{
    size_t length = strlen(text);
    char *block = malloc(4 + 2 * length + 2);
    char *end = convert("UTF-16LE", "UTF-8", (char *)text, length, block + 4, 2 * length);
    uint32_t bytes = (uint32_t)(end - (block + 4));
    memcpy(block, &bytes, 4);
    end[0] = end[1] = '\0';
    return (uint16_t *)(block + 4);
}

static void host_log(const char *format, ...)
{
    const char *path = getenv("HOST_LOG");
    FILE *log = path != NULL && *path != '\0' ? fopen(path, "a") : NULL;
    va_list args;
    va_start(args, format);
    vfprintf(log != NULL ? log : stderr, format, args);
    va_end(args);
    fputc('\n', log != NULL ? log : stderr);
    if (log != NULL)
        fclose(log);
}

char *GetVendorList(void)
{
    Buffer b = { NULL, 0 };
    load();
    append(&b, "[");
    for (int i = 0; i < company.vendorCount; i++) {
        append(&b, "%s{\"recNum\":%ld,\"name\":", separator(&b), company.vendors[i].recNum);
        append_string(&b, company.vendors[i].name);
        append(&b, "}");
    }
    append(&b, "]");
    return b.text;
}

char *GetAccountsAsJson(const char *accountTypes)
{
    Buffer b = { NULL, 0 };
    load();
    append(&b, "[");
    for (int i = 0; i < company.accountCount; i++) {
        Account *a = &company.accounts[i];
        if (!in_list(accountTypes, a->type))
            continue;
        append(&b, "%s{\"recNum\":%ld,\"name\":", separator(&b), a->recNum);
        append_string(&b, a->name);
        append(&b, ",\"type\":%d,\"description\":", a->type);
        append_string(&b, a->description);
        append(&b, "}");
    }
    append(&b, "]");
    return b.text;
}

char *GetBillTransactionsAsJson(int targetType, const char *startDate, const char *endDate, int vendorRecnum, int status)
{
    Buffer b = { NULL, 0 };
    load();
    append(&b, "[");
    for (int i = 0; i < company.billCount; i++) {
        Bill *bill = &company.bills[i];
        int hasTarget = 0;
        for (int j = 0; j < company.lineCount; j++)
            hasTarget |= company.lines[j].bill == bill->recNum && company.lines[j].targetType == targetType;
        if (!hasTarget || (startDate != NULL && strcmp(bill->date, startDate) < 0)
                || (endDate != NULL && strcmp(bill->date, endDate) > 0)
                || (vendorRecnum != -1 && bill->vendor != vendorRecnum) || (status != -1 && bill->status != status))
            continue;
        append(&b, "%s{\"recNum\":%ld,\"vendorRecNum\":%ld,\"date\":\"%s\",\"status\":%d}",
               separator(&b), bill->recNum, bill->vendor, bill->date, bill->status);
    }
    append(&b, "]");
    return b.text;
}

char *GetBillItemsInBillAsJSON(int billRecNum, int targetType)
{
    Buffer b = { NULL, 0 };
    load();
    append(&b, "[");
    for (int i = 0; i < company.lineCount; i++) {
        Line *l = &company.lines[i];
        if (l->bill == billRecNum && l->targetType == targetType)
            append(&b, "%s{\"itemRecNum\":%ld,\"amount\":%g}", separator(&b), l->item, l->amount);
    }
    append(&b, "]");
    return b.text;
}

int CreateLandedCostAccount(const char *name, int accountType, const uint16_t *description)
{
    Account *a;
    long recNum = 0;
    load();
    for (int i = 0; i < company.accountCount; i++) {
        if (strcmp(company.accounts[i].name, name) == 0)
            return -1;
        if (company.accounts[i].recNum > recNum)
            recNum = company.accounts[i].recNum;
    }
    if (company.accountCount == MAX_RECORDS)
        return -1;
    a = &company.accounts[company.accountCount++];
    a->recNum = recNum + 1;
    a->type = accountType;
    snprintf(a->name, NAME_SIZE, "%s", name);
    if (description != NULL)
        *convert("UTF-8", "UTF-16LE", (char *)description, ((const uint32_t *)description)[-1],
                 a->description, NAME_SIZE - 1) = '\0';
    return (int)a->recNum;
}

int SaveAccountToPrefAsPreferredLandedCost(uint64_t acntID)
{
    load();
    if (find_account((long)acntID) == NULL)
        return 0;
    company.preferredAccount = (long)acntID;
    return 1;
}

int getPreferredLandedCostAccountRecNum(void)
{
    load();
    return (int)company.preferredAccount;
}

int IsLandedCostAccountConfigured(void)
{
    load();
    return find_account(company.preferredAccount) != NULL;
}

char *GetLandedCostAccountName(void)
{
    Account *a;
    load();
    a = find_account(company.preferredAccount);
    return strdup(a != NULL ? a->name : "");
}

int GetLandedCostAccountType(void)
{
    Account *a;
    load();
    a = find_account(company.preferredAccount);
    return a != NULL ? a->type : -1;
}

char *GetLandedCostItemsAsJSON(void)
{
    int count = 0;
    load();
    return items_json(0, 0, &count);
}

char *GetMappedExpenseItemsToAccount(int accntRecNum, int *itemsCount)
{
    load();
    *itemsCount = 0;
    return items_json(1, accntRecNum, itemsCount);
}

int UpdateItemDetails(const char *itemRecNumsString)
{
    const char *p = itemRecNumsString;
    char *end;
    load();
    for (;;) {
        long recNum = strtol(p, &end, 10);
        if (end == p || find_item(recNum) == NULL)
            return 0;
        if (*end != ',')
            return *end == '\0';
        p = end + 1;
    }
}

/* itemvsPriceJson maps item recNums to prices, such as {"500":12.5,"501":3}. */
int BatchUpdateItemsPrice(const char *itemvsPriceJson)
{
    int changed = 0;
    load();
    for (const char *p = strchr(itemvsPriceJson, '"'); p != NULL; p = strchr(p + 1, '"')) {
        long recNum;
        double price;
        Item *item;
        if (sscanf(p, "\"%ld\" : %lf", &recNum, &price) == 2 && (item = find_item(recNum)) != NULL) {
            item->price = price;
            changed++;
        }
    }
    return changed;
}

char *AcquireLandedCostLock(uint64_t recNum)
{
    Bill *bill;
    load();
    if ((bill = find_bill((long)recNum)) == NULL)
        return strdup("NO_SUCH_BILL");
    if (bill->locked)
        return strdup("ALREADY_LOCKED");
    bill->locked = 1;
    company.currentBill = bill->recNum;
    return strdup("LOCKED");
}

int ReleaseLockAndRemoveFromCache(uint64_t recNum)
{
    Bill *bill;
    load();
    if ((bill = find_bill((long)recNum)) == NULL || !bill->locked)
        return 0;
    bill->locked = 0;
    if (company.currentBill == bill->recNum)
        company.currentBill = -1;
    return 1;
}

int ReleaseLandedCostLock(void)
{
    load();
    return ReleaseLockAndRemoveFromCache((uint64_t)company.currentBill);
}

int GetCurrentLCBillId(void)
{
    load();
    return (int)company.currentBill;
}

void SetAppliedLandedCost(int landedCostApplied)
{
    host_log("SetAppliedLandedCost %d", landedCostApplied);
}

void SetUpdatedlandedCostJSON(const char *landedCostJson)
{
    host_log("SetUpdatedlandedCostJSON %s", landedCostJson != NULL ? landedCostJson : "");
}

void TrackLandedCostRelatedActivities(const char *strLog)
{
    host_log("%s", strLog != NULL ? strLog : "");
}

int IsMultiCurrencyEnabled(void)
{
    load();
    return company.multicurrency;
}

char *GetHomeCurrency(void)
{
    load();
    return strdup(company.currency);
}

char *GetQBVersionAsJSON(void)
{
    load();
    return strdup(company.version != NULL ? company.version : "");
}

int IsCAPBill(int recNum)
{
    Bill *bill;
    load();
    bill = find_bill(recNum);
    return bill != NULL && bill->cap;
}

void GetWindowSize(int *inSize, int *outSize, int bHeight)
{
    int window;
    load();
    window = bHeight ? company.windowHeight : company.windowWidth;
    *outSize = company.hasWindow && window < *inSize ? window : *inSize;
}

int GetFactsForFundingSupport(uint16_t **retFacts)
{
    load();
    if (company.facts == NULL)
        return 0;
    *retFacts = to_bstr(company.facts);
    return 1;
}

unsigned char GetLoanEligibilityDetails(uint16_t **retEligibilityDetails)
{
    load();
    if (company.loan == NULL)
        return 0;
    *retEligibilityDetails = to_bstr(company.loan);
    return 1;
}
