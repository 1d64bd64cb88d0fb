/*
 * xUnit tests that run the built converter as a separate process and check what it prints and
 * writes. Run starts it under script and feeds one key so the closing Console.ReadKey returns. One
 * test converts sample.aip and reads the KML back to check styles, placemark names, visibility,
 * altitude modes and coordinates. The other passes three arguments and expects the syntax message
 * and no files. Each test works in its own new temp directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace aip2kml.Tests
{
    public class ProgramTests
    {
        private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.aip");

        // Runs the built aip2kml.dll as a user does. The program ends with Console.ReadKey, which
        // needs a terminal: script gives it one, and the key is written to script's input.
        private static string Run(string workDir, params string[] args)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "aip2kml.dll");
            // Each argument is wrapped in single quotes so the shell that script starts keeps a
            // path with spaces as one word.
            var command = string.Join(" ", new[] { "dotnet", dll }.Concat(args).Select(a => "'" + a + "'"));
            var start = new ProcessStartInfo("script") { WorkingDirectory = workDir, RedirectStandardInput = true, RedirectStandardOutput = true };
            // -q hides script's own messages, -e makes script exit with the child's code so the
            // exit-code check below sees dotnet's result, and /dev/null discards the typescript
            // file.
            foreach (var arg in new[] { "-qec", command, "/dev/null" }) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Reading starts before any input is written, so a full output pipe cannot stall the
            // child while the test waits.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write("x");
            // Closing input after the single key means the program gets end of input if it reads
            // anything more.
            process.StandardInput.Close();
            if (!process.WaitForExit(60000))
            {
                // true kills the whole tree, dotnet as well as script.
                process.Kill(true);
                throw new TimeoutException("aip2kml did not end: " + command);
            }
            Assert.Equal(0, process.ExitCode);
            return output.Result;
        }

        private static string NewDir()
        {
            // A fresh unique directory per call lets the second test expect an empty directory.
            return Directory.CreateTempSubdirectory("aip2kml").FullName;
        }

        private static void AssertPlacemark(XElement placemark, string styleUrl, string visibility)
        {
            Assert.Equal(styleUrl, (string)placemark.Element("styleUrl"));
            Assert.Equal(visibility, (string)placemark.Element("visibility"));
        }

        private static void AssertPolygon(XElement polygon, string altitudeMode, string coordinates)
        {
            Assert.Equal(altitudeMode, (string)polygon.Element("altitudeMode"));
            // Single fails unless the polygon holds exactly one coordinates element.
            Assert.Equal(coordinates, (string)polygon.Descendants("coordinates").Single());
        }

        [Fact]
        public void ConvertWritesOnePlacemarkPerDrawnAirspace()
        {
            var dir = NewDir();
            var kmlPath = Path.Combine(dir, "out.kml");

            Assert.Contains("Done", Run(dir, Sample, kmlPath));

            var document = XDocument.Load(kmlPath).Root!.Element("Document")!;
            // The KML document is named after the output path exactly as it was passed in.
            Assert.Equal(kmlPath, (string)document.Element("name"));
            Assert.Equal(new[] { "style_ctr", "style_tma", "style_ls" }, document.Elements("Style").Select(s => (string)s.Attribute("id")));
            var placemarks = document.Elements("Placemark").ToDictionary(p => (string)p.Element("name"));
            Assert.Equal(new[] { "CTR: SAMPLE CTR", "C: SAMPLE TMA", "RESTRICTED: SAMPLE R1" }, placemarks.Keys);

            // Floor 0: one polygon extruded from the ceiling, 4500 ft MSL.
            var ctr = placemarks["CTR: SAMPLE CTR"];
            AssertPlacemark(ctr, "#style_ctr", "1");
            var polygon = ctr.Element("Polygon")!;
            Assert.Equal("1", (string)polygon.Element("extrude"));
            // Coordinates are lon,lat,altitude in metres. The ring closes by repeating its first
            // point, and each tuple ends with a space.
            AssertPolygon(polygon, "absolute", "8.5,47.4,1371 8.6,47.4,1371 8.6,47.5,1371 8.5,47.4,1371 ");

            // An id in invisibleIds starts hidden; floor 2500 ft MSL, ceiling FL95.
            var tma = placemarks["C: SAMPLE TMA"];
            AssertPlacemark(tma, "#style_tma", "0");
            var polygons = tma.Element("MultiGeometry")!.Elements("Polygon").ToArray();
            Assert.Equal(2, polygons.Length);
            // With a nonzero floor the airspace becomes two flat polygons, the floor first and
            // then the ceiling.
            AssertPolygon(polygons[0], "absolute", "8.3,47.3,761 8.8,47.3,761 8.8,47.6,761 8.3,47.3,761 ");
            AssertPolygon(polygons[1], "absolute", "8.3,47.3,2895 8.8,47.3,2895 8.8,47.6,2895 8.3,47.3,2895 ");

            // Limits above ground: 1000 ft and 2000 ft GND.
            var restricted = placemarks["RESTRICTED: SAMPLE R1"];
            AssertPlacemark(restricted, "#style_ls", "1");
            polygons = restricted.Element("MultiGeometry")!.Elements("Polygon").ToArray();
            AssertPolygon(polygons[0], "relativeToGround", "8.7,47.2,304 8.75,47.2,304 8.75,47.25,304 8.7,47.2,304 ");
            AssertPolygon(polygons[1], "relativeToGround", "8.7,47.2,609 8.75,47.2,609 8.75,47.25,609 8.7,47.2,609 ");
        }

        [Fact]
        public void OtherArgumentCountPrintsSyntaxAndWritesNothing()
        {
            var dir = NewDir();

            var output = Run(dir, Sample, "out.kml", "extra");

            Assert.Contains("Syntax: aip2kml <inputFile>.aip <outputFile>.kml", output);
            // Nothing is written, not even an empty output file.
            Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
        }
    }
}
