/*
 * Reads a named attribute of an XElement as a string or a bool. It returns empty or false when the
 * attribute is missing, its text is not a boolean, or the element is null.
 */
namespace AppBuilder
{
	using System;
	using System.Xml.Linq;

	public class XmlHelpers
	{
		public static string GetStringValueFromXmlFile(XElement xElement, string attributeName)
		{
			try
			{
				return (string)xElement.Attribute(attributeName) ?? string.Empty;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		public static bool GetBoolValueFromXmlFile(XElement xElement, string attributeName)
		{
			try
			{
				return Convert.ToBoolean((string)xElement.Attribute(attributeName) ?? "false");
			}
			catch (Exception)
			{
				return false;
			}
		}
	}


}
