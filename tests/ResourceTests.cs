/*
 * Resource tests open the installer assembly's embedded resources by manifest name. They check
 * that the brand and icon streams exist and that the window markup has the elements the code looks
 * up by name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace NorleNix.Setup.Tests {
    public class ResourceTests {
        [Fact]
        public void AssemblyCarriesWindowWithEveryElementTheCodeFinds() {
            var assembly = typeof(InstallerEngine).Assembly;
            foreach (string name in new[] { "NorleNix.Brand", "NorleNix.Icon" })
                using (var stream = assembly.GetManifestResourceStream(name)) Assert.NotNull(stream);
            XDocument window;
            using (var stream = assembly.GetManifestResourceStream("NorleNix.Window")) window = XDocument.Load(stream);
            // This is the XAML language namespace that holds the x:Name and x:Class attributes.
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            Assert.Equal("Window", window.Root.Name.LocalName);
            // The root must not carry an x:Class attribute.
            Assert.Null(window.Root.Attribute(x + "Class"));
            // ToDictionary throws on a repeated x:Name, so duplicate names also fail the test.
            var types = window.Descendants().Where(e => e.Attribute(x + "Name") != null)
                .ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
            var expected = new[] {
                ("Surface", "Grid"), ("Brand", "Image"), ("Close", "Button"), ("Welcome", "StackPanel"),
                ("Heading", "TextBlock"), ("Description", "TextBlock"), ("Settings", "StackPanel"), ("Folder", "TextBox"),
                ("Browse", "Button"), ("FolderError", "TextBlock"), ("ProgressSection", "StackPanel"), ("ProgressLabel", "TextBlock"),
                ("ProgressTrack", "Grid"), ("ProgressFill", "Border"), ("VersionLabel", "TextBlock"), ("Secondary", "Button"), ("Primary", "Button")
            };
            // GetValueOrDefault yields null for an absent name, so a missing element or one of
            // another type fails; extra named elements are allowed.
            foreach (var (name, type) in expected) Assert.Equal(type, types.GetValueOrDefault(name));
        }
    }
}
