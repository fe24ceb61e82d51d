/*
 * Stand-in for Windows' debug help library dbghelp.dll, with the six functions that
 * StandaloneSymbolParser's XenonSymbolParser calls. It answers an address by asking Debian's
 * addr2line (binutils) about the loaded image; an image loaded without a base is said to load at
 * 0x400000, and addresses are handed to addr2line as they are.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct
{
	unsigned int SizeOfStruct;
	unsigned long long Address;
	unsigned int Size;
	unsigned int Flags;
	unsigned int MaxNameLength;
	char Name[1];
} IMAGEHLP_SYMBOL64;

typedef struct
{
	unsigned int SizeOfStruct;
	void *Key;
	unsigned int LineNumber;
	char *FileName;
	unsigned long long Address;
} IMAGEHLP_LINE64;

/* One session a process handle: its image, and the file name last handed out. */
typedef struct
{
	void *Process;
	char Image[4096];
	char FileName[4096];
} FSession;

static FSession Sessions[64];

static FSession *FindSession(void *Process)
{
	for (int Index = 0; Index < 64; Index++)
	{
		if (Sessions[Index].Process == Process)
		{
			return &Sessions[Index];
		}
	}
	return NULL;
}

/* Runs "addr2line -f -C -e Image Address" and reads its two lines; 0 when it knows nothing. */
static int Ask(FSession *Session, unsigned long long Address, char *Function, size_t FunctionSize, char *FileLine, size_t FileLineSize)
{
	int Pipe[2];
	char AddressText[32];
	FILE *Answer;
	pid_t Child;

	if (Session == NULL || Session->Image[0] == 0 || pipe(Pipe) != 0)
	{
		return 0;
	}
	snprintf(AddressText, sizeof(AddressText), "0x%llx", Address);
	Child = fork();
	if (Child == 0)
	{
		dup2(Pipe[1], 1);
		close(Pipe[0]);
		close(Pipe[1]);
		execlp("addr2line", "addr2line", "-f", "-C", "-e", Session->Image, AddressText, (char *)NULL);
		_exit(127);
	}
	close(Pipe[1]);
	Answer = fdopen(Pipe[0], "r");
	Function[0] = FileLine[0] = 0;
	if (fgets(Function, (int)FunctionSize, Answer) == NULL || fgets(FileLine, (int)FileLineSize, Answer) == NULL)
	{
		Function[0] = 0;
	}
	fclose(Answer);
	waitpid(Child, NULL, 0);
	Function[strcspn(Function, "\n")] = 0;
	FileLine[strcspn(FileLine, "\n")] = 0;
	return Function[0] != 0 && strcmp(Function, "??") != 0 && strncmp(FileLine, "??", 2) != 0;
}

int SymInitialize(void *hProcess, const char *UserSearchPath, int fInvadeProcess)
{
	FSession *Session = FindSession(NULL);
	(void)UserSearchPath;
	(void)fInvadeProcess;
	if (hProcess == NULL || FindSession(hProcess) != NULL || Session == NULL)
	{
		return 0;
	}
	Session->Process = hProcess;
	Session->Image[0] = 0;
	return 1;
}

unsigned long long SymLoadModule64(void *hProcess, void *hFile, const char *ImageName, const char *ModuleName, unsigned long long BaseOfDll, unsigned int SizeOfDll)
{
	FSession *Session = FindSession(hProcess);
	(void)hFile;
	(void)ModuleName;
	(void)SizeOfDll;
	if (Session == NULL || ImageName == NULL || access(ImageName, R_OK) != 0 || strlen(ImageName) >= sizeof(Session->Image))
	{
		return 0;
	}
	strcpy(Session->Image, ImageName);
	return BaseOfDll != 0 ? BaseOfDll : 0x400000;
}

int SymGetSymFromAddr64(void *hProcess, unsigned long long qwAddr, unsigned long long *pdwDisplacement, IMAGEHLP_SYMBOL64 *Symbol)
{
	char Function[4096], FileLine[4096];
	if (!Ask(FindSession(hProcess), qwAddr, Function, sizeof(Function), FileLine, sizeof(FileLine)) || Symbol->MaxNameLength == 0)
	{
		return 0;
	}
	Symbol->Address = qwAddr;
	Symbol->Size = 0;
	Symbol->Flags = 0;
	snprintf(Symbol->Name, Symbol->MaxNameLength, "%s", Function);
	if (pdwDisplacement)
	{
		*pdwDisplacement = 0;
	}
	return 1;
}

int SymGetLineFromAddr64(void *hProcess, unsigned long long qwAddr, unsigned int *pdwDisplacement, IMAGEHLP_LINE64 *Line)
{
	FSession *Session = FindSession(hProcess);
	char Function[4096];
	char *Colon;
	if (Session == NULL || !Ask(Session, qwAddr, Function, sizeof(Function), Session->FileName, sizeof(Session->FileName)))
	{
		return 0;
	}
	/* "file:line", perhaps followed by " (discriminator N)". */
	Colon = strrchr(Session->FileName, ':');
	if (Colon == NULL)
	{
		return 0;
	}
	*Colon = 0;
	Line->Key = NULL;
	Line->LineNumber = (unsigned int)strtoul(Colon + 1, NULL, 10);
	Line->FileName = Session->FileName;
	Line->Address = qwAddr;
	if (pdwDisplacement)
	{
		*pdwDisplacement = 0;
	}
	return 1;
}

int SymUnloadModule64(void *hProcess, unsigned long long BaseOfDll)
{
	FSession *Session = FindSession(hProcess);
	(void)BaseOfDll;
	if (Session == NULL || Session->Image[0] == 0)
	{
		return 0;
	}
	Session->Image[0] = 0;
	return 1;
}

int SymCleanup(void *hProcess)
{
	FSession *Session = FindSession(hProcess);
	if (Session == NULL)
	{
		return 0;
	}
	Session->Process = NULL;
	return 1;
}
