/*
 * Turns objects into a tree of ObjectNodes by reflection and writes that tree as nested XML
 * elements, then reads it back the same way. Serialize and Deserialize walk types recursively:
 * primitives, strings, dates, enums and primitive arrays become Simple text nodes, while other
 * arrays and objects become Composite nodes with one child per element or per public member. A
 * single ObjectNodeAttribute on a type or member replaces the default conversion. Save and Load
 * wrap this with a root element named after the type and a version number, and the file overloads
 * report errors through Program.ShowMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Xml;


namespace TaldaNix.Serialization
{
	static class Serializer
	{
		/// <summary>
		/// This attribute is written only on empty elements, so the reader can tell a null, an
		/// empty string and an empty composite apart.
		/// </summary>
		private const String nodeTypeAttrName = "Node";
		/// <summary>
		/// Round-trip date format; Deserialize parses it with RoundtripKind so the DateTimeKind
		/// survives.
		/// </summary>
		private const String dateTimeFormat = "o";
		private const String invalidAttrCount = "Invalid ObjectNodeAttribute count for ";
		private const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public;
		/// <summary>
		/// Separates the elements of a primitive array stored as one text value.
		/// </summary>
		private static readonly Char[] sep = { ',' };

		/// <summary>
		/// Recursive; each node becomes one element named after the node, holding either text or
		/// child elements.
		/// </summary>
		private static void WriteNode(XmlWriter writer, ObjectNode node)
		{
			writer.WriteStartElement(node.Name);
			switch (node.Type)
			{
				case ObjectNodeType.Null:
					writer.WriteAttributeString(nodeTypeAttrName, node.Type.ToString());
					break;
				case ObjectNodeType.Simple:
					var simple = (SimpleNode)node;
					// An empty string is written as an empty element marked Simple rather than as
					// an element with no text.
					if (String.IsNullOrEmpty(simple.Value))
						writer.WriteAttributeString(nodeTypeAttrName, node.Type.ToString());
					else
						writer.WriteString(simple.Value);
					break;
				case ObjectNodeType.Composite:
					var composite = (CompositeNode)node;
					if (composite.Subnodes.Count == 0)
						writer.WriteAttributeString(nodeTypeAttrName, node.Type.ToString());
					else
						foreach (var subnode in composite.Subnodes)
							WriteNode(writer, subnode);
					break;
				default:
					writer.WriteAttributeString(nodeTypeAttrName, "Unknown");
					break;
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Expects the reader on a start element and returns with the reader just past that
		/// element's end, so the caller can keep reading siblings.
		/// </summary>
		private static ObjectNode ReadNode(XmlReader reader)
		{
			var name = reader.Name;
			if (reader.IsEmptyElement)
			{
				if (!reader.MoveToAttribute(nodeTypeAttrName))
					throw new FormatException("Type attribute not found for empty node " + name);

				var type = (ObjectNodeType)Enum.Parse(typeof(ObjectNodeType), reader.Value);
				// Moves off the attribute and past the self-closing element.
				reader.Read();
				switch (type)
				{
					case ObjectNodeType.Null: return new NullNode(name);
					case ObjectNodeType.Simple: return new SimpleNode(name, String.Empty);
					case ObjectNodeType.Composite:
						return new CompositeNode(name, new List<ObjectNode>(0));
				}
			}

			String simpleNodeValue = null;
			List<ObjectNode> compositeSubnodes = null;
			// Collects text and child elements until the end tag, skipping comments and
			// whitespace; any other node type, such as CDATA, is rejected.
			reader.Read();
			while (true)
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.EndElement: goto end;
					case XmlNodeType.Comment:
					case XmlNodeType.Whitespace:
						reader.Read(); break;
					case XmlNodeType.Text:
						simpleNodeValue = reader.Value; reader.Read(); break;
					case XmlNodeType.Element:
						if (compositeSubnodes == null) compositeSubnodes = new List<ObjectNode>();
						// The recursive call advances the reader itself, so there is no extra Read
						// here.
						compositeSubnodes.Add(ReadNode(reader));
						break;
					default:
						if (reader.EOF)
							throw new FormatException("Unexpected end of file");
						throw new FormatException("Unsupported XmlNodeType: " + reader.NodeType);
				}
			}
		end:
			reader.Read();
			if (compositeSubnodes != null)
			{
				// An element cannot hold both text and children.
				if (simpleNodeValue != null) throw new FormatException("Mixed content");
				return new CompositeNode(name, compositeSubnodes);
			}
			// An element like <A></A> becomes an empty SimpleNode.
			if (simpleNodeValue == null) simpleNodeValue = String.Empty;
			return new SimpleNode(name, simpleNodeValue);
		}

		/// <summary>
		/// Saves customized node with version to XML stream.
		/// </summary>
		/// <param name="writer">The XML stream.</param>
		/// <param name="type">The type of serialized data.</param>
		/// <param name="version">The node version.</param>
		/// <param name="obj">The serialized data.</param>
		public static void Save(XmlWriter writer, Type type, Int32 version, Object obj)
		{
			// The root element is named type name, dash, version; for example, "Settings-3".
			var node = Serialize(type.Name + "-" + version, type, obj);
			WriteNode(writer, node);
		}

		/// <summary>
		/// Loads customized node with version from XML stream.
		/// </summary>
		/// <param name="reader">The XML stream.</param>
		/// <param name="type">The type of loaded data.</param>
		/// <param name="version">The node verion.</param>
		/// <returns>The node data.</returns>
		public static Object Load(XmlReader reader, Type type, Int32 version)
		{
			var name = type.Name + "-" + version;
			// Skips the declaration and other leading nodes up to the first element; a different
			// name means another type or version.
			while (reader.NodeType != XmlNodeType.Element)
				if (!reader.Read()) throw new FormatException(name + " node unrecognized");
			if (reader.Name != name) throw new FormatException(name + " node unrecognized");
			return Deserialize(type, ReadNode(reader));
		}

		/// <summary>
		/// Saves the specified data to a new file.
		/// If a file already exists at the specified path, it will be overwritten.
		/// </summary>
		/// <param name="fileName">The path to saved file.</param>
		/// <param name="type">The type of serialized data.</param>
		/// <param name="version">The node version.</param>
		/// <param name="obj">The serialized data.</param>
		/// <returns>True if data saved successfully.</returns>
		public static Boolean Save(String fileName, Type type, Int32 version, Object obj)
		{
			// On failure the user is shown the error and false is returned; the writer is closed
			// before the stream so that its buffered output reaches the file.
			FileStream fileStream = null;
			XmlWriter writer = null;
			try
			{
				fileStream = File.Create(fileName);
				writer = XmlWriter.Create(fileStream,
					new XmlWriterSettings { Indent = true });
				Save(writer, type, version, obj);
				return true;
			}
			catch (Exception e)
			{
				Program.ShowMessage("Ошибка сохранения файла:\n" + e.Message, MessageBoxImage.Hand);
				return false;
			}
			finally
			{
				if (writer != null) writer.Close();
				if (fileStream != null) fileStream.Close();
			}
		}

		/// <summary>
		/// Loads data from specified file.
		/// </summary>
		/// <param name="fileName">The path to saved file.</param>
		/// <param name="type">The type of loaded data.</param>
		/// <param name="version">The node version.</param>
		/// <returns>The data from file.</returns>
		public static Object Load(String fileName, Type type, Int32 version)
		{
			// Null is returned both on error and when the saved root was a NullNode.
			FileStream fileStream = null;
			XmlReader reader = null;
			try
			{
				fileStream = File.OpenRead(fileName);
				reader = XmlReader.Create(fileStream);
				return Load(reader, type, version);
			}
			catch (Exception e)
			{
				Program.ShowMessage("Ошибка загрузки файла:\n" + e.Message, MessageBoxImage.Hand);
				return null;
			}
			finally
			{
				if (reader != null) reader.Close();
				if (fileStream != null) fileStream.Close();
			}
		}

		private static ObjectNode Serialize(String name, Object[] attr, Object obj)
		{
			// Exactly one ObjectNodeAttribute must decide the conversion.
			if (attr.Length != 1) throw new AmbiguousMatchException(invalidAttrCount + name);

			var simple = attr[0] as SimpleNodeAttribute;
			if (simple != null) return new SimpleNode(name, simple.Serialize(obj));

			var composite = attr[0] as CompositeNodeAttribute;
			if (composite != null) return new CompositeNode(name, composite.Serialize(obj));

			throw new InvalidOperationException("Unknown attribute type for " + name);
		}

		/// <summary>
		/// Serializes specified data to node.
		/// </summary>
		/// <param name="name">The node name.</param>
		/// <param name="type">The type of serialized data.</param>
		/// <param name="obj">The serialized data.</param>
		/// <returns>The node.</returns>
		public static ObjectNode Serialize(String name, Type type, Object obj)
		{
			// The order of checks matters: null first, then primitives. IsSimpleType excludes
			// String, DateTime, enums and types like IntPtr that are primitive but not
			// IConvertible.
			if (obj == null) return new NullNode(name);
			if (IsSimpleType(type)) return new SimpleNode(name,
				Convert.ToString(obj, CultureInfo.InvariantCulture));
			if (type == typeof(String)) return new SimpleNode(name, (String)obj);
			if (type == typeof(DateTime)) return new SimpleNode(name,
				((DateTime)obj).ToString(dateTimeFormat, CultureInfo.InvariantCulture));
			if (type.IsEnum) return new SimpleNode(name, Enum.Format(type, obj, "G"));
			if (type.IsArray)
			{
				var array = (Array)obj;
				var elementType = type.GetElementType();
				if (IsSimpleType(elementType))
				{
					// Joins with commas; new int[] { 1, 2, 3 } becomes "1,2,3", and an empty array
					// becomes "".
					var text = new System.Text.StringBuilder();
					foreach (var simple in array)
					{
						text.Append(Convert.ToString(simple, CultureInfo.InvariantCulture));
						text.Append(sep[0]);
					}
					if (text.Length > 0) text.Length -= 1;
					return new SimpleNode(name, text.ToString());
				}

				// Each element becomes a child named after the element type, and null elements
				// become NullNodes named after the array; Deserialize matches them by position,
				// not by name.
				var subnodes = new List<ObjectNode>(array.Length);
				foreach (var element in array)
				{
					if (element == null)
						subnodes.Add(new NullNode(name));
					else
						subnodes.Add(Serialize(elementType.Name, elementType, element));
				}

				return new CompositeNode(name, subnodes);
			}

			// An attribute on the type overrides all member-wise handling below.
			var attr = GetObjectNodeAttributes(type);
			if (attr.Length != 0) return Serialize(name, attr, obj);

			// A value that is already an ObjectNode is kept as the only child of a Composite.
			if (typeof(ObjectNode).IsAssignableFrom(type))
				return new CompositeNode(name, new List<ObjectNode>(1) { (ObjectNode)obj });

			// Public instance fields come first, then properties; each becomes a child named after
			// the member, and a member attribute overrides the member's declared type.
			var fields = type.GetFields(bindingFlags);
			var properties = type.GetProperties(bindingFlags);
			var memberNodes = new List<ObjectNode>(fields.Length + properties.Length);
			foreach (var field in fields)
				if (IsSupportedField(field))
				{
					var value = field.GetValue(obj);
					attr = GetObjectNodeAttributes(field);
					if (attr.Length != 0)
						memberNodes.Add(Serialize(field.Name, attr, value));
					else
						memberNodes.Add(Serialize(field.Name, field.FieldType, value));
				}
			foreach (var property in properties)
				if (IsSupportedProperty(property))
				{
					var value = property.GetValue(obj, null);
					attr = GetObjectNodeAttributes(property);
					if (attr.Length != 0)
						memberNodes.Add(Serialize(property.Name, attr, value));
					else
						memberNodes.Add(Serialize(property.Name, property.PropertyType, value));
				}

			return new CompositeNode(name, memberNodes);
		}

		private static Object Deserialize(Object[] attr, SimpleNode node)
		{
			if (attr.Length != 1) throw new AmbiguousMatchException(invalidAttrCount + node.Name);
			return ((SimpleNodeAttribute)attr[0]).Deserialize(node.Value);
		}

		private static Object Deserialize(Object[] attr, CompositeNode node)
		{
			if (attr.Length != 1) throw new AmbiguousMatchException(invalidAttrCount + node.Name);
			return ((CompositeNodeAttribute)attr[0]).Deserialize(node.Subnodes);
		}

		/// <summary>
		/// Null nodes cannot go through an attribute and raise an error.
		/// </summary>
		private static Object Deserialize(Object[] attr, ObjectNode node)
		{
			switch (node.Type)
			{
				case ObjectNodeType.Simple: return Deserialize(attr, (SimpleNode)node);
				case ObjectNodeType.Composite: return Deserialize(attr, (CompositeNode)node);
				default: throw new InvalidOperationException("Invalid node type for " + node.Name);
			}
		}

		/// <summary>
		/// Deserializes node to specified data.
		/// </summary>
		/// <param name="type">The deserialized type.</param>
		/// <param name="node">The serialized node.</param>
		/// <returns>The deserialized data.</returns>
		public static Object Deserialize(Type type, ObjectNode node)
		{
			// Each branch mirrors a check in Serialize, so a type must be serialized and
			// deserialized as the same declared type.
			switch (node.Type)
			{
				case ObjectNodeType.Null: return null;
				case ObjectNodeType.Simple:
					var simple = (SimpleNode)node;
					if (IsSimpleType(type))
						return Convert.ChangeType(simple.Value,
							type, CultureInfo.InvariantCulture);
					if (type == typeof(String)) return simple.Value;
					if (type == typeof(DateTime)) return DateTime.ParseExact(simple.Value,
						dateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
					if (type.IsEnum) return Enum.Parse(type, simple.Value);
					if (type.IsArray)
					{
						// An empty value yields a zero-length array, because splitting "" would
						// give one empty string that ChangeType cannot convert; "1,2,3" for int[]
						// gives three elements.
						var strings = simple.Value.Length == 0 ? new String[0] : simple.Value.Split(sep);
						var elementType = type.GetElementType();
						var array = Array.CreateInstance(elementType, strings.Length);
						for (var i = 0; i < array.Length; i++)
							array.SetValue(Convert.ChangeType(strings[i],
								elementType, CultureInfo.InvariantCulture), i);
						return array;
					}
					var attr = GetObjectNodeAttributes(type);
					if (attr.Length != 0) return Deserialize(attr, simple);
					throw new NotSupportedException("Can't deserialize " + type.Name +
						" type from '" + simple.Value + "'");
				case ObjectNodeType.Composite:
					var composite = (CompositeNode)node;
					if (type.IsArray)
					{
						var elementType = type.GetElementType();
						var array = Array.CreateInstance(elementType, composite.Subnodes.Count);
						for (var i = 0; i < array.Length; i++)
							array.SetValue(Deserialize(elementType, composite.Subnodes[i]), i);
						return array;
					}
					attr = GetObjectNodeAttributes(type);
					if (attr.Length != 0) return Deserialize(attr, composite);
					if (typeof(ObjectNode).IsAssignableFrom(type))
					{
						if (composite.Subnodes.Count != 1)
							throw new InvalidOperationException("Error deserialize ObjectNode for "
								+ node.Name);
						return composite.Subnodes[0];
					}
					// The type needs a public parameterless constructor. Children are matched to
					// members by name, a field before a property; unknown names are ignored, and
					// members with no child keep their constructor values.
					var obj = Activator.CreateInstance(type);
					foreach (var subnode in composite.Subnodes)
					{
						var fieldInfo = type.GetField(subnode.Name, bindingFlags);
						if ((fieldInfo != null) && IsSupportedField(fieldInfo))
						{
							attr = GetObjectNodeAttributes(fieldInfo);
							if (attr.Length != 0)
								fieldInfo.SetValue(obj, Deserialize(attr, subnode));
							else
								fieldInfo.SetValue(obj, Deserialize(fieldInfo.FieldType, subnode));
						}
						else
						{
							var propertyInfo = type.GetProperty(subnode.Name, bindingFlags);
							if ((propertyInfo != null) && IsSupportedProperty(propertyInfo))
							{
								attr = GetObjectNodeAttributes(propertyInfo);
								if (attr.Length != 0)
									propertyInfo.SetValue(obj, Deserialize(attr, subnode), null);
								else
									propertyInfo.SetValue(obj, Deserialize(propertyInfo.PropertyType,
										subnode), null);
							}
						}
					}
					return obj;
				// Only reached for node types other than Null, Simple and Composite.
				default: throw new TypeInitializationException(type.FullName, null);
			}
		}

		private static Boolean IsSimpleType(Type type)
		{
			// Primitive and IConvertible, so Convert.ChangeType can handle it.
			return (type.IsPrimitive) && (typeof(IConvertible).IsAssignableFrom(type));
		}

		private static Boolean IsSupportedField(FieldInfo info)
		{
			// Readonly fields are skipped both when saving and when loading.
			return !info.IsInitOnly; // Is read only
		}

		private static Boolean IsSupportedProperty(PropertyInfo info)
		{
			// Requires a public getter and setter and no index parameters.
			return (info.GetGetMethod() != null) && (info.GetSetMethod() != null)
				&& (info.GetIndexParameters().Length == 0); // Is read/write property
		}

		private static Object[] GetObjectNodeAttributes(MemberInfo info)
		{
			// Only attributes declared directly on the member are used, not inherited ones.
			return info.GetCustomAttributes(typeof(ObjectNodeAttribute), false);
		}
	}
}
