// Stand-in for OpenLibSys, the C# side of the WinRing0 kernel driver, and for the embedded
// controller behind the I/O ports that TestIO drives. It is no driver: the ports and the 64 KB
// e-flash live in this process, so the tool can run where no such driver or device is.
namespace OpenLibSys
{
    public class Ols
    {
        // One machine for all instances: Program.cs makes a new Ols for each call.
        private static readonly byte[] Ports = new byte[0x10000];

        // Not erased at start, so only a real erase passes the blank check.
        private static readonly byte[] Eflash = new byte[0x10000];

        private static bool eflashPorts;
        private static bool outputFull;
        private static bool takeData;
        private static bool writeEnabled;
        private static byte command;
        private static int sent;
        private static uint address;

        public uint GetStatus()
        {
            return 0;
        }

        public uint GetDllStatus()
        {
            return 0;
        }

        public void GetDllVersion(ref byte major, ref byte minor, ref byte revision, ref byte release)
        {
            GetDriverVersion(ref major, ref minor, ref revision, ref release);
        }

        public void GetDriverVersion(ref byte major, ref byte minor, ref byte revision, ref byte release)
        {
            major = 1;
            minor = 0;
            revision = 0;
            release = 0;
        }

        // 0: no Windows driver type, reported as unknown.
        public uint GetDriverType()
        {
            return 0;
        }

        public byte ReadIoPortByte(ushort port)
        {
            if (port == 0x64)
            {
                // Bit 0 output buffer full; bit 1 input buffer full stays clear.
                return (byte)(outputFull ? 0x01 : 0x00);
            }

            if (port == 0x60)
            {
                outputFull = false;
            }
            else if (port == 0x204 && eflashPorts && Ports[0x201] == 0xFD)
            {
                return ReadEflashCommand();
            }

            return Ports[port];
        }

        public void WriteIoPortByte(ushort port, byte value)
        {
            if (port == 0x64)
            {
                ControllerCommand(value);
                return;
            }

            if (port == 0x60 && takeData)
            {
                // Taken by command 0x59 as its data byte.
                takeData = false;
                return;
            }

            Ports[port] = value;
            if (port != 0x204 || !eflashPorts)
            {
                return;
            }

            if (Ports[0x201] == 0xFE)
            {
                EndEflashCommand();
            }
            else if (Ports[0x201] == 0xFD)
            {
                SendEflashByte(value);
            }
        }

        private static void ControllerCommand(byte value)
        {
            switch (value)
            {
                case 0xB4: // enable the e-flash ports, answer 0xBA
                    eflashPorts = true;
                    Ports[0x60] = 0xBA;
                    outputFull = true;
                    break;
                case 0x8F: // exit idle
                    eflashPorts = false;
                    break;
                case 0x59:
                    takeData = true;
                    break;
            }
        }

        private static void SendEflashByte(byte value)
        {
            if (sent == 0)
            {
                command = value;
            }
            else if (sent <= 3)
            {
                address = (address << 8) | value;
            }
            else if (command == 0x02)
            {
                // Program clears bits only, and wraps within its 256-byte page.
                if (writeEnabled)
                {
                    Eflash[address % Eflash.Length] &= value;
                }

                address = (address & ~0xFFu) | ((address + 1) & 0xFF);
            }

            sent++;
        }

        private static byte ReadEflashCommand()
        {
            if (command == 0x05)
            {
                // Bit 0 busy is never set: work finishes at once.
                return (byte)(writeEnabled ? 0x02 : 0x00);
            }

            if (command == 0x0B && sent > 4)
            {
                byte value = Eflash[address % Eflash.Length];
                address++;
                return value;
            }

            return Ports[0x204];
        }

        private static void EndEflashCommand()
        {
            if (command == 0x06)
            {
                writeEnabled = true;
            }
            else if ((command == 0xD8 || command == 0xD7) && sent > 3)
            {
                if (writeEnabled)
                {
                    uint size = command == 0xD8 ? 0x10000u : 0x400u;
                    uint start = (address % (uint)Eflash.Length) & ~(size - 1);
                    for (uint i = start; i < start + size; i++)
                    {
                        Eflash[i] = 0xFF;
                    }
                }

                writeEnabled = false;
            }
            else if (command == 0x02)
            {
                writeEnabled = false;
            }

            command = 0;
            sent = 0;
            address = 0;
        }
    }
}
