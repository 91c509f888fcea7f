/*
 * Text helpers for email bodies: a rough HTML tag detector and line wrapping. WrapLines splits on
 * Environment.NewLine and wraps each line with WrapLine. WrapLine breaks at the last space within
 * the limit, or cuts hard at the limit when there is no space.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace WelteLio.Email.Utils
{
	public static class EmailUtils
	{
		/// <summary>
		/// The lazy match runs from "&lt;" to the first "&gt;", so any text such as "1 &lt; 2 &gt;
		/// 0" also counts as HTML.
		/// </summary>
		private static readonly Regex HtmlRegex = new Regex( "<(.|\\n)*?>", RegexOptions.Compiled );

		public static bool ContainsHtml( string text )
		{
			return HtmlRegex.IsMatch( text );
		}

		public static string WrapLines( string input, int limit )
		{
			// Input within the limit as a whole is returned untouched without being split.
			if ( input.Length <= limit )
			{
				return input;
			}

			var wrappedText = new StringBuilder( (int) ( input.Length * 1.1 ) );
			var lines = input.Split( new string[] { Environment.NewLine }, StringSplitOptions.None );
			for ( int i = 0; i < lines.Length; i++ )
			{
				wrappedText.Append( EmailUtils.WrapLine( lines[i], limit ) );
				if ( i < lines.Length - 1 )
				{
					wrappedText.Append( Environment.NewLine );
				}
			}
			return wrappedText.ToString();
		}
		public static string WrapLine( string input, int limit )
		{
			if ( input.Length <= limit )
			{
				return input;
			}

			var wrappedText = new StringBuilder( (int) ( input.Length * 1.1 ) );
			while ( input.Length > limit )
			{
				// Example with limit 10 and "hello world again": the first 10 characters, "hello
				// worl", have their last space at 5, giving "hello". The rest, "world again",
				// yields "world", then "again" remains. The space at each break is dropped.
				var cut = input.Substring( 0, limit ).LastIndexOf( " " );
				// if no opportunity to break length, get length
				if ( cut == -1 )
				{
					wrappedText.Append( input.Substring( 0, limit ) + Environment.NewLine );
					input = input.Substring( limit, input.Length - limit );
				}
				else
				{
					wrappedText.Append( input.Substring( 0, cut ) + Environment.NewLine );
					input = input.Substring( cut + 1, input.Length - ( cut + 1 ) );
				}
			}
			if ( input.Length > 0 )
			{
				wrappedText.Append( input );
			}

			return wrappedText.ToString();
		}
	}
}
