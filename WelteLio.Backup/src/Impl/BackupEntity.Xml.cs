/*
 * Caches an approximate size for the entity's XML entry element, recomputes it when EntryElement
 * is replaced, and writes the element to an XmlWriter.
 */
using WelteLio.Storage;
using System.Xml;
using System.Xml.Linq;

namespace WelteLio.Backup.Impl
{
  public partial class BackupEntity : XmlTableServiceEntity
  {
    /// <summary>
    /// Sentinel meaning "not yet computed"; sizes computed below are never negative.
    /// </summary>
    private const int UnknownSize = -42;
    private int _approxEntitySize = UnknownSize;

    public override XElement EntryElement
    {
      set
      {
        base.EntryElement = value;
        _approxEntitySize = UnknownSize;
      }
    }

    public int RecalculateApproxEntitySize()
    {
      _approxEntitySize = UnknownSize;
      return GetApproxEntitySize();
    }

    public int GetApproxEntitySize()
    {
      if (EntryElement == null)
        return 0;
      if (_approxEntitySize == UnknownSize)
        _approxEntitySize = EntryElement.ToString().Length*2;
      return _approxEntitySize;
    }

    public void WriteTo(XmlWriter writer)
    {
      EntryElement.WriteTo(writer);
    }
  }
}
