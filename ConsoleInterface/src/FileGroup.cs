/*
 * XML-serialized group of file sets labeled by Tag and Platform; it is marked for both sync and
 * TOC unless the XML says otherwise.
 */
using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	[Serializable]
	public class FileGroup
	{
		[XmlAttribute]
		public bool bIsForSync = true;
		[XmlAttribute]
		public bool bIsForTOC = true;
		[XmlAttribute]
		public string Tag = string.Empty;
		[XmlAttribute]
		public string Platform = null;
		[XmlArray]
		public FileSet[] Files = new FileSet[0];
	}
}
