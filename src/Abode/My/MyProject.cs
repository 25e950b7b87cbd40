/*
 * Supplies two helpers through nested static classes: the folder holding the running assembly, and
 * a text write that appends or replaces a file by handing its arguments to the Visual Basic
 * file-system routine.
 */
using System.IO;

namespace Abode.My
{
    internal static class MyProject
    {
        internal static class Application
        {
            internal static class Info
            {
                internal static string DirectoryPath
                {
                    get
                    {
                        // Assembly.Location is the full path of the loaded assembly file, so this
                        // yields its folder.
                        return Path.GetDirectoryName(typeof(MyProject).Assembly.Location);
                    }
                }
            }
        }

        internal static class Computer
        {
            internal static class FileSystem
            {
                internal static void WriteAllText(string file, string text, bool append)
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.WriteAllText(file, text, append);
                }
            }
        }
    }
}
