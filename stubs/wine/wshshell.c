/*
 * Stand-in for the Windows shell object WScript.Shell under Wine, whose shortcut object leaves
 * TargetPath unimplemented. It holds only what InstallationStore.UpdateShortcut calls:
 * CreateShortcut(path) gives a shortcut object whose TargetPath, WorkingDirectory, IconLocation
 * ("file,index") and Description are read from the link file when it exists, and whose Save writes
 * them to it. The work is done by the shell link object (IShellLinkW, IPersistFile) that Wine
 * implements. Built and registered into a Wine prefix by stubs/wine/prefix.sh.
 */
#define COBJMACROS
#include <windows.h>
#include <ole2.h>
#include <shlobj.h>

static const CLSID CLSID_ScriptShell = {0x6f1b1a52, 0x3c4e, 0x4e0b, {0x9c, 0x1e, 0x5a, 0x1d, 0x0e, 0x7b, 0x2c, 0x41}};
static LONG objects;

/* Both objects begin with their interface and their reference count. */
typedef struct { IDispatch iface; LONG refs; } ScriptShell;
typedef struct { IDispatch iface; LONG refs; BSTR path; IShellLinkW *link; } Shortcut;

enum { TARGET_PATH = 1, WORKING_DIRECTORY, ICON_LOCATION, DESCRIPTION, SAVE, CREATE_SHORTCUT };
static const WCHAR *names[] = {NULL, L"TargetPath", L"WorkingDirectory", L"IconLocation", L"Description", L"Save", L"CreateShortcut"};

static HRESULT WINAPI QueryInterface(IDispatch *This, REFIID riid, void **out)
{
    if (!IsEqualIID(riid, &IID_IUnknown) && !IsEqualIID(riid, &IID_IDispatch))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = This;
    IDispatch_AddRef(This);
    return S_OK;
}

static ULONG WINAPI AddRef(IDispatch *This)
{
    return InterlockedIncrement(&((ScriptShell *)This)->refs);
}

static ULONG WINAPI ShellRelease(IDispatch *This)
{
    ScriptShell *shell = (ScriptShell *)This;
    LONG refs = InterlockedDecrement(&shell->refs);
    if (!refs)
    {
        HeapFree(GetProcessHeap(), 0, shell);
        InterlockedDecrement(&objects);
    }
    return refs;
}

static ULONG WINAPI ShortcutRelease(IDispatch *This)
{
    Shortcut *shortcut = (Shortcut *)This;
    LONG refs = InterlockedDecrement(&shortcut->refs);
    if (!refs)
    {
        if (shortcut->link)
            IShellLinkW_Release(shortcut->link);
        SysFreeString(shortcut->path);
        HeapFree(GetProcessHeap(), 0, shortcut);
        InterlockedDecrement(&objects);
    }
    return refs;
}

static HRESULT WINAPI GetTypeInfoCount(IDispatch *This, UINT *count)
{
    *count = 0;
    return S_OK;
}

static HRESULT WINAPI GetTypeInfo(IDispatch *This, UINT index, LCID lcid, ITypeInfo **info)
{
    *info = NULL;
    return DISP_E_BADINDEX;
}

/* Only the member's own name is known; its arguments are not named. */
static HRESULT Lookup(DISPID first, DISPID last, LPOLESTR *asked, UINT count, DISPID *ids)
{
    HRESULT hr = S_OK;
    for (UINT i = 0; i < count; i++)
    {
        ids[i] = DISPID_UNKNOWN;
        for (DISPID id = first; i == 0 && id <= last; id++)
            if (!lstrcmpiW(asked[i], names[id]))
                ids[i] = id;
        if (ids[i] == DISPID_UNKNOWN)
            hr = DISP_E_UNKNOWNNAME;
    }
    return hr;
}

static HRESULT WINAPI ShellIds(IDispatch *This, REFIID riid, LPOLESTR *asked, UINT count, LCID lcid, DISPID *ids)
{
    return Lookup(CREATE_SHORTCUT, CREATE_SHORTCUT, asked, count, ids);
}

static HRESULT WINAPI ShortcutIds(IDispatch *This, REFIID riid, LPOLESTR *asked, UINT count, LCID lcid, DISPID *ids)
{
    return Lookup(TARGET_PATH, SAVE, asked, count, ids);
}

static HRESULT WINAPI ShortcutInvoke(IDispatch *This, DISPID id, REFIID riid, LCID lcid, WORD flags,
    DISPPARAMS *params, VARIANT *result, EXCEPINFO *error, UINT *argument)
{
    Shortcut *shortcut = (Shortcut *)This;
    WCHAR text[MAX_PATH + 16] = L"";
    VARIANT value;
    WCHAR *comma;
    int icon = 0;
    HRESULT hr;
    if (id < TARGET_PATH || id > SAVE)
        return DISP_E_MEMBERNOTFOUND;
    if (id == SAVE)
    {
        IPersistFile *file;
        if (FAILED(hr = IShellLinkW_QueryInterface(shortcut->link, &IID_IPersistFile, (void **)&file)))
            return hr;
        hr = IPersistFile_Save(file, shortcut->path, TRUE);
        IPersistFile_Release(file);
        return hr;
    }
    if (flags & (DISPATCH_PROPERTYPUT | DISPATCH_PROPERTYPUTREF))
    {
        if (params->cArgs != 1)
            return DISP_E_BADPARAMCOUNT;
        VariantInit(&value);
        if (FAILED(hr = VariantChangeType(&value, &params->rgvarg[0], 0, VT_BSTR)))
            return hr;
        switch (id)
        {
        case TARGET_PATH:
            hr = IShellLinkW_SetPath(shortcut->link, V_BSTR(&value));
            break;
        case WORKING_DIRECTORY:
            hr = IShellLinkW_SetWorkingDirectory(shortcut->link, V_BSTR(&value));
            break;
        case DESCRIPTION:
            hr = IShellLinkW_SetDescription(shortcut->link, V_BSTR(&value));
            break;
        default:
            if ((comma = wcsrchr(V_BSTR(&value), L',')))
            {
                icon = _wtoi(comma + 1);
                *comma = 0;
            }
            hr = IShellLinkW_SetIconLocation(shortcut->link, V_BSTR(&value), icon);
        }
        VariantClear(&value);
        return hr;
    }
    switch (id)
    {
    case TARGET_PATH:
        hr = IShellLinkW_GetPath(shortcut->link, text, MAX_PATH, NULL, SLGP_RAWPATH);
        break;
    case WORKING_DIRECTORY:
        hr = IShellLinkW_GetWorkingDirectory(shortcut->link, text, MAX_PATH);
        break;
    case DESCRIPTION:
        hr = IShellLinkW_GetDescription(shortcut->link, text, MAX_PATH);
        break;
    default:
        if (SUCCEEDED(hr = IShellLinkW_GetIconLocation(shortcut->link, text, MAX_PATH, &icon)))
            wsprintfW(text + lstrlenW(text), L",%d", icon);
    }
    if (FAILED(hr))
        return hr;
    if (result)
    {
        V_VT(result) = VT_BSTR;
        V_BSTR(result) = SysAllocString(text);
    }
    return S_OK;
}

static IDispatchVtbl shortcut_vtbl = {QueryInterface, AddRef, ShortcutRelease, GetTypeInfoCount, GetTypeInfo, ShortcutIds, ShortcutInvoke};

/* Like the Windows object, CreateShortcut reads the link file when one exists at the path. */
static HRESULT WINAPI ShellInvoke(IDispatch *This, DISPID id, REFIID riid, LCID lcid, WORD flags,
    DISPPARAMS *params, VARIANT *result, EXCEPINFO *error, UINT *argument)
{
    Shortcut *shortcut;
    IPersistFile *file;
    VARIANT path;
    HRESULT hr;
    if (id != CREATE_SHORTCUT)
        return DISP_E_MEMBERNOTFOUND;
    if (params->cArgs != 1)
        return DISP_E_BADPARAMCOUNT;
    VariantInit(&path);
    if (FAILED(hr = VariantChangeType(&path, &params->rgvarg[0], 0, VT_BSTR)))
        return hr;
    if (!(shortcut = HeapAlloc(GetProcessHeap(), HEAP_ZERO_MEMORY, sizeof(*shortcut))))
    {
        VariantClear(&path);
        return E_OUTOFMEMORY;
    }
    shortcut->iface.lpVtbl = &shortcut_vtbl;
    shortcut->refs = 1;
    shortcut->path = V_BSTR(&path);
    InterlockedIncrement(&objects);
    hr = CoCreateInstance(&CLSID_ShellLink, NULL, CLSCTX_INPROC_SERVER, &IID_IShellLinkW, (void **)&shortcut->link);
    if (SUCCEEDED(hr) && GetFileAttributesW(shortcut->path) != INVALID_FILE_ATTRIBUTES
        && SUCCEEDED(hr = IShellLinkW_QueryInterface(shortcut->link, &IID_IPersistFile, (void **)&file)))
    {
        hr = IPersistFile_Load(file, shortcut->path, STGM_READ);
        IPersistFile_Release(file);
    }
    if (FAILED(hr) || !result)
    {
        IDispatch_Release(&shortcut->iface);
        return hr;
    }
    V_VT(result) = VT_DISPATCH;
    V_DISPATCH(result) = &shortcut->iface;
    return S_OK;
}

static IDispatchVtbl shell_vtbl = {QueryInterface, AddRef, ShellRelease, GetTypeInfoCount, GetTypeInfo, ShellIds, ShellInvoke};

static HRESULT WINAPI FactoryQueryInterface(IClassFactory *This, REFIID riid, void **out)
{
    if (!IsEqualIID(riid, &IID_IUnknown) && !IsEqualIID(riid, &IID_IClassFactory))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = This;
    return S_OK;
}

/* The factory is static and lives as long as the library. */
static ULONG WINAPI FactoryAddRef(IClassFactory *This)
{
    return 2;
}

static ULONG WINAPI FactoryRelease(IClassFactory *This)
{
    return 1;
}

static HRESULT WINAPI CreateInstance(IClassFactory *This, IUnknown *outer, REFIID riid, void **out)
{
    ScriptShell *shell;
    HRESULT hr;
    *out = NULL;
    if (outer)
        return CLASS_E_NOAGGREGATION;
    if (!(shell = HeapAlloc(GetProcessHeap(), 0, sizeof(*shell))))
        return E_OUTOFMEMORY;
    shell->iface.lpVtbl = &shell_vtbl;
    shell->refs = 1;
    InterlockedIncrement(&objects);
    hr = IDispatch_QueryInterface(&shell->iface, riid, out);
    IDispatch_Release(&shell->iface);
    return hr;
}

static HRESULT WINAPI LockServer(IClassFactory *This, BOOL lock)
{
    if (lock)
        InterlockedIncrement(&objects);
    else
        InterlockedDecrement(&objects);
    return S_OK;
}

static IClassFactoryVtbl factory_vtbl = {FactoryQueryInterface, FactoryAddRef, FactoryRelease, CreateInstance, LockServer};
static IClassFactory factory = {&factory_vtbl};

__declspec(dllexport) HRESULT WINAPI DllGetClassObject(REFCLSID clsid, REFIID riid, void **out)
{
    if (!IsEqualCLSID(clsid, &CLSID_ScriptShell))
    {
        *out = NULL;
        return CLASS_E_CLASSNOTAVAILABLE;
    }
    return IClassFactory_QueryInterface(&factory, riid, out);
}

__declspec(dllexport) HRESULT WINAPI DllCanUnloadNow(void)
{
    return objects ? S_FALSE : S_OK;
}
