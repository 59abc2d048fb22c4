using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace JallaBex.Support
{
	public static class XmlExtensions
	{
		public static XElement EnsureElement(this XContainer node, XName name, Action<XElement> createAction)
		{
			var element = node.Element(name);

			if (element == null)
			{
				// The new element is handed to createAction but is not attached to the node here.
				// createAction is only called when the element is missing.
				element = new XElement(name);
				createAction(element);
			}

			return element;
		}

		public static T Deserialize<T>(this XDocument document)
		{
			var serializer = new XmlSerializer(typeof(T));
			using (var reader = document.Root.CreateReader())
			{
				return (T)serializer.Deserialize(reader);
			}
		}

		/// <summary>
		/// Reads nodes while the predicate is true.
		/// </summary>
		/// <param name="reader">XML reader to read from.</param>
		/// <param name="predicate">Read method evaluation method. Run method for each read node while predicate is true.</param>
		/// <returns>Stops when end of document has been reached.</returns>
		public static bool ReadUntil(this XmlReader reader, Func<XmlReader, bool> predicate)
		{
			while (reader.Read())
			{
				if (predicate(reader))
				{
					return true;
				}
			}
			return false;
		}

		public static void ReplaceNamespace(this XElement element, XNamespace from, XNamespace to)
		{
			if (element.Name.Namespace == from)
				element.Name = to + element.Name.LocalName;

			// Descendants covers every depth. Attribute names in the from namespace are left
			// unchanged.
			foreach (var child in element.Descendants())
				if (child.Name.Namespace == from)
					child.Name = to + child.Name.LocalName;
		}
	}
}
