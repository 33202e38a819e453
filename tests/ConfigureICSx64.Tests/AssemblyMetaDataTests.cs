/*
 * Tests AssemblyMetaData against executables that TestInstall.Compile builds inside a TestInstall
 * folder, which is disposed at the end of each test. The tests cover the platform derived from the
 * PE and CLR headers, a null result for files that are not executables, and SetClrFlags changing
 * the flags field in place.
 */
using System.IO;
using Talrelor.Deployment.ConfigureICSx64;
using Xunit;

namespace Talrelor.Tests
{
    public class AssemblyMetaDataTests
    {
        [Fact]
        public void ReadFileTellsThePlatformOfEachKindOfImage()
        {
            using (var install = new TestInstall(false, false))
            {
                // An assembly compiled with no platform argument is managed, IL only and PE32, and
                // reads as AnyCpu.
                var anyCpu = AssemblyMetaData.ReadFile(TestInstall.Compile(Path.Combine(install.Root, "any.exe")));
                Assert.True(anyCpu.Managed);
                Assert.True(anyCpu.ILOnly);
                Assert.Equal(AssemblyMetaData.PEHeaderVersion.PE32, anyCpu.PEHeaderVer);
                Assert.Equal(AssemblyMetaData.TargetPlatform.AnyCpu, anyCpu.Platform);

                // The x86 platform argument sets the 32-bit-required flag, and Platform then
                // reports x86.
                var x86 = AssemblyMetaData.ReadFile(TestInstall.Compile(Path.Combine(install.Root, "x86.exe"), "x86"));
                Assert.True(x86.X86Required);
                Assert.Equal(AssemblyMetaData.TargetPlatform.x86, x86.Platform);

                // An x64 build differs in the header itself: it has a PE32+ optional header and
                // the x64 machine type.
                var x64 = AssemblyMetaData.ReadFile(TestInstall.Compile(Path.Combine(install.Root, "x64.exe"), "x64"));
                Assert.Equal(AssemblyMetaData.PEHeaderVersion.PE32Plus, x64.PEHeaderVer);
                Assert.Equal(AssemblyMetaData.MachineType.x64, x64.Machine);
                Assert.Equal(AssemblyMetaData.TargetPlatform.x64, x64.Platform);
            }
        }

        [Fact]
        public void ReadFileGivesNullForSmallAndNonExecutableFiles()
        {
            using (var install = new TestInstall(false, false))
            {
                string small = Path.Combine(install.Root, "small.exe");
                // A 1023-byte file of zeros and a 4096-byte text file both give null rather than
                // an exception.
                File.WriteAllBytes(small, new byte[1023]);
                Assert.Null(AssemblyMetaData.ReadFile(small));

                string text = Path.Combine(install.Root, "text.dll");
                File.WriteAllText(text, new string('x', 4096));
                Assert.Null(AssemblyMetaData.ReadFile(text));
            }
        }

        [Fact]
        public void SetClrFlagsWritesTheFlagsAndKeepsTheOthers()
        {
            using (var install = new TestInstall(false, false))
            {
                string exe = TestInstall.Compile(Path.Combine(install.Root, "any.exe"));
                var before = AssemblyMetaData.ReadFile(exe);

                // Adding X86REQUIRED to the existing flags must turn Platform into x86, while
                // IL-only and the CLR major version stay as they were.
                AssemblyMetaData.SetClrFlags(exe, (AssemblyMetaData.ClrFlags)before.Flags | AssemblyMetaData.ClrFlags.X86REQUIRED);

                var after = AssemblyMetaData.ReadFile(exe);
                Assert.Equal(before.Flags | (uint)AssemblyMetaData.ClrFlags.X86REQUIRED, after.Flags);
                Assert.True(after.ILOnly);
                Assert.Equal(AssemblyMetaData.TargetPlatform.x86, after.Platform);
                Assert.Equal(before.ClrMajorVersion, after.ClrMajorVersion);
            }
        }
    }
}
