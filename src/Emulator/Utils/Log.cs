/*
 * Writes a colored console line: a yellow type prefix, then the message in the color of its
 * status.
 */
using Emulator.Model;
using System;

namespace Emulator.Utils
{
    class Log
    {
        public static void WriteLine(string message, Status status, MessageType type)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write(CheckType(type));

            // Status values are ConsoleColor numbers: Good is Green, Bad is Red, Neitral is White.
            Console.ForegroundColor =(ConsoleColor)status;
            Console.WriteLine(message);
            // Resets to white, not to the color set before the call.
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static string CheckType(MessageType type)
        {
            if (type == MessageType.Command) return "[COMMAND]:";
            else if (type == MessageType.Info) return "[INFO]:";
            else if (type == MessageType.Error) return "[ERROR]:";
            else return "";
        }
    }
}
