// Stand-in for the dongle's flashing tool (SerialBootConsole.exe), which ZigbeeIoLib.UpdateDongle
// writes to the temp folder and runs. Usage: SerialBootConsole.exe <firmware file> <\\.\port>
// <reset command>. It opens the port, sends the reset command that puts the dongle into its boot
// loader, then sends the file in blocks, each answered by the boot loader. It prints
// "SB_ReportProgress <percent>" as blocks are taken and "SB_XferDone <status>" at the end: 0 only
// when the whole file went through.
using System;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace SerialBootConsole
{
    static class Program
    {
        const int BlockSize = 64;
        const int AnswerTimeout = 2000;

        static int Main(string[] args)
        {
            int status = Flash(args);
            Console.WriteLine("SB_XferDone {0}", status);
            return status;
        }

        /// <summary>0 when the whole file went through; 1 bad arguments or file, 2 port, 3 no answer.</summary>
        static int Flash(string[] args)
        {
            byte[] image;
            try
            {
                image = File.ReadAllBytes(args[0]);
            }
            catch (Exception)
            {
                return 1;
            }
            // The device prefix (\\.\) is only for Windows port names.
            string portName = Regex.Replace(args[1], @"^\\+\.\\", "");
            var port = new SerialPort(portName, 115200) { ReadTimeout = AnswerTimeout, NewLine = "\r" };
            try
            {
                port.Open();
            }
            catch (Exception)
            {
                return 2;
            }
            using (port)
            {
                port.Write(args[2]);
                int blocks = (image.Length + BlockSize - 1) / BlockSize;
                for (int index = 0; index < blocks; index++)
                {
                    int length = Math.Min(BlockSize, image.Length - index * BlockSize);
                    string data = BitConverter.ToString(image, index * BlockSize, length).Replace("-", "");
                    if (!Request(port, "Block", index, data))
                    {
                        return 3;
                    }
                    Console.WriteLine("SB_ReportProgress {0}", (index + 1) * 100 / blocks);
                }
                return Request(port, "Done", blocks, image.Length.ToString()) ? 0 : 3;
            }
        }

        /// <summary>
        /// Sends "[Boot,function,REQ,n,arg]" and waits for the boot loader's answer
        /// "[Boot,function,RSP,n,status]"; true when the status is 0.
        /// </summary>
        static bool Request(SerialPort port, string function, int number, string argument)
        {
            port.Write(string.Format("[Boot,{0},REQ,{1},{2}]\r", function, number, argument));
            string answer = string.Format("[Boot,{0},RSP,{1},", function, number);
            try
            {
                while (true)
                {
                    string line = port.ReadLine();
                    int start = line.IndexOf(answer, StringComparison.Ordinal);
                    if (start >= 0)
                    {
                        return line.Substring(start + answer.Length).TrimEnd(']', '\n') == "0";
                    }
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
        }
    }
}
