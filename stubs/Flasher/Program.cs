// Stand-in for the BIOS flasher inside a BIOS package (it would write a card's firmware; not rebuilt).
// It flashes nothing: it says what it is and exits by itself with its own exit code.
using System;

static class Program
{
    public const int ExitCode = 3;

    static int Main()
    {
        Console.WriteLine("Stand-in BIOS flasher: nothing was flashed.");
        return ExitCode;
    }
}
