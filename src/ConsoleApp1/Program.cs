/*
 * Entry point that builds one EmulatorManager from four fixed numbers, then returns.
 */
using Emulator.Logic;


namespace ConsoleApp1
{

    internal class Program
    {
        static void Main(string[] args)
        {
            EmulatorManager e = new EmulatorManager(8, 1000, 45000, 45000); 
        }
    }
}
