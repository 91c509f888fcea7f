using System.Net;
using System.Text.RegularExpressions;

namespace WelteLio.Email.Utils
{
	/// <summary>
	/// Plain text from HTML: scripts and styles dropped, line breaks for breaks and block ends,
	/// tags removed, entities decoded, spaces folded.
	/// </summary>
	public class DefaultHtmlConverter : IHtmlConverter
	{
		public string ToPlainText( string html )
		{
			if (string.IsNullOrEmpty(html))
				return html;

			var text = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			text = Regex.Replace(text, @"\s+", " ");
			text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr|h[1-6]|table|ul|ol)\s*>", "\n", RegexOptions.IgnoreCase);
			text = Regex.Replace(text, @"<[^>]*>", "");
			text = WebUtility.HtmlDecode(text);
			text = Regex.Replace(text, @"[ \t]*\n[ \t]*", "\n");
			return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
		}
	}
}
