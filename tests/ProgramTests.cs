namespace TestIO.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Xunit;

    // One class, so the tests run one at a time: they swap the console's output.
    public class ProgramTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        [Fact]
        public void FlashWritesTheImageAndPadsWithErasedBytes()
        {
            byte[] image = new byte[40000];
            new Random(7).NextBytes(image);
            File.WriteAllBytes(Path.Combine(Folder, "flash-test.bin"), image);

            // Run where the program's own base folder ends with a separator, as an exe's does.
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            AppDomain domain = AppDomain.CreateDomain("flash", null, setup);
            domain.DoCallBack(FlashAndReadBack);
            string output = (string)domain.GetData("output");
            byte[] eflash = (byte[])domain.GetData("eflash");
            AppDomain.Unload(domain);

            Assert.Matches(new Regex(@"Verify\s+\.{16}OK"), output);
            for (int addr = 0; addr < eflash.Length; addr++)
            {
                Assert.Equal(addr < image.Length ? image[addr] : (byte)0xFF, eflash[addr]);
            }
        }

        [Fact]
        public void NoArgumentPrintsOnlyTheUsage()
        {
            Assert.Equal("Please input: TestIO xxx.xx" + Environment.NewLine, RunMain());
        }

        [Fact]
        public void MissingFileIsReported()
        {
            string output = RunProcess(Path.Combine(Folder, "TestIO.exe"), "no-such-file.bin", Folder);

            Assert.Equal("File Not Found", output.Trim());
        }

        [Fact]
        public void NonAdministratorRestartsWithTheFileAndTheRunasMarker()
        {
            // As nobody, the program opens fw.bin, starts itself again with fw.bin and runas, and
            // that copy opens fw.bin too. fw.bin is a pipe, so each open waits for one here.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Folder, "TestIO.exe"), Path.Combine(dir, "TestIO.exe"));
            string pipe = Path.Combine(dir, "fw.bin");
            RunProcess("mkfifo", "-m 666 fw.bin", dir);

            Task<string> run = Task.Run(() => RunProcess("setpriv", "--reuid=65534 --regid=65534 --clear-groups mono TestIO.exe fw.bin", dir));

            Assert.True(OpenedByReader(pipe), "first copy");
            Assert.True(OpenedByReader(pipe), "relaunched copy");
            Assert.Equal("", run.Result.Trim());
            Directory.Delete(dir, true);
        }

        // Opens the pipe for writing, which waits until a reader opens it too.
        private static bool OpenedByReader(string pipe)
        {
            Task open = Task.Run(() => new FileStream(pipe, FileMode.Open, FileAccess.Write).Close());
            if (open.Wait(10000))
            {
                return true;
            }

            // No reader came: open one here, so the waiting open returns.
            new FileStream(pipe, FileMode.Open, FileAccess.Read).Close();
            return false;
        }

        private static void FlashAndReadBack()
        {
            AppDomain.CurrentDomain.SetData("output", RunMain("flash-test.bin"));
            byte[] eflash = new byte[0x10000];
            Program.EC_Write_Enable();
            for (uint addr = 0; addr < eflash.Length; addr++)
            {
                eflash[addr] = addr == 0 ? Program.Read_Eflash_1Byte(0, 0, 0) : Program.Read_Eflash_NextByte();
            }

            AppDomain.CurrentDomain.SetData("eflash", eflash);
        }

        private static string RunMain(params string[] args)
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        // Reads to the end, so the output of any copy that the process starts is in it too.
        private static string RunProcess(string fileName, string arguments, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = dir;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
