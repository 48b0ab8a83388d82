/*
 * Shared declarations for XML serialization: kinds of schema type, encoded versus literal format,
 * and serializable delegate types for node, attribute and element events.
 */
using System;
using System.Xml;

namespace System.Xml.Serialization
{
	internal enum SchemaTypes
	{
		NotSet,
		Primitive,
		Enum,
		Array,
		Class,
		XmlSerializable,
		XmlNode,
		Void
	}

	[Serializable]
	public delegate void XmlNodeEventHandler (object sender, XmlNodeEventArgs e);

	[Serializable]
	public delegate void XmlAttributeEventHandler (object sender, XmlAttributeEventArgs e);

	[Serializable]
	public delegate void XmlElementEventHandler (object sender, XmlElementEventArgs e);

	internal enum SerializationFormat
	{
		Encoded,
		Literal
	}
}
