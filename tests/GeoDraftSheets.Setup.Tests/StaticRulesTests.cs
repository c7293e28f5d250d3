/*
 * Tests for the static checks in ProductDetector: mapping a host version to a product year,
 * reading the target runtime from a runtime config file, and spotting an x64 executable. Each test
 * works on files written into its own temporary folder.
 */
using System;
using System.IO;
using GeoDraftSheets.Setup;
using Xunit;

namespace GeoDraftSheets.Setup.Tests
{
    public class StaticRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, uniquely named
        /// folder. Dispose deletes it recursively.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "gd-setup-" + Guid.NewGuid().ToString("N"));
        public StaticRulesTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        string Write(string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }
        string Write(string name, string text) { var path = Path.Combine(folder, name); File.WriteAllText(path, text); return path; }

        [Fact]
        public void HostVersionsMapToSupportedYearsOnly()
        {
            Assert.Equal(2024, ProductDetector.YearFromHost(24, 3));
            Assert.Equal(2025, ProductDetector.YearFromHost(25, 0));
            Assert.Equal(2026, ProductDetector.YearFromHost(25, 1));
            Assert.Equal(2027, ProductDetector.YearFromHost(26, 0));
            // Version 24.2 comes before the first supported release, so it maps to 0.
            Assert.Equal(0, ProductDetector.YearFromHost(24, 2));
        }

        [Fact]
        public void RuntimeComesFromTheHostsRuntimeConfig()
        {
            // A bare "net8.0" tfm gets "-windows" appended, while one that already ends in
            // "-windows" comes back unchanged.
            Assert.Equal("net8.0-windows", ProductDetector.ReadRuntime(Write("a.json", "{\"runtimeOptions\":{\"tfm\":\"net8.0\"}}")));
            Assert.Equal("net10.0-windows", ProductDetector.ReadRuntime(Write("b.json", "{\"runtimeOptions\":{\"tfm\":\"net10.0-windows\"}}")));
            // An unsupported runtime and a config with no tfm are rejected with an exception
            // rather than a default value.
            Assert.Throws<InvalidDataException>(() => ProductDetector.ReadRuntime(Write("c.json", "{\"runtimeOptions\":{\"tfm\":\"net9.0\"}}")));
            Assert.Throws<InvalidDataException>(() => ProductDetector.ReadRuntime(Write("d.json", "{\"other\":1}")));
            Assert.Throws<FileNotFoundException>(() => ProductDetector.ReadRuntime(Path.Combine(folder, "missing.json")));
        }

        [Fact]
        public void OnlyAnAmd64PortableExecutableCountsAsX64()
        {
            byte[] Pe(ushort machine)
            {
                var bytes = new byte[256];
                // Offset 60 holds the PE header's file offset, here 128. "PE" goes there, and the
                // machine field sits four bytes later, at 132.
                bytes[0] = (byte)'M'; bytes[1] = (byte)'Z'; bytes[60] = 128;
                bytes[128] = (byte)'P'; bytes[129] = (byte)'E';
                BitConverter.GetBytes(machine).CopyTo(bytes, 132);
                return bytes;
            }
            // 0x8664 is the PE machine code for AMD64 and 0x014C is the code for i386.
            Assert.True(ProductDetector.IsAmd64(Write("x64.exe", Pe(0x8664))));
            Assert.False(ProductDetector.IsAmd64(Write("x86.exe", Pe(0x014C))));
            Assert.False(ProductDetector.IsAmd64(Write("short.exe", new byte[] { (byte)'M', (byte)'Z' })));
            // Bytes 255 and 1 form the little-endian offset 511, which lies past the end of the
            // 256-byte file.
            var outOfRange = Pe(0x8664); outOfRange[60] = 255; outOfRange[61] = 1;
            Assert.False(ProductDetector.IsAmd64(Write("offset.exe", outOfRange)));
        }
    }
}
