/*
 * Stand-in for Windows' kernel32.dll under Mono on Linux: LoadLibraryW and GetProcAddress only,
 * on top of dlopen and dlsym. ConsoleInterface.dll.config and StandaloneSymbolParser.dll.config
 * map kernel32.dll to this library (libkernel32.so).
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* Loads a module; backslashes in the UTF-16 file name become slashes. NULL when it fails. */
void *LoadLibraryW(const uint16_t *FileName)
{
	size_t Length = 0, Out = 0;
	char *Path;
	void *Module;

	while (FileName[Length] != 0)
	{
		Length++;
	}
	Path = malloc(Length * 3 + 1);
	for (size_t Index = 0; Index < Length; Index++)
	{
		uint16_t Char = FileName[Index] == '\\' ? '/' : FileName[Index];
		if (Char < 0x80)
		{
			Path[Out++] = (char)Char;
		}
		else if (Char < 0x800)
		{
			Path[Out++] = (char)(0xC0 | (Char >> 6));
			Path[Out++] = (char)(0x80 | (Char & 0x3F));
		}
		else
		{
			Path[Out++] = (char)(0xE0 | (Char >> 12));
			Path[Out++] = (char)(0x80 | ((Char >> 6) & 0x3F));
			Path[Out++] = (char)(0x80 | (Char & 0x3F));
		}
	}
	Path[Out] = 0;
	Module = dlopen(Path, RTLD_NOW);
	free(Path);
	return Module;
}

/* Finds an exported function of a loaded module, or NULL. */
void *GetProcAddress(void *Module, const char *ProcName)
{
	return dlsym(Module, ProcName);
}
