/*
 * Contract for converting an HTML string into its plain-text form.
 */
namespace WelteLio.Email.Utils
{
	public interface IHtmlConverter
	{
		string ToPlainText( string html );
	}
}
