using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

//================================================================================================
//  File:    TileUiDefinition.cs
//  Purpose: The uiDefinition resource a driver registers for a room or home tile.
//================================================================================================
// Holds the tile's UI definition and rewrites its showinroompage / showinhomepage flags.
//*************************************************************************************************
public class TileUiDefinition
{
    /// <summary>
    /// Only the first &lt;tile ...&gt; opening tag is read or rewritten; a tile inside a comment or
    /// CDATA would also be matched.
    /// </summary>
    private static readonly Regex TileTag = new Regex(@"<tile\b[^>]*>", RegexOptions.IgnoreCase);

    // XML shared by every instance, keyed by the definition path and, for a rewritten tile, the
    // visibility flags as well.
    private static readonly Dictionary<string, string> SharedXml = new Dictionary<string, string>();
    private static readonly object SharedLock = new object();

    private readonly string _path;
    private readonly string _baseXml;
    private readonly CachedPropertyInstance _property;

    private bool _inRoom;
    private bool _inHome;

    //-------------------------------------------------------------------------------------------
    // The definition is read once, here.
    public TileUiDefinition(string uiDefinitionPath, IComponentLogger logger)
    {
        _path = uiDefinitionPath;
        UiDefinitionProperty file = new UiDefinitionProperty(uiDefinitionPath, logger);
        DriverEntityValue? read = file.GetValue(null, null);
        // Shared returns the first XML stored under this path, so every instance for the same
        // definition uses the same string even if the file changed since.
        _baseXml = Shared(uiDefinitionPath, read.HasValue ? read.Value.GetValue<string>() : null);

        _property = new CachedPropertyInstance(file.Definition, file.Metadata);
        _property.Value = new DriverEntityValue(_baseXml);

        // Without the attribute, a tile counts as shown on the room page and not on the home page;
        // these starting flags decide whether the first Update has anything to do.
        _inRoom = ReadFlag("showinroompage", true);
        _inHome = ReadFlag("showinhomepage", false);
    }

    //-------------------------------------------------------------------------------------------
    public CachedPropertyInstance Property
    {
        get { return _property; }
    }

    // Rewrites the tile tag for this project.  Returns the new XML when the visibility changed,
    // null when it did not (so the host does not get the same resource sent twice).
    public string Update(bool inRoom, bool inHome)
    {
        if (string.IsNullOrEmpty(_baseXml) || (inRoom == _inRoom && inHome == _inHome))
        {
            return null;
        }

        try
        {
            // The key includes both flags, so each visibility combination of one definition is
            // rewritten once and reused by every instance.
            string sharedKey = _path + "|" + inRoom + "|" + inHome;
            string changed;
            lock (SharedLock) { SharedXml.TryGetValue(sharedKey, out changed); }
            if (changed == null)
            {
                Match tag = TileTag.Match(_baseXml);
                if (!tag.Success)
                {
                    Log.Error("UI definition has no <tile>: tile visibility not applied");
                    return null;
                }
                string updated = SetAttribute(SetAttribute(tag.Value, "showinroompage", inRoom), "showinhomepage", inHome);
                // Only the tag is replaced; the rest of the XML is kept byte for byte around it.
                changed = Shared(sharedKey, _baseXml.Substring(0, tag.Index) + updated + _baseXml.Substring(tag.Index + tag.Length));
            }

            // The flags change only after the new XML exists, so a failed rewrite leaves the old
            // state and a later call will try again.
            _inRoom = inRoom;
            _inHome = inHome;
            // The property holds the XML now in use.
            _property.Value = new DriverEntityValue(changed);
            return changed;
        }
        catch (Exception e)
        {
            Log.Error("Applying tile visibility FAILED: " + e.Message);
            return null;
        }
    }

    //-------------------------------------------------------------------------------------------
    // Returns the XML everyone should send, after recording it under this key if nobody had.
    private static string Shared(string key, string xml)
    {
        if (xml == null) { return null; }
        lock (SharedLock)
        {
            string existing;
            if (SharedXml.TryGetValue(key, out existing))
            {
                return existing;
            }
            SharedXml[key] = xml;
            return xml;
        }
    }

    // Sets a "#true" / "#false" attribute on the tag, replacing it if present, adding it if not.
    private static string SetAttribute(string tag, string name, bool value)
    {
        string replacement = name + "=\"" + (value ? "#true" : "#false") + "\"";
        // The name goes into the pattern unescaped, so it has to be a plain attribute name; \b
        // keeps e.g. "xshowinroompage" from matching.
        Regex existing = new Regex(@"\b" + name + @"\s*=\s*""[^""]*""", RegexOptions.IgnoreCase);
        if (existing.IsMatch(tag))
        {
            return existing.Replace(tag, replacement, 1);
        }
        // A self-closing tag gets the attribute before "/>", otherwise before ">", e.g. "<tile
        // a=\"1\"/>" becomes "<tile a=\"1\" showinroompage=\"#true\"/>".
        int close = tag.EndsWith("/>") ? tag.Length - 2 : tag.Length - 1;
        return tag.Substring(0, close).TrimEnd() + " " + replacement + tag.Substring(close);
    }

    private bool ReadFlag(string name, bool defaultValue)
    {
        if (string.IsNullOrEmpty(_baseXml))
        {
            return defaultValue;
        }
        Match tag = TileTag.Match(_baseXml);
        Match attribute = tag.Success ? Regex.Match(tag.Value, @"\b" + name + @"\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase) : Match.Empty;
        // Anything other than "#true", in any case, reads as false when the attribute is present.
        return attribute.Success ? attribute.Groups[1].Value.Equals("#true", StringComparison.OrdinalIgnoreCase) : defaultValue;
    }
}
