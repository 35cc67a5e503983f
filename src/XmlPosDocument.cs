/*
 * Records, for each element read by LoadFromFile, the file and line it came from. While Load runs,
 * the reader is kept as line info, and CreateElement, which Load calls for each element, takes the
 * current line number from it. Outside LoadFromFile the line info is null, so elements created at
 * any other time carry no FileLocation.
 */
using System.Xml;

namespace ALBELOR.Sys;

/// <summary>
/// An XmlDocument whose elements remember the file and line they were read from.
/// </summary>
public class XmlPosDocument : XmlDocument
{
    private string _File;
    private IXmlLineInfo _LineInfo;

    public void LoadFromFile(string path)
    {
        _File = path;
        using var reader = new XmlTextReader(path);
        _LineInfo = reader;
        try
        {
            Load(reader);
        }
        finally
        {
            // Cleared in finally, so elements created after a load, even one that failed, do not
            // read lines from a disposed reader.
            _LineInfo = null;
        }
    }

    public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
    {
        var elm = new XmlPosElement(prefix, localName, namespaceURI, this);
        if (_LineInfo != null)
            elm.FileLocation = new FileLocation(_File, _LineInfo.LineNumber);
        return elm;
    }
}

public class XmlPosElement : XmlElement
{
    public FileLocation FileLocation;

    internal XmlPosElement(string prefix, string localName, string namespaceURI, XmlDocument doc)
        : base(prefix, localName, namespaceURI, doc)
    {
    }
}
