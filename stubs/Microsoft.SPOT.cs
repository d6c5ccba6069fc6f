// Stand-in for the .NET Micro Framework library Microsoft.SPOT, which no registry serves for a
// desktop runtime. Only the members that the firmware calls are here.
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        /// <summary>
        /// Writes the line to standard output.
        /// </summary>
        public static void Print(string text)
        {
            System.Console.WriteLine(text);
        }
    }

    public static class ResourceUtility
    {
        /// <summary>
        /// Returns the manager's object for that id.
        /// </summary>
        public static object GetObject(ResourceManager rm, System.Enum id)
        {
            return rm.GetObject(id.ToString());
        }
    }
}
