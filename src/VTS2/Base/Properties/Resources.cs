/*
 * Holds the message texts the program prints when no path is given, when a key marker comes
 * without a key terminator, before the encoding list and when a file fails to sort.
 */
namespace VTS2.Base.Properties
{
    /// <summary>
    /// The program's message strings.
    /// </summary>
    public static class Resources
    {
        public const string BufSorterProgram_Main_Available_encodings_ = "Available encodings:";
        public const string BufSorterProgram_Main_No_paths_found_in_arguments = "No paths found in arguments";
        public const string BufSorterProgram_Main_KEY_TERMINATOR_must_be_specified = "KEY TERMINATOR must be specified (--kt) when a key marker (--km) is given";
        public const string BufSorterProgram_SortSingleFile_Problem_sorting_file_ = "Problem sorting file ";
    }
}
