/*
 * Converts an openAIP-style XML airspace file into a KML document. Main loads the input, writes
 * the KML root, and writes three shared styles first so that placemarks can refer to them by id.
 * It then parses each ASP element into an AirSpace struct and passes it to WriteAirspacePlacemark.
 * That method picks a style by category, skips unlisted categories, and emits one or two polygons.
 * getCoordString and getAltModeString turn the parsed altitude limits into KML altitudes in meters
 * and an altitude mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace aip2kml
{
    class Program
    {
        /// <summary>
        /// Airspace ids, compared with the parsed ID element, whose placemarks are written with
        /// visibility 0 so they start hidden in the viewer.
        /// </summary>
        private static int[] invisibleIds = { 52672, 52725, 52670, 52724, 57090, 57099, 57089, 57092 };

        static void Main(string[] args)
        {
            // Exactly two arguments are required; any other count prints usage, waits for a key
            // and writes nothing.
            if (args == null || args.Length != 2)
            {
                Console.Write("Syntax: aip2kml <inputFile>.aip <outputFile>.kml");
                Console.ReadKey();
                return;
            }

            var aipFilePath = args[0];
            var kmlFilePath = args[1];

            var aip = new XmlDocument();
            aip.Load(aipFilePath);

            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            using var writer = XmlWriter.Create(kmlFilePath, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("kml");
            writer.WriteAttributeString("xmlns", "gx", null, "http://www.google.com/kml/ext/2.2");
            writer.WriteAttributeString("xmlns", "kml", null, "http://www.opengis.net/kml/2.2");
            writer.WriteAttributeString("xmlns", "atom", null, "http://www.w3.org/2005/Atom");
            writer.WriteStartElement("Document");
            writer.WriteElementString("name", kmlFilePath);

            writeStyles(writer);

            // Each indexer returns the first child with that name, so a file without OPENAIP or
            // AIRSPACES throws before any placemark is written. GetElementsByTagName matches ASP
            // elements at any depth below AIRSPACES.
            var elements = aip["OPENAIP"]["AIRSPACES"].GetElementsByTagName("ASP");
            foreach (XmlElement aipAirspace in elements)
            {
                var airspace = new AirSpace();
                airspace.ParseFromAip(aipAirspace);
                WriteAirspacePlacemark(writer, airspace);
            }
        
            // Closes Document, then kml, in reverse order of opening.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
            Console.Write("Done");
            Console.ReadKey();
        }

        private static void WriteAirspacePlacemark(XmlWriter writer, AirSpace airspace)
        {
            var styleId = string.Empty;
            // Only seven categories are kept. For example, "D" maps to the shared "#style_tma",
            // and a category such as "GLIDING" returns before anything is written.
            switch (airspace.category)
            {
                case "CTR": styleId = "#style_ctr"; break;
                case "C": styleId = "#style_tma"; break;
                case "D": styleId = "#style_tma"; break;
                case "E": styleId = "#style_tma"; break;
                case "DANGER": styleId = "#style_ls"; break;
                case "RESTRICTED": styleId = "#style_ls"; break;
                case "PROHIBITED": styleId = "#style_ls"; break;
                default: return; // don't include any other airspace categories
            }

            writer.WriteStartElement("Placemark");
            writer.WriteElementString("name", airspace.category + ": " + airspace.name);
            writer.WriteElementString("styleUrl", styleId);
            writer.WriteElementString("visibility", invisibleIds.Contains(airspace.id) ? "0" : "1");
            // Only the numeric value is tested, so a zero lower limit in any unit or reference
            // counts as ground-based. Such airspace becomes one polygon at the upper altitude,
            // extruded down to form a solid block.
            if (airspace.lowerLimit.value == 0)
            {
                writer.WriteStartElement("Polygon");
                writer.WriteElementString("extrude", "1");
                writer.WriteElementString("tesselate", "1");
                writer.WriteElementString("altitudeMode", getAltModeString(airspace.upperLimit));
                writer.WriteStartElement("outerBoundaryIs");
                writer.WriteStartElement("LinearRing");
                writer.WriteElementString("coordinates", getCoordString(airspace, true));
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else
            {
                // A raised airspace gets two flat, non-extruded polygons, a floor at the lower
                // limit and a ceiling at the upper one, each with its own altitude mode.
                writer.WriteStartElement("MultiGeometry");
                writer.WriteStartElement("Polygon");
                writer.WriteElementString("tesselate", "1");
                writer.WriteElementString("altitudeMode", getAltModeString(airspace.lowerLimit));
                writer.WriteStartElement("outerBoundaryIs");
                writer.WriteStartElement("LinearRing");
                writer.WriteElementString("coordinates", getCoordString(airspace, false));
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("Polygon");
                writer.WriteElementString("tesselate", "1");
                writer.WriteElementString("altitudeMode", getAltModeString(airspace.upperLimit));
                writer.WriteStartElement("outerBoundaryIs");
                writer.WriteStartElement("LinearRing");
                writer.WriteElementString("coordinates", getCoordString(airspace, true));
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static string getCoordString(AirSpace airspace, bool isUpper)
        {
            // Any unit other than "FL" is treated as feet. A flight level is hundreds of feet, so
            // FL 95 gives 95 / 3.28084 × 100 ≈ 2895.6, floored to 2895 meters.
            var feetPerMeter = 3.28084;
            var limit = isUpper ? airspace.upperLimit : airspace.lowerLimit;
            var alt = limit.value / feetPerMeter;
            if (limit.unit == "FL") alt *= 100;
            var altStr = Math.Floor(alt).ToString(CultureInfo.InvariantCulture); // altitude in meters

            StringBuilder sb = new StringBuilder();
            // KML expects longitude,latitude,altitude per vertex, with spaces between vertices.
            // Every vertex gets the same altitude, and the string keeps a trailing space.
            foreach (var coord in airspace.polygon)
            {
                sb.Append(coord.longitude.ToString(CultureInfo.InvariantCulture)).Append(",");
                sb.Append(coord.latitude.ToString(CultureInfo.InvariantCulture)).Append(",");
                sb.Append(altStr).Append(" ");
            }
            return sb.ToString();
        }

        private static string getAltModeString(AirSpace.AltLimit altLimit)
        {
            // Only the exact reference "GND" is ground-relative; "MSL" and any other or unknown
            // value fall back to absolute.
            if (altLimit.reference == "GND") return "relativeToGround";
            else return "absolute"; // MSL
        }

        /// <summary>
        /// Defines the three styles whose ids match the styleUrl values, minus the leading "#". KML
        /// colors are aabbggrr hex, so "ff0000ff" is opaque red and the "40" alpha prefix makes the
        /// fills about one quarter opaque.
        /// </summary>
        private static void writeStyles(XmlWriter writer)
        {
            writer.WriteStartElement("Style");
            writer.WriteAttributeString("id", "style_ctr");
            writer.WriteStartElement("LineStyle");
            writer.WriteElementString("color", "ffff5555");
            writer.WriteElementString("width", "3");
            writer.WriteEndElement();
            writer.WriteStartElement("PolyStyle");
            writer.WriteElementString("color", "7fff5555");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("Style");
            writer.WriteAttributeString("id", "style_tma");
            writer.WriteStartElement("LineStyle");
            writer.WriteElementString("color", "ff00aa00");
            writer.WriteElementString("width", "3");
            writer.WriteEndElement();
            writer.WriteStartElement("PolyStyle");
            writer.WriteElementString("color", "4000aa00");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("Style");
            writer.WriteAttributeString("id", "style_ls");
            writer.WriteStartElement("LineStyle");
            writer.WriteElementString("color", "ff0000ff");
            writer.WriteElementString("width", "3");
            writer.WriteEndElement();
            writer.WriteStartElement("PolyStyle");
            writer.WriteElementString("color", "400000ff");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Creates the child in the same owner document as the parent and sets its text only when
        /// the text is non-null. It then appends the child and returns it, so further children can
        /// be added to it.
        /// </summary>
        private static XmlElement AppendChildElement(XmlElement element, string childElementName, string childElementText)
        {
            XmlElement child = element.OwnerDocument.CreateElement(childElementName);
            if (childElementText != null) child.InnerText = childElementText;
            element.AppendChild(child);
            return child;
        }

        private struct LatLong
        {
            public double latitude, longitude;
            /// <summary>
            /// Expects "longitude latitude" separated by a single space. Trim removes the
            /// whitespace left by the comma split, but a doubled inner space would yield an empty
            /// token, and the parse would throw.
            /// </summary>
            public void ParseFromString(string s)
            {
                var trimmed = s.Trim();
                var coords = trimmed.Split(' ');
                latitude = double.Parse(coords[1], CultureInfo.InvariantCulture);
                longitude = double.Parse(coords[0], CultureInfo.InvariantCulture);
            }
        }

        private struct AirSpace
        {
            public int id;
            public string category;
            public string country;
            public string name;
            public AltLimit upperLimit;
            public AltLimit lowerLimit;
            public List<LatLong> polygon;

            public void ParseFromAip(XmlElement aipAirspace)
            {
                // Any missing child element or attribute throws on parse, so one incomplete
                // airspace aborts the whole file; the output keeps only the airspaces before it.
                id = int.Parse(aipAirspace["ID"].InnerText);
                // CATEGORY is read from an attribute of ASP, while the other fields come from
                // child elements.
                category = aipAirspace.Attributes["CATEGORY"].Value;
                country = aipAirspace["COUNTRY"].InnerText;
                name = aipAirspace["NAME"].InnerText;
                upperLimit.ParseFromAip(aipAirspace["ALTLIMIT_TOP"]);
                lowerLimit.ParseFromAip(aipAirspace["ALTLIMIT_BOTTOM"]);

                // The polygon text is a comma-separated list of vertices, parsed in order. A
                // trailing comma leaves an empty segment, which throws in ParseFromString.
                polygon = new List<LatLong>();
                var polygonString = aipAirspace["GEOMETRY"]["POLYGON"].InnerText;
                var parts = polygonString.Split(',');
                foreach (var llString in parts)
                {
                    var ll = new LatLong();
                    ll.ParseFromString(llString);
                    polygon.Add(ll);
                }
            }

            public struct AltLimit
            {
                public string reference, unit;
                /// <summary>
                /// The raw limit in its own unit, not yet converted; int.Parse rejects fractional
                /// values.
                /// </summary>
                public int value;
                public void ParseFromAip(XmlElement altLimit)
                {
                    // REFERENCE comes from the limit element itself, while UNIT and the number
                    // come from its ALT child.
                    reference = altLimit.Attributes["REFERENCE"].Value;
                    unit = altLimit["ALT"].Attributes["UNIT"].Value;
                    value = int.Parse(altLimit["ALT"].InnerText);
                }
            }
        }
    }
}
