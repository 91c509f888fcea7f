using System;
using System.Collections.Generic;

namespace JalneBex.Utils.Globalization
{
    /// <summary>
    /// Texts by their code.
    /// </summary>
    [Serializable]
    public class TextDictionary : Dictionary<string, string>
    {
    }
}
