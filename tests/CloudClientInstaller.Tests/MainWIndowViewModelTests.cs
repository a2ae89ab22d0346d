/*
 * xUnit tests of MainWIndowViewModel cover two things: how setting Prefix derives Domain, and how
 * ExtractZipFileToDirectory unpacks an archive with overwrite on. Each extraction test builds its
 * own zip in a fresh temp folder through the two private helpers, then checks the files on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Cyritia.Tools.CloudClientInstaller.Tests
{
    public class MainWIndowViewModelTests
    {
        /// <summary>
        /// Setting Prefix must also raise PropertyChanged for Domain, since Domain is derived from
        /// it and bindings would otherwise keep the old value.
        /// </summary>
        [Fact]
        public void BareCloudNameGetsCyritiaDomainAndRaisesDomainChange()
        {
            var viewModel = new MainWIndowViewModel();
            var changed = new List<string>();
            viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            viewModel.Prefix = "acme";

            Assert.Equal(".cyritia.cloud", viewModel.Domain);
            Assert.Contains("Domain", changed);
        }

        /// <summary>
        /// Each case holds a dot, a slash or a colon, and with any of them Domain must come out
        /// empty instead of the default suffix.
        /// </summary>
        [Theory]
        [InlineData("acme.example.com")]
        [InlineData("acme/instance")]
        [InlineData("http:acme")]
        public void CloudNameThatIsAnAddressGetsNoDomain(string prefix)
        {
            var viewModel = new MainWIndowViewModel { Prefix = prefix };

            Assert.Equal("", viewModel.Domain);
        }

        [Fact]
        public void ExtractWithOverwriteCreatesFoldersAndReplacesOlderFiles()
        {
            var root = NewTempFolder();
            var zipPath = Path.Combine(root, "client.zip");
            WriteZip(zipPath, new Dictionary<string, string>
            {
                { "Cyritia.Main.Client.exe", "exe" },
                { "lib/Core.dll", "new core" },
                { "lib/de/Strings.resources.dll", "strings" },
            });
            var destination = Path.Combine(root, "Client");
            Directory.CreateDirectory(Path.Combine(destination, "lib"));
            // The old file is longer than the new content, so the assertion below catches a write
            // that replaces bytes without truncating the rest.
            File.WriteAllText(Path.Combine(destination, "lib", "Core.dll"), "old core, longer than the new one");

            // The lib/de folder does not exist yet, so extraction must create intermediate
            // directories itself.
            new MainWIndowViewModel().ExtractZipFileToDirectory(zipPath, destination, true);

            Assert.Equal("exe", File.ReadAllText(Path.Combine(destination, "Cyritia.Main.Client.exe")));
            Assert.Equal("new core", File.ReadAllText(Path.Combine(destination, "lib", "Core.dll")));
            Assert.Equal("strings", File.ReadAllText(Path.Combine(destination, "lib", "de", "Strings.resources.dll")));
        }

        [Fact]
        public void ExtractWithOverwriteRefusesEntryOutsideTheFolder()
        {
            var root = NewTempFolder();
            var zipPath = Path.Combine(root, "client.zip");
            // This entry name would resolve into root, outside destination, so extraction must
            // throw IOException and write nothing there.
            WriteZip(zipPath, new Dictionary<string, string> { { "../x.txt", "escaped" } });
            var destination = Path.Combine(root, "Client");

            Assert.Throws<IOException>(() => new MainWIndowViewModel().ExtractZipFileToDirectory(zipPath, destination, true));
            Assert.False(File.Exists(Path.Combine(root, "x.txt")));
        }

        private static string NewTempFolder()
        {
            // A random name under the temp path keeps runs from colliding with one another.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void WriteZip(string zipPath, Dictionary<string, string> files)
        {
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Disposing the writer closes the entry stream before the next entry is
                    // created, which Create mode requires.
                    using (var writer = new StreamWriter(archive.CreateEntry(file.Key).Open(), Encoding.UTF8))
                    {
                        writer.Write(file.Value);
                    }
                }
            }
        }
    }
}
