/*
 * XML-serialized file-name filter, stored as a Name attribute.
 */
using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	[Serializable]
	public class FileFilter
	{
		[XmlAttribute]
		public string Name = string.Empty;
	}
}
