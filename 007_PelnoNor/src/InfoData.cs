/*
 * Holds one item's metadata as strings plus a date. HasAttribute reads Attribute as a decimal
 * integer bit mask.
 */
using System;

namespace PelnoNor;

public class InfoData
{
    public string Guid { get; set; }
    public string Attribute { get; set; }
    public string FileSize { get; set; }
    public string LastModified { get; set; }
    public string Path { get; set; }
    public DateTime Date { get; set; }

    public bool HasAttribute(ObjectAttribute attribute)
    {
        if (string.IsNullOrEmpty(Attribute)) return false;
        // Empty or null means no bits set. Example: "5" & 4 is nonzero, so it returns true.
        return ((Convert.ToInt32(Attribute) & (int)attribute) != 0);
    }
}
