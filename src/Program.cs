/*
 * Programs a 65536-byte image file into a flash memory reached through I/O ports, using the
 * OpenLibSys Ols class for raw port reads and writes. Main checks that the file exists beside the
 * executable and relaunches the program elevated when it is not running as administrator. Init
 * then reports driver status and versions, and Flash_eflash runs erase, blank-check, program and
 * verify passes before sending the commands that start the new code. The flash helpers set up each
 * command with WriteSMIMAR3100 on ports 0x200 to 0x204, and each helper creates its own Ols. The
 * only shared state is the hardware sequence, so the read and write helpers must be called in the
 * order Flash_eflash uses.
 */
namespace TestIO
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Principal;
    using System.Threading;
    using OpenLibSys;

    internal class Program
    {
        /// <summary>
        /// Only WriteSMIMAR3100 uses this constant; it writes the neighbouring ports 0x201 to 0x204
        /// as literals.
        /// </summary>
        public const ushort Host_Indirect_Port = 0x200;

        private static void Main(string[] args)
        {
            // A relaunched copy also carries the runas marker after the file.
            if (args.Length != 1 && !(args.Length == 2 && args[1].Equals("runas")))
            {
                // Any other argument shape prints usage and stops: no arguments, more than two, or
                // a second argument other than runas.
                Console.WriteLine("Please input: TestIO xxx.xx");
                return;
            }

            // check file argument  1st

            string path = "";
            // The file name is appended directly to the application base directory, so fw.bin
            // resolves to fw.bin inside the executable's folder.
            path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            path = path + args[0];
            try
            {
                // Opening and closing at once only proves that the file exists and can be read.
                // Any exception, not only a missing file, prints File Not Found.
                File.OpenRead(path).Close();
            }
            catch
            {
                Console.WriteLine("File Not Found");
                Environment.Exit(0);
            }

            // A non-admin process starts an elevated copy and exits. A copy that already carries
            // runas gets false from RunAsRestart and also exits, so it never relaunches in a loop.
            if (!IsAdmin())
            {
                RunAsRestart();
                Environment.Exit(0);
            }

            // Init ends the process on any of the status codes it lists, so Flash_eflash only runs
            // after those checks pass.
            Init();
            Flash_eflash(args[0]);
        }

        private static bool IsAdmin()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // The Win32Windows platform (the Windows 9x family) has no role check, so the process
            // is treated as administrator.
            if (osInfo.Platform == PlatformID.Win32Windows)
            {
                return true;
            }

            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            bool admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            return admin;
        }

        private static bool RunAsRestart()
        {
            // Index 0 is the executable path and index 1 is the file argument, which Main has
            // already required.
            string[] args = Environment.GetCommandLineArgs();
            int i;
            for (i = 0; i < args.Length; i++)
            {
                // A copy that was already relaunched is not relaunched again.
                if (args[i].Equals("runas"))
                {
                    return false;
                }
            }

            ProcessStartInfo procInfo = new ProcessStartInfo();
            procInfo.FileName = args[0];
            // The runas verb only takes effect with shell execution, which shows the elevation
            // prompt.
            procInfo.UseShellExecute = true;
            procInfo.WorkingDirectory = Environment.CurrentDirectory;
            procInfo.Verb = "runas";
            // The quotes keep a file name with spaces as one argument. The trailing runas is the
            // second argument that Main accepts and that the loop above detects.
            procInfo.Arguments = "\"" + args[1] + "\" runas";
            try
            {
                Process.Start(procInfo);
            }
            catch
            {
                // A refused elevation prompt or a failed start arrives here as an exception.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prints the resolved path and the first six bytes as two-digit hex. At end of file
        /// ReadByte gives -1, which prints as FFFFFFFF.
        /// </summary>
        private static void Test(string fileName)
        {
            string path = "";
            path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            path = path + fileName;
            Console.WriteLine(path);

            FileStream fs = File.OpenRead(path);
            for (uint sz = 0; sz < 6; sz++)
            {
                Console.Write(fs.ReadByte().ToString("X2"));
            }
        }

        private static void Init()
        {
            try
            {
                Ols o = new Ols();

                // Check Status
                uint status;
                status = o.GetStatus();
                // Only codes 1 to 3 stop the program; 0 and any other value fall through to the
                // driver check.
                switch (status)
                {
                    case 0x1: // DLL NOT FOUND
                        Console.WriteLine("Status Error!! DLL_NOT_FOUND");
                        Environment.Exit(0);
                        break;
                    case 0x2: // DLL Incorrect Version
                        Console.WriteLine("Status Error!! DLL_INCORRECT_VERSION");
                        Environment.Exit(0);
                        break;
                    case 0x3: // DLL Intialize Error
                        Console.WriteLine("Status Error!! DLL_INITIALIZE_ERROR");
                        Environment.Exit(0);
                        break;
                }

                // Check DLL Status
                uint dllStatus;
                dllStatus = o.GetDllStatus();
                // Only codes 1 to 5 and 9 stop the program; any other value continues to the
                // version report.
                switch (dllStatus)
                {
                    case 0x2: // OLS_DRIVER_NOT_LOADED
                        Console.WriteLine("DLL Status Error!! OLS_DRIVER_NOT_LOADED");
                        Environment.Exit(0);
                        break;
                    case 0x1: // OLS_UNSUPPORTED_PLATFORM
                        Console.WriteLine("DLL Status Error!! OLS_UNSUPPORTED_PLATFORM");
                        Environment.Exit(0);
                        break;
                    case 0x3: // OLS_DLL_DRIVER_NOT_FOUND
                        Console.WriteLine("DLL Status Error!! OLS_DLL_DRIVER_NOT_FOUND");
                        Environment.Exit(0);
                        break;
                    case 0x4: // OLS_DLL_DRIVER_UNLOADED
                        Console.WriteLine("DLL Status Error!! OLS_DLL_DRIVER_UNLOADED");
                        Environment.Exit(0);
                        break;
                    case 0x5: // OLS_DRIVER_NOT_LOADED_ON_NETWORK
                        Console.WriteLine("DLL Status Error!! DRIVER_NOT_LOADED_ON_NETWORK");
                        Environment.Exit(0);
                        break;
                    case 0x9: // OLS_DLL_UNKNOWN_ERROR
                        Console.WriteLine("DLL Status Error!! OLS_DLL_UNKNOWN_ERROR");
                        Environment.Exit(0);
                        break;
                }

                // Get verison info
                string output;
                output = "";
                byte major = 0;
                byte minor = 0;
                byte revision = 0;
                byte release = 0;

                output = output + "[DLL Version]\r\n";

                // The same four bytes are reused for both version reads, since each call
                // overwrites them.
                o.GetDllVersion(ref major, ref minor, ref revision, ref release);
                output = output + major + "." + minor + "." + revision + "." + release + "\r\n";
                output = output + "[Device Driver Version]\r\n";
                o.GetDriverVersion(ref major, ref minor, ref revision, ref release);
                output = output + major + "." + minor + "." + revision + "." + release + "\r\n";

                output = output + "[Device Driver Type]\r\n";
                // Code 3 and any other unlisted value print as unknown.
                switch (o.GetDriverType())
                {
                    case 0x1: // OLS_DRIVER_TYPE_WIN_9X
                        output = output + "OLS_DRIVER_TYPE_WIN_9X\r\n";
                        break;
                    case 0x2: // OLS_DRIVER_TYPE_WIN_NT
                        output = output + "OLS_DRIVER_TYPE_WIN_NT\r\n";
                        break;
                    case 0x4: // OLS_DRIVER_TYPE_WIN_NT_X64
                        output = output + "OLS_DRIVER_TYPE_WIN_NT_X64\r\n";
                        break;
                    case 0x5: // OLS_DRIVER_TYPE_WIN_NT_IA64
                        output = output + "OLS_DRIVER_TYPE_WIN_NT_IA64\r\n";
                        break;
                    default:
                        output = output + "OLS_DRIVER_TYPE_UNKNOWN\r\n";
                        break;
                }

                Console.WriteLine(output);
            }
            catch (Exception e)
            {
                // An exception from any Ols call prints its details and ends the process, so
                // Flash_eflash is never reached.
                Console.WriteLine(e.ToString());
                Environment.Exit(0);
            }
        }

        private static void Flash_eflash(string fileName)
        {
            // Write Command enable IO port 64c CmdB4
            EC_Write_Enable();
            Thread.Sleep(500);

            // Erase_eflash
            Console.WriteLine("Erase... ");
            // The blank check that follows expects the erase to leave every byte at 0xFF.
            Erase_Eflash_64K();
            Console.WriteLine("OK\r\n");

            // Check_eflash_ext
            Console.WriteLine("Check ");
            uint addr = 0;
            uint i;
            byte data;
            // Reads all 65536 bytes. Only address 0 sends an address; later bytes come from
            // sequential reads. The first byte that is not 0xFF aborts the whole flash.
            for (addr = 0; addr < 65536; addr++)
            {
                if (addr == 0)
                {
                    // The address is split into three bytes, high first. Below 65536 the top byte
                    // is always 0, so 0x1234 gives 0x00, 0x12, 0x34.
                    data = Read_Eflash_1Byte((byte)((addr & 0xFF0000) >> 16), (byte)((addr & 0xFF00) >> 8), (byte)(addr & 0xFF));
                }
                else
                {
                    data = Read_Eflash_NextByte();
                }

                if (data != 0xFF)
                {
                    Console.WriteLine(".......Fail\r\n");
                    return;
                }

                // A dot every 0x1000 bytes gives 16 dots per pass.
                if (addr % 0x1000 == 0)
                {
                    Console.Write(".");
                }
            }

            Console.WriteLine("OK\r\n");

            // Open File
            byte expected;
            byte value;
            string path = "";
            path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            path = path + fileName;

            FileStream fs = File.OpenRead(path);

            // Flash_eflash
            Console.WriteLine("Program ");

            // Programs in 256-byte pages. The first byte of each page carries the page address and
            // the other 255 are data only. waitfree runs after the last byte, before the next page
            // starts. For addr 0x1200 the page address bytes are 0x00, 0x12, 0x00.
            for (addr = 0; addr < 65536; addr = addr + 256)
            {
                for (i = 0; i < 256; i++)
                {
                    // Past the end of a file shorter than 65536 bytes, ReadByte returns -1 and the
                    // cast turns it into 0xFF, so the rest of the flash gets 0xFF. Bytes beyond
                    // 65536 are never read.
                    value = (byte)fs.ReadByte();
                    if (i == 0)
                    {
                        Write_Eflash_1Byte((byte)((addr & 0xFF0000) >> 16), (byte)((addr & 0xFF00) >> 8), (byte)(addr & 0xFF), value);
                    }
                    else
                    {
                        Write_Eflash_255Byte(value);
                    }

                    if (i == 255)
                    {
                        waitfree();
                    }
                }

                // addr steps by 256 here, so a dot prints on every 16th page.
                if (addr % 0x1000 == 0)
                {
                    Console.Write(".");
                }
            }

            fs.Close();
            Console.WriteLine("OK\r\n");

            // Verify_eflash
            FileStream fs2 = File.OpenRead(path);
            Console.WriteLine("Verify ");

            // Verify reads the file again from the start and compares byte for byte, using the
            // same address-then-sequential read pattern. A short file compares its missing tail as
            // 0xFF, the same value that was programmed.
            for (addr = 0; addr < 65536; addr++)
            {
                expected = (byte)fs2.ReadByte();

                if (addr == 0)
                {
                    data = Read_Eflash_1Byte((byte)((addr & 0xFF0000) >> 16), (byte)((addr & 0xFF00) >> 8), (byte)(addr & 0xFF));
                }
                else
                {
                    data = Read_Eflash_NextByte();
                }

                if (data != expected)
                {
                    Console.WriteLine(".......Fail\r\n");
                    fs2.Close();
                    return;
                }

                if (addr % 0x1000 == 0)
                {
                    Console.Write(".");
                }
            }

            fs2.Close();
            Console.WriteLine("OK\r\n");

            // Write Command to start run the code
            EC_Exit_Idle();
            Thread.Sleep(2000);

            // Reset_EC_AutoBoot sends its two command and data pairs only after the two-second
            // pause.
            Reset_EC_AutoBoot();
            Thread.Sleep(500);
        }

        /// <summary>
        /// Read-modify-write of port 0x21 sets bit 1 and keeps the other bits, masking IRQ1 in the
        /// standard primary PIC mask register.
        /// </summary>
        public static void DisableIrq1()
        {
            byte value;
            Ols o = new Ols();
            value = o.ReadIoPortByte(0x21);
            value = (byte)(value | 0x02);
            o.WriteIoPortByte(0x21, value);
        }

        /// <summary>
        /// The same read-modify-write on port 0xA1 sets bit 4, masking IRQ12 in the secondary PIC
        /// mask register.
        /// </summary>
        public static void DisableIrq12()
        {
            byte value;
            Ols o = new Ols();
            value = o.ReadIoPortByte(0xA1);
            value = (byte)(value | 0x10);
            o.WriteIoPortByte(0xA1, value);
        }

        /// <summary>
        /// Writes 0xFF to ports 0x203 and 0x202, AR1 to 0x201 and 0xFF to 0x200, then DR to 0x204.
        /// Callers pass 0xFE with 0x00 where their comments say BTCR, and 0xFD with a command or
        /// step value.
        /// </summary>
        public static void WriteSMIMAR3100(byte AR1, byte DR)
        {
            Ols o = new Ols();
            o.WriteIoPortByte(0x203, 0xFF);

            o.WriteIoPortByte(0x202, 0xFF);

            o.WriteIoPortByte(0x201, AR1);

            o.WriteIoPortByte(Host_Indirect_Port, 0xFF);

            o.WriteIoPortByte(0x204, DR);
        }

        /// <summary>
        /// This is the same sequence as Erase_Eflash_1K, but with command 0xD8 and the address
        /// fixed at 0.
        /// </summary>
        public static void Erase_Eflash_64K()
        {
            byte value;
            Ols o = new Ols();

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // ECINDAR1
            WriteSMIMAR3100(0xFD, 0x06);

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // ECINDAR0
            WriteSMIMAR3100(0xFD, 0xD8);

            o.WriteIoPortByte(0x204, 0x00); // Write EFLASHADDR(19:16) = 0 //ECINDDR

            o.WriteIoPortByte(0x204, 0x00); // Write EFLASHADDR(15:8) = 0

            o.WriteIoPortByte(0x204, 0x00); // Write EFLASHADDR(7:0) = 0

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // Step 0x05 is followed by polling, the same pair waitfree uses after each page write.
            WriteSMIMAR3100(0xFD, 0x05);

            // Polling EEFBUSY, to see if finished.
            do
            {
                // Each pass keeps only bit 0 of port 0x204. The loop has no delay between reads
                // and ends once that bit reads zero.
                value = o.ReadIoPortByte(0x204);
                value = (byte)(value & 0x01);
            }
            while (value != 0);

            WriteSMIMAR3100(0xFE, 0x00); // BTCR
        }

        /// <summary>
        /// FA2, FA1 and FA0 are the address bytes from high to low, sent in that order after the
        /// command.
        /// </summary>
        public static void Erase_Eflash_1K(byte FA2, byte FA1, byte FA0)
        {
            byte value;
            Ols o = new Ols();
            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // ECINDAR1
            WriteSMIMAR3100(0xFD, 0x06);

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // ECINDAR0
            WriteSMIMAR3100(0xFD, 0xD7);

            // Write EFLASHADDR(19:16)
            o.WriteIoPortByte(0x204, FA2);

            // Write EFLASHADDR(15:8)
            o.WriteIoPortByte(0x204, FA1);

            // Write EFLASHADDR(7:0)
            o.WriteIoPortByte(0x204, FA0);

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            WriteSMIMAR3100(0xFD, 0x05);

            // Polling EEFBUSY, to see if finished.
            do
            {
                value = o.ReadIoPortByte(0x204);
                value = (byte)(value & 0x01);
            }
            while (value != 0);

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);
        }

        /// <summary>
        /// Unlike the erase and write helpers, this sends 0x0B straight after the BTCR clear, with
        /// no 0x06 step. It then writes the three address bytes and a 0x00 byte before reading the
        /// data from port 0x204.
        /// </summary>
        public static byte Read_Eflash_1Byte(byte FA2, byte FA1, byte FA0)
        {
            Ols o = new Ols();
            byte value;
            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // ECINDAR1
            WriteSMIMAR3100(0xFD, 0x0B);

            // Write EFLASHADDR(19:16)
            o.WriteIoPortByte(0x204, FA2);

            // Write EFLASHADDR(15:8)
            o.WriteIoPortByte(0x204, FA1);

            // Write EFLASHADDR(7:0)
            o.WriteIoPortByte(0x204, FA0);

            o.WriteIoPortByte(0x204, 0x00);

            value = o.ReadIoPortByte(0x204);
            return value;
        }

        /// <summary>
        /// Only reads port 0x204. Flash_eflash calls it for every address after 0, right after
        /// Read_Eflash_1Byte with no other port 0x204 access between, and takes each result as the
        /// next address in order.
        /// </summary>
        public static byte Read_Eflash_NextByte()
        {
            Ols o = new Ols();
            byte value;
            value = o.ReadIoPortByte(0x204);
            return value;
        }

        /// <summary>
        /// Starts a page write. After the 0x06 and 0x02 steps it sends the address and then the
        /// first data byte, all on port 0x204.
        /// </summary>
        public static void Write_Eflash_1Byte(byte FA2, byte FA1, byte FA0, byte Da)
        {
            Ols o = new Ols();
            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // ECINDAR1
            WriteSMIMAR3100(0xFD, 0x06);

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            // ECINDAR0
            WriteSMIMAR3100(0xFD, 0x02);

            // Write EFLASHADDR(19:16)
            o.WriteIoPortByte(0x204, FA2);

            // Write EFLASHADDR(15:8)
            o.WriteIoPortByte(0x204, FA1);

            // Write EFLASHADDR(7:0)
            o.WriteIoPortByte(0x204, FA0);

            o.WriteIoPortByte(0x204, Da); // Write EFLASH DATA
        }

        /// <summary>
        /// Sends one more data byte to port 0x204 with no address. Flash_eflash calls it 255 times
        /// after Write_Eflash_1Byte and then calls waitfree.
        /// </summary>
        public static void Write_Eflash_255Byte(byte Da)
        {
            Ols o = new Ols();
            o.WriteIoPortByte(0x204, Da); // Write EFLASH DATA
        }

        /// <summary>
        /// Uses the same 0x05 step and bit 0 polling as the end of the erase helpers, with a BTCR
        /// clear before and after.
        /// </summary>
        public static void waitfree()
        {
            byte value;
            Ols o = new Ols();
            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);

            WriteSMIMAR3100(0xFD, 0x05);

            // Polling EEFBUSY, to see if finished.
            do
            {
                value = o.ReadIoPortByte(0x204);
                value = (byte)(value & 0x01);
            }
            while (value != 0);

            // BTCR
            WriteSMIMAR3100(0xFE, 0x00);
        }

        /// <summary>
        /// Writes 0xB4 to port 0x64, then keeps reading port 0x60 and does not return until it
        /// reads 0xBA.
        /// </summary>
        public static void EC_Write_Enable()
        {
            Ols o = new Ols();
            o.WriteIoPortByte(0x64, 0xB4);
            do
            {
            }
            while (o.ReadIoPortByte(0x60) != 0xBA);
        }

        /// <summary>
        /// Sends 0x8F to port 0x64 with no wait or reply check; Flash_eflash follows it with a
        /// two-second sleep.
        /// </summary>
        public static void EC_Exit_Idle()
        {
            Ols o = new Ols();
            o.WriteIoPortByte(0x64, 0x8F);
        }

        /// <summary>
        /// Sends two command and data pairs through ports 0x64 and 0x60: 0x59 then 0xF7, and 0x59
        /// then 0xA2. Before each write it spins until bits 0 and 1 of port 0x64 read zero. After
        /// each pair it prints the values it sent.
        /// </summary>
        public static void Reset_EC_AutoBoot()
        {
            Ols o = new Ols();

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x01) != 0x00);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            // The command byte goes to port 0x64; its data byte goes to port 0x60 after further
            // waits.
            o.WriteIoPortByte(0x64, 0x59);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x01) != 0x00);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            // The data byte is written only after bits 0 and 1 have cleared again following the
            // command.
            o.WriteIoPortByte(0x60, 0xF7);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            Console.WriteLine("Cmd59 DataF7");
            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x01) != 0x00);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            // The second pair repeats the same waits in the same order, this time with data 0xA2.
            o.WriteIoPortByte(0x64, 0x59);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x01) != 0x00);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            o.WriteIoPortByte(0x60, 0xA2);

            do
            {
            }
            while ((o.ReadIoPortByte(0x64) & 0x02) != 0x00);

            Console.WriteLine("Cmd59 DataA2");
        }
    }
}
