/*
 * Root of the XML that DLLInterface reads from CookerSync.xml; every array starts empty, including
 * in the fallback instance used when reading fails.
 */
using System;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	[Serializable]
	public class SharedSettings
	{
		[XmlArray]
		public TagSet[] TagSets = new TagSet[0];

		[XmlArray]
		public Tag[] KnownLanguages = new Tag[0];

		[XmlArray]
		public Tag[] KnownPlatforms = new Tag[0];

		[XmlArray]
		public FileGroup[] FileGroups = new FileGroup[0];
	}
}
