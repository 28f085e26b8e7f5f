using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Types
{
	/// <summary>
	/// Шрифт текстов стакана: гарнитура и размер в пунктах. Неизменяем, поэтому один экземпляр
	/// делят все представления. Метрики даны в пикселях (1/96 дюйма) и округлены до целых, чтобы
	/// строки текста ложились на направляющие: Height - высота прописных букв и цифр над базовой
	/// линией, Margin - отступ над и под ними, FullHeight = Height + 2 * Margin - высота строки.
	/// Тексты рисуются готовыми GlyphRun, обрезанными по ширине поля.
	/// </summary>
	[FontNode]
	internal sealed class Font
	{
		const string defaultFamily = "Tahoma";
		const double defaultSizePt = 8d;

		/// <summary>
		/// Шрифт по умолчанию: Tahoma, обычный, 8 пт.
		/// </summary>
		public static readonly Font Default = new Font(FontWeights.Normal.ToOpenTypeWeight(), defaultSizePt);

		readonly GlyphTypeface glyphTypeface;
		readonly IDictionary<int, ushort> charMap;
		/// <summary>
		/// Размер em в пикселях.
		/// </summary>
		readonly double emSize;

		public Typeface Typeface { get; private set; }
		public FontFamily Family { get; private set; }
		public double SizePt { get; private set; }
		public double Height { get; private set; }
		public double FullHeight { get; private set; }
		public double Margin { get; private set; }

		public Font(FontFamily family, FontWeight weight, FontStyle style, FontStretch stretch, double sizePt)
		{
			Family = family;
			SizePt = sizePt;
			Typeface = new Typeface(family, style, weight, stretch);
			emSize = sizePt * 96d / 72d;

			// Составной шрифт (например, "Global User Interface") своих глифов не имеет: тогда
			// текст рисуется тем же начертанием шрифта по умолчанию.
			if(!Typeface.TryGetGlyphTypeface(out glyphTypeface))
				new Typeface(new FontFamily(defaultFamily), style, weight, stretch)
					.TryGetGlyphTypeface(out glyphTypeface);
			charMap = glyphTypeface.CharacterToGlyphMap;

			Height = Math.Round(glyphTypeface.CapsHeight * emSize);
			// Нижний выносной элемент шрифта, но не меньше пикселя.
			Margin = Math.Max(1d, Math.Round((glyphTypeface.Height - glyphTypeface.Baseline) * emSize));
			FullHeight = Height + Margin * 2d;
		}

		/// <summary>
		/// Шрифт по умолчанию с заданной насыщенностью (OpenType, 1..999) и размером.
		/// </summary>
		public Font(int weight, double sizePt)
			: this(new FontFamily(defaultFamily), FontWeight.FromOpenTypeWeight(weight),
				FontStyles.Normal, FontStretches.Normal, sizePt)
		{
		}

		/// <summary>
		/// Шрифт по умолчанию с заданной насыщенностью и размером по умолчанию.
		/// </summary>
		public Font(int weight)
			: this(weight, defaultSizePt)
		{
		}

		ushort GetGlyph(char c)
		{
			ushort glyph;
			// Символ, которого нет в шрифте, рисуется глифом 0 (пустой прямоугольник).
			return charMap.TryGetValue(c, out glyph) ? glyph : (ushort)0;
		}

		/// <summary>
		/// Ширина текста в пикселях.
		/// </summary>
		public double GetTextWidth(string text)
		{
			double width = 0d;
			foreach(char c in text)
				width += glyphTypeface.AdvanceWidths[GetGlyph(c)] * emSize;
			return width;
		}

		/// <summary>
		/// Глифы и их ширины для начала текста, которое умещается в maxWidth (символы, не
		/// поместившиеся целиком, отбрасываются). Если не умещается ни одного, оба массива null,
		/// а totalWidth 0.
		/// </summary>
		public void InitGlyphs(string text, double maxWidth,
			out ushort[] glyphIndices, out double[] advanceWidths, out double totalWidth)
		{
			var glyphs = new ushort[text.Length];
			var widths = new double[text.Length];
			int n = 0;
			totalWidth = 0d;
			for(; n < text.Length; n++) {
				ushort glyph = GetGlyph(text[n]);
				double width = glyphTypeface.AdvanceWidths[glyph] * emSize;
				if(totalWidth + width > maxWidth)
					break;
				glyphs[n] = glyph;
				widths[n] = width;
				totalWidth += width;
			}

			if(n == 0) {
				glyphIndices = null;
				advanceWidths = null;
			}
			else {
				if(n < text.Length) {
					Array.Resize(ref glyphs, n);
					Array.Resize(ref widths, n);
				}
				glyphIndices = glyphs;
				advanceWidths = widths;
			}
		}

		/// <summary>
		/// Строка глифов с базовой точкой origin (левый край на базовой линии).
		/// </summary>
		public GlyphRun CreateGlyphRun(ushort[] glyphIndices, double[] advanceWidths, Point origin)
		{
			return new GlyphRun(glyphTypeface, 0, false, emSize, glyphIndices, origin,
				advanceWidths, null, null, null, null, null, null);
		}

		/// <summary>
		/// Текст от origin.X, обрезанный по maxWidth; null, если не умещается ни одного символа.
		/// </summary>
		public GlyphRun CreateLeftGlyphRun(string text, Point origin, double maxWidth)
		{
			return CreateAlignedGlyphRun(text, origin, maxWidth, 0d);
		}

		/// <summary>
		/// Текст по центру поля шириной maxWidth от origin.X, обрезанный по этой ширине.
		/// </summary>
		public GlyphRun CreateCenterGlyphRun(string text, Point origin, double maxWidth)
		{
			return CreateAlignedGlyphRun(text, origin, maxWidth, 0.5d);
		}

		/// <summary>
		/// Текст по правому краю поля шириной maxWidth от origin.X, обрезанный по этой ширине.
		/// </summary>
		public GlyphRun CreateRightGlyphRun(string text, Point origin, double maxWidth)
		{
			return CreateAlignedGlyphRun(text, origin, maxWidth, 1d);
		}

		/// <summary>
		/// Свободное место поля (maxWidth - ширина текста) отдается слева в доле align.
		/// </summary>
		GlyphRun CreateAlignedGlyphRun(string text, Point origin, double maxWidth, double align)
		{
			ushort[] glyphIndices;
			double[] advanceWidths;
			double totalWidth;

			InitGlyphs(text, maxWidth, out glyphIndices, out advanceWidths, out totalWidth);
			if(glyphIndices == null)
				return null;
			origin.X += (maxWidth - totalWidth) * align;
			return CreateGlyphRun(glyphIndices, advanceWidths, origin);
		}
	}
}
