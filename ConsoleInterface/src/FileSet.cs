/*
 * XML-serialized path with its filters and a recursion flag that defaults to off.
 */
using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	[Serializable]
	public class FileSet
	{
		[XmlAttribute]
		public string Path = null;
		[XmlAttribute]
		public bool bIsRecursive = false;
		[XmlArray]
		public FileFilter[] FileFilters = new FileFilter[0];
	}
}
