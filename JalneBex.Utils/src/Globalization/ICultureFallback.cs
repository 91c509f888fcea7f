/*
 * Contract that picks a culture name from the available cultures for a lookup culture.
 */
using System.Globalization;

namespace JalneBex.Utils.Globalization
{
    public interface ICultureFallback
	{
        string Fallback(CultureInfo lookpuCulture, string[] availableCultures);
    }
}
