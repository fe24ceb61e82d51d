/*
 * XML-serialized named list of Tag entries, empty by default.
 */
using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	[Serializable]
	public class TagSet
	{
		[XmlAttribute]
		public string Name = string.Empty;
		[XmlArray]
		public Tag[] Tags = new Tag[0];
	}
}
