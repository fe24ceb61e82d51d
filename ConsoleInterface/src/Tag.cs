/*
 * XML-serialized name with an optional alternate; both attributes default to null.
 */
using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	[Serializable]
	public class Tag
	{
		[XmlAttribute]
		public string Name = null;

		[XmlAttribute]
		public string Alt = null;
	}
}
