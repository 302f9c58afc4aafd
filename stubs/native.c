/* Stand-in for kernel32's LoadLibrary and for the driver's native dialog and capabilities library
   V4PrinterDesktopUINative.dll: no dialog, no capabilities engine. Each function prints what it was
   handed; the results follow from whether the C.XML it was given can be read. Built to
   libkernel32.so and libV4PrinterDesktopUINative.so, which Mono finds beside the exe. */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define HRESULT_FILE_NOT_FOUND ((HRESULT)0x80070002)

/* FUIConfigurationUI.CConfigurationFilePath: 17 paths, in its order */
typedef struct
{
	const WCHAR *UcDll, *UrDll, *ScDll, *SfDll, *CXml, *FXml, *LangXml, *PXml, *LangChm, *ScCts, *Ppd,
		*ItdrvLcBmp, *ItdrvXcBmp, *ItdrvYcBmp, *ItdrvZcBmp, *ExtraBmp, *VerFile;
} CConfigurationFilePath;

/* Converts between UTF-16 and UTF-8; returns a malloc'ed buffer ending in two zero bytes */
static char *convert(const char *to, const char *from, const char *text, size_t size, size_t *converted)
{
	size_t room = size * 2 + 4, left = room - 2;
	char *result = calloc(1, room), *out = result;
	iconv_t cd = iconv_open(to, from);
	iconv(cd, (char **)&text, &size, &out, &left);
	iconv_close(cd);
	if (converted)
		*converted = out - result;
	return result;
}

static char *utf8(const WCHAR *text)
{
	size_t length = 0;
	if (!text)
		return strdup("(none)");
	while (text[length])
		length++;
	return convert("UTF-8", "UTF-16LE", (const char *)text, length * 2, NULL);
}

/* Reads the whole file, or returns NULL */
static char *read_file(const WCHAR *path, size_t *size)
{
	char *name = utf8(path), *data = NULL;
	FILE *file = fopen(name, "rb");
	free(name);
	if (!file)
		return NULL;
	fseek(file, 0, SEEK_END);
	*size = ftell(file);
	rewind(file);
	data = malloc(*size + 1);
	*size = fread(data, 1, *size, file);
	fclose(file);
	return data;
}

static HRESULT report(const char *function, const WCHAR *printer, const CConfigurationFilePath *config,
	const void *ticket, const void *driver, const void *queue, const void *user)
{
	char *names[] = { utf8(printer), utf8(config->CXml), utf8(config->PXml), utf8(config->VerFile) };
	size_t size;
	char *cxml = read_file(config->CXml, &size);
	printf("%s: printer=%s cxml=%s pxml=%s ver=%s ticket=%s driver=%s queue=%s user=%s cxml %s\n",
		function, names[0], names[1], names[2], names[3], ticket ? "yes" : "no", driver ? "yes" : "no",
		queue ? "yes" : "no", user ? "yes" : "no", cxml ? "read" : "not found");
	fflush(stdout);
	for (int i = 0; i < 4; i++)
		free(names[i]);
	free(cxml);
	return cxml ? S_OK : HRESULT_FILE_NOT_FOUND;
}

void *LoadLibrary(const WCHAR *name)
{
	char *path = utf8(name);
	void *handle = dlopen(path, RTLD_NOW);
	free(path);
	return handle;
}

HRESULT ShowPrintingPreferences(void *hwndOwner, const CConfigurationFilePath *config, void *hPrinter,
	void *printTicket, void *driverBag, void *queueBag, void *userBag)
{
	return report("ShowPrintingPreferences", NULL, config, printTicket, driverBag, queueBag, userBag);
}

HRESULT ShowDeviceSettings(void *hwndOwner, const WCHAR *printerName, const CConfigurationFilePath *config,
	void *driverBag, void *queueBag)
{
	return report("ShowDeviceSettings", printerName, config, NULL, driverBag, queueBag, NULL);
}

HRESULT UPDCheckNowAndApply(const WCHAR *printerName, const CConfigurationFilePath *config, void *driverBag,
	void *queueBag)
{
	return report("UPDCheckNowAndApply", printerName, config, NULL, driverBag, queueBag, NULL);
}

/* A COM object implementing the stand-in MSXML2.IXMLDOMDocument2: IUnknown, then get_xml */
typedef struct Document Document;
typedef struct
{
	HRESULT (*QueryInterface)(Document *self, const uint8_t *iid, void **object);
	uint32_t (*AddRef)(Document *self);
	uint32_t (*Release)(Document *self);
	HRESULT (*get_xml)(Document *self, WCHAR **xml);
} DocumentVtbl;

struct Document
{
	const DocumentVtbl *vtbl;
	uint32_t references;
	char *text;
	size_t size;
};

/* IIDs as they lie in memory: IUnknown, and MSXML2.IXMLDOMDocument2 */
static const uint8_t IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static const uint8_t IID_IXMLDOMDocument2[16] = { 0x95, 0xBF, 0x33, 0x29, 0x36, 0x7B, 0xD2, 0x11, 0xB2, 0x0E, 0x00, 0xC0, 0x4F, 0x98, 0x3E, 0x60 };

static uint32_t document_add_ref(Document *self)
{
	return ++self->references;
}

static uint32_t document_release(Document *self)
{
	uint32_t references = --self->references;
	if (!references)
	{
		free(self->text);
		free(self);
	}
	return references;
}

static HRESULT document_query_interface(Document *self, const uint8_t *iid, void **object)
{
	if (memcmp(iid, IID_IUnknown, 16) && memcmp(iid, IID_IXMLDOMDocument2, 16))
	{
		*object = NULL;
		return E_NOINTERFACE;
	}
	document_add_ref(self);
	*object = self;
	return S_OK;
}

/* Hands back the text as a BSTR: UTF-16 with its byte length in the 4 bytes before it */
static HRESULT document_get_xml(Document *self, WCHAR **xml)
{
	size_t bytes;
	char *wide = convert("UTF-16LE", "UTF-8", self->text, self->size, &bytes);
	char *bstr = malloc(bytes + 6);
	*(uint32_t *)bstr = (uint32_t)bytes;
	memcpy(bstr + 4, wide, bytes);
	bstr[bytes + 4] = bstr[bytes + 5] = 0;
	free(wide);
	*xml = (WCHAR *)(bstr + 4);
	return S_OK;
}

static const DocumentVtbl document_vtbl = { document_query_interface, document_add_ref, document_release, document_get_xml };

HRESULT GetPrintCapabilitiesXML(const WCHAR *pathToCXml, const WCHAR *pathToCoreDll, Document **capabilities)
{
	Document *document = calloc(1, sizeof(Document));
	document->text = read_file(pathToCXml, &document->size);
	if (!document->text)
	{
		free(document);
		*capabilities = NULL;
		return HRESULT_FILE_NOT_FOUND;
	}
	document->vtbl = &document_vtbl;
	document->references = 1;
	*capabilities = document;
	return S_OK;
}
