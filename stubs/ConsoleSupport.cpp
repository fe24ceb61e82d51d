/*
 * Stand-in for the platform support modules Windows\WindowsTools.dll, Xenon\XeTools.dll and
 * PS3\PS3Tools.dll: build.sh builds this one source under those three names. It stands in for the
 * devkits too: a target is a folder, listed in targets.txt in the module's own folder, one
 * "<name> <folder>" a line (a relative folder is taken from the module's folder), the first line
 * being the default target. No targets.txt, no targets. Copying to a target writes the file under
 * its folder; rebooting a target appends a line to reboot.log in its folder.
 */
#include <dlfcn.h>
#include <sys/stat.h>
#include <fstream>
#include <iterator>
#include <sstream>
#include <string>
#include <vector>

typedef void (*WriteLineNative)(unsigned int TxtColor, const char16_t *Message);

/** The interface that ConsoleInterface calls through the table of virtual functions, in this order. */
class FConsoleSupport
{
public:
	virtual void Destroy() = 0;
	virtual int GetNumTargets() = 0;
	virtual const char16_t *GetTargetName(int TargetIndex) = 0;
	virtual bool IsDefaultTarget(int TargetIndex) = 0;
	virtual bool RebootTarget(const char16_t *TargetName) = 0;
	virtual bool CopyFileToTarget(const char16_t *TargetName, const char16_t *SourcePath, const char16_t *DestPath, bool bNonInteractive, WriteLineNative Callback) = 0;
};

extern "C" FConsoleSupport *GetConsoleSupport();

static std::string ToPath(const char16_t *Text)
{
	std::string Out;
	for (; *Text; Text++)
	{
		char16_t Char = *Text == u'\\' ? u'/' : *Text;
		if (Char < 0x80)
		{
			Out += (char)Char;
		}
		else if (Char < 0x800)
		{
			Out += (char)(0xC0 | (Char >> 6));
			Out += (char)(0x80 | (Char & 0x3F));
		}
		else
		{
			Out += (char)(0xE0 | (Char >> 12));
			Out += (char)(0x80 | ((Char >> 6) & 0x3F));
			Out += (char)(0x80 | (Char & 0x3F));
		}
	}
	return Out;
}

static std::u16string ToText(const std::string &Text)
{
	return std::u16string(Text.begin(), Text.end());
}

class FFolderTargetSupport : public FConsoleSupport
{
	std::vector<std::u16string> TargetNames;
	std::vector<std::string> TargetFolders;

	int FindTarget(const char16_t *TargetName)
	{
		for (size_t Index = 0; Index < TargetNames.size(); Index++)
		{
			if (TargetNames[Index] == TargetName)
			{
				return (int)Index;
			}
		}
		return -1;
	}

	static void Report(WriteLineNative Callback, unsigned int TxtColor, const std::string &Message)
	{
		if (Callback)
		{
			Callback(TxtColor, ToText(Message).c_str());
		}
	}

public:
	FFolderTargetSupport()
	{
		Dl_info Info;
		dladdr((void *)&GetConsoleSupport, &Info);
		std::string ModuleFolder = Info.dli_fname;
		ModuleFolder = ModuleFolder.substr(0, ModuleFolder.find_last_of('/') + 1);

		std::ifstream Targets(ModuleFolder + "targets.txt");
		std::string Line;
		while (std::getline(Targets, Line))
		{
			std::istringstream Fields(Line);
			std::string Name, Folder;
			if (Fields >> Name >> Folder)
			{
				TargetNames.push_back(ToText(Name));
				TargetFolders.push_back(Folder[0] == '/' ? Folder : ModuleFolder + Folder);
			}
		}
	}

	void Destroy() override
	{
		delete this;
	}

	int GetNumTargets() override
	{
		return (int)TargetNames.size();
	}

	const char16_t *GetTargetName(int TargetIndex) override
	{
		return TargetNames[TargetIndex].c_str();
	}

	bool IsDefaultTarget(int TargetIndex) override
	{
		return TargetIndex == 0;
	}

	bool RebootTarget(const char16_t *TargetName) override
	{
		int Target = FindTarget(TargetName);
		if (Target < 0)
		{
			return false;
		}
		std::ofstream Log(TargetFolders[Target] + "/reboot.log", std::ios::app);
		Log << "reboot " << ToPath(TargetName) << "\n";
		return (bool)Log;
	}

	bool CopyFileToTarget(const char16_t *TargetName, const char16_t *SourcePath, const char16_t *DestPath, bool bNonInteractive, WriteLineNative Callback) override
	{
		int Target = FindTarget(TargetName);
		std::string Source = ToPath(SourcePath);
		std::string Dest = ToPath(DestPath);
		if (Target < 0)
		{
			Report(Callback, 0xFFFF0000u, "Unknown target " + ToPath(TargetName));
			return false;
		}

		Report(Callback, 0xFF000000u, "Copying " + Source + " to " + ToPath(TargetName) + ":" + Dest);
		std::string Full = TargetFolders[Target] + "/" + Dest;
		for (size_t Slash = Full.find('/', 1); Slash != std::string::npos; Slash = Full.find('/', Slash + 1))
		{
			mkdir(Full.substr(0, Slash).c_str(), 0755);
		}

		std::ifstream In(Source, std::ios::binary);
		std::ofstream Out(Full, std::ios::binary | std::ios::trunc);
		if (!In || !Out)
		{
			Report(Callback, 0xFFFF0000u, "Failed to copy " + Source);
			return false;
		}
		// Nothing is ever asked of the user here, so bNonInteractive changes nothing.
		std::vector<char> Bytes((std::istreambuf_iterator<char>(In)), std::istreambuf_iterator<char>());
		Out.write(Bytes.data(), Bytes.size());
		return (bool)Out;
	}
};

extern "C" FConsoleSupport *GetConsoleSupport()
{
	return new FFolderTargetSupport();
}
