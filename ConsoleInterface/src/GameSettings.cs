/*
 * Per-game XML settings: file groups, an XGD file relative path and a PS3 title ID, both strings
 * empty by default.
 */
using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	[Serializable]
	public class GameSettings
	{
		[XmlArray]
		public FileGroup[] FileGroups = new FileGroup[0];

		[XmlAttribute]
		public string XGDFileRelativePath = string.Empty;

		[XmlAttribute]
		public string PS3TitleID = string.Empty;
	}
}
