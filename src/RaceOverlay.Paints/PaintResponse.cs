using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace RaceOverlay.Paints;

/// <summary>
/// Turns the server's XML answer into paint files; throws PaintFormatException for unreadable XML
/// or a wrong root, and returns an empty list when none are listed.
/// </summary>
public static class PaintResponse
{
    // No DTD and no external entities, just the parse.

    public static List<PaintFile> Parse(string xml)
    {
        XDocument doc;

        try
        {
            using StringReader text = new(xml);

            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };

            using XmlReader reader = XmlReader.Create(text, settings);

            // A DOCTYPE makes the reader throw an XmlException, reported below as a format error.
            doc = XDocument.Load(reader);
        }

        catch (XmlException x)
        {
            throw new PaintFormatException("the response isn't XML: " + x.Message, x);
        }

        // Any other root means the format changed, not that there are no paints.

        if (doc.Root?.Name != "cars")
        {
            throw new PaintFormatException("the server's own root isn't \"cars\".");
        }

        List<PaintFile> files = [];

        // A missing files element yields no paints, not an error.
        foreach (XElement list in doc.Root.Element("files")?.Elements("file") ?? [])
        {
            string id = (string?)list.Element("name") ?? "";
            string url = (string?)list.Element("downloadURL") ?? "";

            // A file needs a valid name, an absolute download address and an owner; others are skipped.

            if (
                !PaintPlan.Name.IsMatch(id)
                || !Uri.TryCreate(url, UriKind.Absolute, out Uri? address)
                || !long.TryParse(
                    (string?)list.Element("userID"),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long user
                )
            )
            {
                // Skipped entries don't stop the rest. NumberStyles.None takes digits only, so an
                // owner of "-5" or " 12" skips the file.
                continue;
            }

            // Team and length are optional: missing or unreadable, they read as zero.

            long.TryParse(
                (string?)list.Element("teamID"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long team
            );

            long.TryParse(
                (string?)list.Element("contentLength"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long length
            );

            // Missing path or type become empty strings.
            files.Add(
                new(
                    id,
                    address,
                    user,
                    team,
                    ((string?)list.Element("fullPath") ?? "").Trim(),
                    length,
                    ((string?)list.Element("contentType") ?? "").Trim()
                )
            );
        }

        return files;
    }
}
