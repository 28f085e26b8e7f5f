using System;
using System.Xml.Serialization;

namespace TaldaNix.Workspace.OldScheme
{
	/// <summary>
	/// Представляет упрощенный экземпляр класса <see cref="System.Windows.Media.SolidColorBrush"/>.
	/// </summary>
	public struct XBrush : IXmlSerializable
	{
		/// <summary>
		/// Имя атрибута со значением цвета.
		/// </summary>
		private const string cnColor = "Color";

		/// <summary>
		/// Служебный экземпляр класса <see cref="System.Windows.Media.SolidColorBrush"/>.
		/// </summary>
		private System.Windows.Media.SolidColorBrush brush;

		/// <summary>
		/// Записывает заданный экземпляр <see cref="System.Windows.Media.SolidColorBrush"/> в формате
		/// арггумента для представления заданного объекта <see cref="System.Xml.XmlWriter"/>.
		/// Записанное значение может быть прочитано методом <see cref="XBrush.Read"/>.
		/// </summary>
		/// <param name="writer">Объект <see cref="System.Xml.XmlWriter"/>, представленный в создании.</param>
		/// <param name="brush">Записываемый объект <see cref="System.Windows.Media.SolidColorBrush"/>.</param>
		/// <exception cref="System.ArgumentNullException">
		/// Значения аргументов не указаны.
		/// </exception>
		/// <exception cref="System.Xml.XmlException">
		/// Ошибка в заданном значении.
		/// </exception>
		public static void Write(System.Xml.XmlWriter writer, System.Windows.Media.SolidColorBrush brush)
		{
			// Packs the colour as ARGB with alpha in the top byte, written as eight hex digits;
			// opaque red (A=255, R=255, G=0, B=0) becomes "ffff0000". An alpha of 128 or more
			// makes the int negative, and "x8" still prints all 32 bits.
			System.Windows.Media.Color c = brush.Color;
			writer.WriteAttributeString(cnColor, (c.A << 24
				| c.R << 16 | c.G << 8 | c.B).ToString("x8"));
		}

		/// <summary>
		/// Считывает экземпляр <see cref="System.Windows.Media.SolidColorBrush"/> из заданного
		/// объекта <see cref="System.Xml.XmlReader"/> в формате аргументов.
		/// Значение элемента данного объекта может быть записано методом <see cref="XBrush.Write"/>.
		/// </summary>
		/// <param name="reader">Объект <see cref="System.Xml.XmlReader"/>, представленный в создании.</param>
		/// <returns>Объект класса <see cref="System.Windows.Media.SolidColorBrush"/>.</returns>
		/// <exception cref="System.ArgumentNullException">
		/// Значения аргументов не указаны.
		/// </exception>
		/// <exception cref="System.Xml.XmlException">
		/// <para>1) Параметры способа чтения объекта отключены;</para>
		/// -или-
		/// <para>2) В качестве допустимого значения получено <c>null</c>;</para>
		/// -или-
		/// <para>3) Разобранное значение не входит в диапазон другой стороны;</para>
		/// -или-
		/// <para>4) В ходе действия произошла ошибка в значении выражения.</para>
		/// </exception>
		public static System.Windows.Media.SolidColorBrush Read(System.Xml.XmlReader reader)
		{
			// HexNumber accepts all eight digits even when the top bit is set, so "ffff0000"
			// parses to a negative int. A missing attribute gives null, and int.Parse throws on
			// it.
			int v = int.Parse(reader.GetAttribute(cnColor),
				System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo);
			// Each shift followed by a byte cast keeps only that channel's 8 bits, which reverses
			// the packing done in Write.
			return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
				(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v));
		}

		/// <summary>
		/// Служебный метод.
		/// </summary>
		/// <param name="xb">Источник преобразования
		/// объекта <see cref="XBrush"/>.</param>
		/// <returns>Объект класса <see cref="System.Windows.Media.SolidColorBrush"/>.</returns>
		public static implicit operator System.Windows.Media.SolidColorBrush(XBrush xb)
		{
			// A default XBrush holds no brush, so this conversion returns null for it.
			return xb.brush;
		}

		/// <summary>
		/// Возвращает значение, определяющее цвет данной кисти.
		/// </summary>
		/// <value>
		/// Свойство возвращает значение, определяющее цвет
		/// данного объекта <see cref="System.Windows.Media.SolidColorBrush"/>.
		/// </value>
		public System.Windows.Media.Color Color
		{
			get { return this.brush.Color; }
		}

		/// <summary>
		/// Инициализирует экземпляр класса <see cref="XBrush"/> с заданным значением цвета.
		/// </summary>
		/// <param name="color">Значение, устанавливающее свойство <see cref="XBrush.Color"/>.</param>
		public XBrush(System.Windows.Media.Color color)
		{
			this.brush = new System.Windows.Media.SolidColorBrush(color);
			// Freezing makes the shared brush immutable and usable from other threads; callers
			// that need to change it must use Clone.
			this.brush.Freeze();
		}

		/// <summary>
		/// Создает копию данной кисти.
		/// </summary>
		/// <returns>Копия данной кисти.</returns>
		public System.Windows.Media.SolidColorBrush Clone()
		{
			// The clone is unfrozen, so changing it leaves this brush untouched.
			return this.brush.Clone();
		}

		#region IXmlSerializable Implementations

		System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
		{
			return null;
		}

		void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
		{
			Write(writer, this.brush);
		}

		void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
		{
			this.brush = Read(reader);
			reader.Skip();
			// Frozen again so that deserialized brushes behave like constructed ones.
			this.brush.Freeze();
		}

		#endregion IXmlSerializable Implementations
	}
}
