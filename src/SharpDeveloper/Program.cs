/*
 * Opens the default serial port at 115200 baud with verbose 1. It then sends two strings and the
 * four bytes 0 to 3, closes the handle and waits for a key.
 */
using System;

namespace SharpDeveloper
{
    class Program
    {
        static public int Main(string[] args)
        {
            int H = 0;

            Console.WriteLine("Hello World!");
            // A negative result from Open ends the program with -1 before any send.
            if (IO.Uart32.Open(ref H, -1, 115200, null, 1) < 0)
            {
                Console.Write("ERROR: SerialPort not available\n");
                return -1;
            }

            IO.Uart32.SendStr(H, "This is a test: 123\n");
            IO.Uart32.SendStr(H, "testing...\n");

            byte[] byte_buf = new byte[] { 0, 1, 2, 3 };
            IO.Uart32.SendN(H, byte_buf, 4);

            IO.Uart32.Close(H);

            Console.Write("Press any key to continue . . . ");
            Console.ReadKey(true);

            return 0;
        }
    }
}
