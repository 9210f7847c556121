/*
 * Converts a string of light HTML into a FormattedString by walking the tag matches in order. The
 * text between tags becomes spans, styled by counters of the bold and italic tags currently open.
 * Each tag only moves those counters or adds a line break. A null or non-string value gives an
 * empty FormattedString, and the conversion works one way only.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace PriviLia.Helpers
{
    /// <summary>
    /// Turns the simple markup of a FAQ answer into label spans: &lt;b&gt; bold, &lt;i&gt; italic and
    /// &lt;br&gt; line breaks; entities are decoded and other tags are dropped.
    /// </summary>
    public class HtmlLabelConverter : IValueConverter
    {
        /// <summary>
        /// Group 1 is the slash of a closing tag and group 2 is the tag name; attributes and a
        /// self-closing slash are swallowed by the character class up to the closing angle bracket.
        /// </summary>
        static readonly Regex Tag = new Regex(@"<\s*(/?)\s*(\w+)[^>]*>");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var formatted = new FormattedString();
            var markup = value as string ?? string.Empty;
            // Counters rather than flags let nested tags work: in <b>a<b>b</b>c</b> the count is 1
            // after the first close, so c is still bold.
            int bold = 0, italic = 0, position = 0;
            foreach (Match tag in Tag.Matches(markup))
            {
                // Text before the tag takes the styling in force before the tag acts.
                AddSpan(formatted, markup.Substring(position, tag.Index - position), bold, italic);
                position = tag.Index + tag.Length;
                int step = tag.Groups[1].Value == "/" ? -1 : 1;
                switch (tag.Groups[2].Value.ToLowerInvariant())
                {
                    case "b":
                    case "strong":
                        // The count is clamped at zero, so a stray closing tag cannot make later
                        // opening tags cancel out.
                        bold = Math.Max(0, bold + step);
                        break;
                    case "i":
                    case "em":
                        italic = Math.Max(0, italic + step);
                        break;
                    case "br":
                        // A closing br also adds a break, because the slash is ignored for br.
                        AddSpan(formatted, "\n", 0, 0);
                        break;
                }
            }
            // This is the text after the last tag; with no tags at all it is the whole string as
            // one span.
            AddSpan(formatted, markup.Substring(position), bold, italic);
            return formatted;
        }

        static void AddSpan(FormattedString formatted, string text, int bold, int italic)
        {
            if (text.Length == 0)
            {
                return;
            }
            var attributes = (bold > 0 ? FontAttributes.Bold : FontAttributes.None) | (italic > 0 ? FontAttributes.Italic : FontAttributes.None);
            // Decoding each span after the split means an encoded &lt;b&gt; shows as text instead
            // of acting as a tag.
            formatted.Spans.Add(new Span { Text = WebUtility.HtmlDecode(text), FontAttributes = attributes });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
