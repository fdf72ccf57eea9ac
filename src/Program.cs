/*
 * Packages the folder given as the first argument, returning 1 on RetCode.Error and 0 otherwise.
 */
namespace Oxpecker_Package_Tool
{
    class Program
    {
        static int Main(string[] args)
        {
            RetCode retval;
            PackageBin package = new PackageBin(args[0]);

            retval = package.Process();
            if (retval == RetCode.Error)
                return 1;//EXIT_FAILURE;
            else
                return 0;// EXIT_SUCCESS;
        }
    }
}
